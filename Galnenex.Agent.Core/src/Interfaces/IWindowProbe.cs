using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galnenex.Agent.Core.Interfaces;

/// <summary>Polls for window existence.</summary>
public interface IWindowProbe
{
    /// <summary>Returns true once the matching window exists (or, with <c>shouldExist=false</c>, once it does not) — within <paramref name="timeout"/>.</summary>
    Task<bool> WaitForWindowStateAsync(WindowQuery window, bool shouldExist, TimeSpan timeout, CancellationToken cancellationToken);
}
