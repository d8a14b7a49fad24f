/*
 * Runs tasks end to end. A task JSON is written to a temporary file, a StandInServer hands it to
 * an AgentUnderTest, and the assertions read the events the server recorded. TaskFile and Command
 * are shared with ServerCommandTests. The tests cover a successful run with input substitution, a
 * failing run together with the refusal of a second run, and cancel, pause, resume and debug
 * requests sent by the server. A last test covers a run ended by stopping the connection. The
 * tests wait on server events or poll the host, and use a fixed sleep only where the point is that
 * nothing happens.
 */
using System.Text.Json;
using Galnenex.Agent.Hosting;

namespace Galnenex.Agent.Tests.Hosting;

public sealed class TaskRunTests
{
    internal static string TaskFile(object task)
    {
        // Each call gets its own temporary folder, so other files such as a vault can sit beside
        // task.json.
        var path = Path.Combine(Directory.CreateTempSubdirectory("agent-task").FullName, "task.json");
        File.WriteAllText(path, JsonSerializer.Serialize(task));
        return path;
    }

    internal static object Command(int line, string type, object parameters) => new { id = "c" + line, type, @params = parameters, line };

    [Fact]
    public async Task A_task_from_the_server_runs_and_streams_its_status_log_and_outputs()
    {
        var task = TaskFile(new
        {
            executionId = "run-1", taskName = "Smoke", variableSyntax = 3,
            inputs = new { Name = "World" },
            commands = new[]
            {
                Command(1, "input", new { name = "Name", type = "text" }),
                Command(2, "output", new { name = "Result", type = "text" }),
                Command(3, "set", new { name = "Result", value = "Hello $Name$" }),
                Command(4, "log", new { message = "said $Result$" }),
            },
        });
        await using var server = await StandInServer.StartAsync("--task", task, "--delay", "200");
        await using var agent = await AgentUnderTest.StartAsync(server.Url);

        var complete = await server.WaitForAsync("task:complete");
        Assert.Equal("run-1", complete.GetProperty("executionId").GetString());
        Assert.True(complete.GetProperty("status").GetString() == "Completed", complete.GetRawText());
        // Command 3 substitutes the Name input, World, into "Hello $Name$", giving "Hello World".
        Assert.Equal("Hello World", complete.GetProperty("outputs").GetProperty("Result").GetString());
        // Exactly one status event is sent, Running. The end of the run is reported through
        // task:complete instead.
        Assert.Equal("Running", server.Events("task:status").Single().GetProperty("status").GetString());
        // Each log event carries the command line and the executionId along with the substituted
        // message.
        Assert.Contains(server.Events("task:log"), log => log.GetProperty("message").GetString() == "said Hello World"
            && log.GetProperty("line").GetInt32() == 4 && log.GetProperty("executionId").GetString() == "run-1");
        // Once the run has completed, the ExecutionHost holds no current run.
        Assert.Null(agent.Services.GetService(typeof(ExecutionHost)) is ExecutionHost host ? host.Current : null);
    }

    [Fact]
    public async Task A_failing_task_reports_its_error_line_and_type_and_a_second_task_is_refused_while_one_runs()
    {
        var task = TaskFile(new
        {
            executionId = "run-2", taskName = "Failing", variableSyntax = 3,
            commands = new[] { Command(1, "delay", new { milliseconds = "1500" }), Command(2, "set", new { name = "X", value = "$Missing$" }) },
        });
        await using var server = await StandInServer.StartAsync("--task", task, "--delay", "100");
        await using var agent = await AgentUnderTest.StartAsync(server.Url);
        var host = (ExecutionHost)agent.Services.GetService(typeof(ExecutionHost))!;
        // TryStart is only called once the host reports a current run, so the refusal below comes
        // from the busy host.
        await AgentUnderTest.WaitUntilAsync(() => host.Current is not null, what: "the run");

        using var second = JsonDocument.Parse("""{"executionId":"run-3","taskName":"Other","commands":[]}""");
        // While a run is current, a second payload is refused with false.
        Assert.False(host.TryStart(second.RootElement, agent.Connection));
        // A payload that cannot be read is refused, not thrown.
        using var broken = JsonDocument.Parse("""{"executionId":"run-4","taskName":"Bad","commands":[],"images":[{"id":"a","data":"%%"}]}""");
        Assert.False(host.TryStart(broken.RootElement, agent.Connection));

        var complete = await server.WaitForAsync("task:complete");
        Assert.Equal("Failed", complete.GetProperty("status").GetString());
        var error = complete.GetProperty("error");
        // The error names the unresolved variable, the failing command's line and type, and the
        // error type System.
        Assert.Contains("$Missing$", error.GetProperty("message").GetString());
        Assert.Equal(2, error.GetProperty("commandLine").GetInt32());
        Assert.Equal("set", error.GetProperty("commandType").GetString());
        Assert.Equal("System", error.GetProperty("errorType").GetString());
        // A failed run reports its outputs as JSON null rather than as a partial object.
        Assert.Equal(JsonValueKind.Null, complete.GetProperty("outputs").ValueKind);
    }

    [Fact]
    public async Task The_server_cancels_pauses_resumes_and_debugs_a_run()
    {
        // Shared by the pause run and the debug run. The 300 ms delay at c2 leaves time to pause,
        // and c3 is the debug breakpoint.
        var commands = new[]
        {
            Command(1, "log", new { message = "first" }),
            Command(2, "delay", new { milliseconds = "300" }),
            Command(3, "set", new { name = "X", value = "1" }),
            Command(4, "log", new { message = "last" }),
        };
        // Cancel.
        await using (var server = await StandInServer.StartAsync("--task", TaskFile(new { executionId = "c", variableSyntax = 3, commands = new[] { Command(1, "delay", new { milliseconds = "60000" }) } }), "--delay", "100"))
        await using (var agent = await AgentUnderTest.StartAsync(server.Url))
        {
            // The status event shows the run has started, so the cancel reaches a running task.
            await server.WaitForAsync("task:status");
            Assert.True((await server.EmitAsync("task:cancel", new { executionId = "c" })).GetProperty("ok").GetBoolean());
            // Cancelled arrives within 10 seconds although the command waits 60000 ms, so
            // cancelling interrupts the delay.
            Assert.Equal("Cancelled", (await server.WaitForAsync("task:complete", seconds: 10)).GetProperty("status").GetString());
            // With the run over, a second cancel for the same executionId answers with ok false.
            Assert.False((await server.EmitAsync("task:cancel", new { executionId = "c" })).GetProperty("ok").GetBoolean());
        }
        // Pause and resume.
        await using (var server = await StandInServer.StartAsync("--task", TaskFile(new { executionId = "p", variableSyntax = 3, commands }), "--delay", "100"))
        await using (var agent = await AgentUnderTest.StartAsync(server.Url))
        {
            // Pausing right after c1's log lands during the 300 ms delay of c2.
            await server.WaitForAsync("task:log", log => log.GetProperty("message").GetString() == "first");
            Assert.True((await server.EmitAsync("task:pause", new { executionId = "p", by = "Ann", message = "check" })).GetProperty("ok").GetBoolean());
            var paused = await server.WaitForAsync("task:paused");
            Assert.True(paused.GetProperty("paused").GetBoolean());
            Assert.Equal("check", paused.GetProperty("message").GetString());
            // The 800 ms wait is longer than the remaining delay, so the absence of task:complete
            // here shows the run is really held.
            await Task.Delay(800);
            Assert.Empty(server.Events("task:complete"));
            Assert.True((await server.EmitAsync("task:resume", new { executionId = "p" })).GetProperty("ok").GetBoolean());
            Assert.Equal("Completed", (await server.WaitForAsync("task:complete")).GetProperty("status").GetString());
            // Resuming emits another task:paused event, this time with paused false.
            Assert.Contains(server.Events("task:paused"), e => !e.GetProperty("paused").GetBoolean());
        }
        // Debug: a breakpoint, a step, commands run while stopped, continue.
        await using (var server = await StandInServer.StartAsync("--task", TaskFile(new { executionId = "d", variableSyntax = 3, commands, debug = new { breakpoints = new[] { "c3" } } }), "--delay", "100"))
        await using (var agent = await AgentUnderTest.StartAsync(server.Url))
        {
            // The run stops before c3 because c3 is listed in debug.breakpoints.
            var stop = await server.WaitForAsync("task:debug:state", s => s.GetProperty("paused").GetBoolean());
            Assert.Equal("c3", stop.GetProperty("commandId").GetString());
            Assert.Equal("breakpoint", stop.GetProperty("reason").GetString());
            // run.commands executes extra commands inside the stopped run. Here Y is set to 2, and
            // the reply reports changedStep true.
            var ran = await server.EmitAsync("task:debug", new { executionId = "d", run = new { commands = new[] { Command(9, "set", new { name = "Y", value = "2" }) } } });
            Assert.True(ran.GetProperty("ok").GetBoolean());
            Assert.True(ran.GetProperty("changedStep").GetBoolean());
            Assert.True((await server.EmitAsync("task:debug", new { executionId = "d", action = "stepover" })).GetProperty("ok").GetBoolean());
            // Stepping over from c3 stops again at c4 with reason step, and the variable set while
            // stopped is visible there.
            var step = await server.WaitForAsync("task:debug:state", s => s.GetProperty("paused").GetBoolean() && s.GetProperty("commandId").GetString() == "c4");
            Assert.Equal("step", step.GetProperty("reason").GetString());
            // ToString gives "2" whether Y arrives as a JSON string or as a number.
            Assert.Equal("2", step.GetProperty("variables").GetProperty("Y").ToString());
            // An unknown action such as Jump is refused. Continue is accepted even though it is
            // capitalised, just as stepover is accepted in lower case.
            Assert.False((await server.EmitAsync("task:debug", new { executionId = "d", action = "Jump" })).GetProperty("ok").GetBoolean());
            Assert.True((await server.EmitAsync("task:debug", new { executionId = "d", action = "Continue" })).GetProperty("ok").GetBoolean());
            Assert.Equal("Completed", (await server.WaitForAsync("task:complete")).GetProperty("status").GetString());
        }
    }

    [Fact]
    public async Task A_run_stopped_with_the_connection_still_reports_its_end_to_the_server()
    {
        var task = TaskFile(new { executionId = "s", variableSyntax = 3, commands = new[] { Command(1, "delay", new { milliseconds = "60000" }) } });
        await using var server = await StandInServer.StartAsync("--task", task, "--delay", "100");
        await using var agent = await AgentUnderTest.StartAsync(server.Url);
        await server.WaitForAsync("task:status");

        // Stopping the connection ends the 60000 ms run, yet the server still receives its
        // task:complete.
        await agent.Connection.StopAsync();

        var complete = await server.WaitForAsync("task:complete", seconds: 10);
        Assert.Equal("Cancelled", complete.GetProperty("status").GetString());
        var host = (ExecutionHost)agent.Services.GetService(typeof(ExecutionHost))!;
        // The finished run is kept in Recent, together with the reason it was stopped.
        Assert.Equal("Stopped because the connection to the server was lost", Assert.Single(host.Recent).Error);
    }
}
