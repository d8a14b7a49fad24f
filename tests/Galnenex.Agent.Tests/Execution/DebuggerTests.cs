/*
 * Checks step debugging and pause control of a running task. ExecutionDebugger pauses at a
 * breakpoint id and reports each pause through its Paused callback, which feeds a blocking
 * collection the test waits on. ExecutionControl pauses and resumes an endless loop, and the run's
 * cancellation token ends it.
 */
using System.Collections.Concurrent;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;

namespace Galnenex.Agent.Tests.Execution;

public sealed class DebuggerTests
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task A_breakpoint_pauses_and_step_over_stops_at_the_next_command()
    {
        var pauses = new BlockingCollection<DebugPause>();
        // Breaks at command "b"; the callback runs on the run's side, so pauses are queued for the
        // test thread to take.
        var debugger = new ExecutionDebugger(["b"], pauseOnError: false) { Paused = pauses.Add };
        var running = TaskRun.RunAsync("""
            [{'id':'a','type':'set','params':{'name':'x','value':'1'}},
             {'id':'b','type':'set','params':{'name':'x','value':'2'}},
             {'id':'c','type':'set','params':{'name':'x','value':'3'}}]
            """, context: run => new TaskExecutionContext(run) { Debugger = debugger });

        // The pause comes before "b" runs, so x is still "1".
        Assert.True(pauses.TryTake(out var atBreakpoint, Patience));
        Assert.Equal(("breakpoint", "b", "1"), (atBreakpoint.Reason, atBreakpoint.Command.Id, atBreakpoint.Variables["x"]));
        Assert.True(debugger.IsPaused);
        // StepOver lets "b" run and pauses again at "c", with x now "2".
        Assert.True(debugger.Apply(DebugAction.StepOver));

        Assert.True(pauses.TryTake(out var afterStep, Patience));
        Assert.Equal(("step", "c", "2"), (afterStep.Reason, afterStep.Command.Id, afterStep.Variables["x"]));
        Assert.True(debugger.Apply(DebugAction.Continue));

        var done = await running.WaitAsync(Patience);
        // After Continue the run finishes with x set by "c".
        Assert.Equal((ExecutionStatus.Completed, "3"), (done.Result.Status, done["x"]));
    }

    [Fact]
    public async Task Execution_control_pauses_resumes_and_a_stop_cancels_the_run()
    {
        // Counts command starts through CommandStarting; it is read with Volatile.Read because the
        // run updates it from another thread.
        var started = 0;
        var control = new ExecutionControl();
        var changes = new ConcurrentQueue<bool>();
        control.Changed += (paused, _) => changes.Enqueue(paused);
        using var stop = new CancellationTokenSource();
        // The condition 1 = 1 never fails, so only the cancellation ends this loop.
        var running = TaskRun.RunAsync("""
            [{'type':'loop','params':{'type':'condition','condition':'1 = 1'},'body':[{'type':'delay','params':{'milliseconds':'5'}}]}]
            """, context: run => new TaskExecutionContext(run) { Control = control, CommandStarting = _ => Interlocked.Increment(ref started) },
            cancellationToken: stop.Token);

        await WaitUntil(() => Volatile.Read(ref started) > 2);
        // The first Pause succeeds; a second while already paused returns false.
        Assert.True(control.Pause("checking"));
        Assert.False(control.Pause());
        await Task.Delay(100);
        var whilePaused = Volatile.Read(ref started);
        await Task.Delay(200);
        // No command starts during the 200 ms while paused.
        Assert.Equal(whilePaused, Volatile.Read(ref started));

        Assert.True(control.Resume());
        await WaitUntil(() => Volatile.Read(ref started) > whilePaused + 2);
        stop.Cancel();

        var done = await running.WaitAsync(Patience);
        Assert.Equal(ExecutionStatus.Cancelled, done.Result.Status);
        // Changed is raised once with true for the pause and once with false for the resume; the
        // refused second Pause raises nothing.
        Assert.Equal([true, false], changes);
        Assert.Contains("Execution cancelled", done.LogText);
    }

    /// <summary>
    /// Polls every 10 ms and fails the test once Patience has passed.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(10);
        }
    }
}
