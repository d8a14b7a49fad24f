/*
 * Tests the javascript command: scripts read task variables by name, and what the last expression
 * yields comes back as task values. A theory checks that syntax errors, thrown errors, undefined
 * names and a script that never ends each fail the command with a readable message.
 */
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Tests.Execution;

public sealed class JavaScriptExecutorTests
{
    [Fact]
    public async Task The_code_computes_from_task_variables_and_hands_back_task_values()
    {
        // $ is a letter in JavaScript: the code is not read for $references$.
        var run = await TaskRun.RunAsync("""
            [{'type':'set','params':{'name':'net','type':'number','value':'40'}},
             {'type':'set','params':{'name':'order','type':'record','value':'{\'lines\':[{\'qty\':2},{\'qty\':3}]}'}},
             {'type':'javascript','params':{'code':'const $rate$ = 0.25; net * (1 + $rate$)','output':'gross'}},
             {'type':'javascript','params':{'code':'({ count: order.lines.length, qty: order.lines.reduce((s, l) => s + l.qty, 0), tags: [\'a\', null] })','output':'sum'}}]
            """);

        Assert.Equal(ExecutionStatus.Completed, run.Result.Status);
        Assert.Equal(50m, run["gross"]);
        Assert.Equal("""{"count":2,"qty":5,"tags":["a",null]}""", ValueConverter.ToText(run["sum"]));
    }

    [Theory]
    [InlineData("let x = ;", "JavaScript syntax error")]
    [InlineData("\\nthrow new Error(\\'no invoice\\')", "JavaScript error at line 2: no invoice")]
    [InlineData("missing + 1", "JavaScript error at line 1: missing is not defined")]
    [InlineData("while (true) {}", "did not finish within 1s")]
    public async Task A_broken_script_fails_the_command_cleanly(string code, string message)
    {
        // A timeout of 1 second bounds the endless loop case.
        var run = await TaskRun.RunAsync($$$"""
            [{'type':'javascript','params':{'code':'{{{code}}}','timeout':'1','output':'x'}}]
            """);

        Assert.Equal(ExecutionStatus.Failed, run.Result.Status);
        Assert.Contains(message, run.Result.Error!.Message);
    }
}
