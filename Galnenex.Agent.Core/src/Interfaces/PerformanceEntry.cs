using System;

namespace Galnenex.Agent.Core.Interfaces;

/// <summary>
/// One timed run: the measured start and finish and, when known, how long the run is estimated to take by hand.
/// </summary>
/// <param name="Line">The line the run was recorded from, when known.</param>
/// <param name="StartedAt">When the run began.</param>
/// <param name="CompletedAt">When the run finished.</param>
/// <param name="UnitCount">How many work units the run covers, such as items or rows.</param>
/// <param name="HumanSeconds">Estimated seconds for a human to do the same work.</param>
/// <param name="BusinessUnit">The business unit the run is attributed to, when the task names one.</param>
/// <param name="Succeeded"><c>true</c> when the run completed, <c>false</c> when it failed.</param>
public sealed record PerformanceEntry(
    int? Line,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    int UnitCount,
    double HumanSeconds,
    string? BusinessUnit,
    bool Succeeded);
