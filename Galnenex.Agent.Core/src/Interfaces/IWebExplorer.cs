using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galnenex.Agent.Core.Interfaces;

/// <summary>
/// A browser session for exploring an application screen by screen: <c>start</c> opens
/// the app; <c>act</c> then performs one action at a time.
/// </summary>
public interface IWebExplorer : IAsyncDisposable
{
    /// <summary>Opens <paramref name="url"/> and returns a description of the page.</summary>
    Task<string> StartAsync(string url, bool screenshot, CancellationToken cancellationToken = default);

    /// <summary>Performs one action against the current page and returns an observation.</summary>
    Task<string> ActAsync(string actionJson, CancellationToken cancellationToken = default);
}

/// <summary>Creates a fresh web explorer session.</summary>
public interface IWebExplorerFactory
{
    /// <summary>
    /// Each call starts a separate session owned by the caller, who disposes it when exploration
    /// ends; StartAsync is expected before ActAsync.
    /// </summary>
    IWebExplorer Create();
}
