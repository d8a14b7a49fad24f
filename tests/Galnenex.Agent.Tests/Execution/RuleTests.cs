/*
 * Checks engine rules that change how a run ends: how far a stoptask reaches, masking of
 * credential secrets, which failures count as retryable, and rejection of an unknown onerror
 * value. Each test writes a JSON command tree, runs it through TaskRun and checks the result's
 * status, outputs, error, variables or log text.
 */
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Engine;
using Microsoft.Extensions.DependencyInjection;

namespace Galnenex.Agent.Tests.Execution;

/// <summary>The rules the jobs rest on, where a slip would change how a run ends.</summary>
public sealed class RuleTests
{
    [Theory]
    [InlineData("task", "after child;back in parent")]
    [InlineData("run", "")]
    public async Task Stoptask_ends_the_called_task_or_the_whole_run(string scope, string trail)
    {
        // The child declares an output 'said', sets it, then stops with the given scope; the last
        // set must never run, or 'said' would read "never".
        var child = new ResolvedTask("Child", TaskRun.Parse($$$"""
            [{'type':'output','params':{'name':'said','type':'text'}},
             {'type':'set','params':{'name':'said','value':'after child'}},
             {'type':'stoptask','params':{'scope':'{{{scope}}}','message':'enough'}},
             {'type':'set','params':{'name':'said','value':'never'}}]
            """));
        // The resolver is what lets the parent's runtask find "Child" by name; the provider is
        // disposed when the test ends.
        using var services = TaskRun.Services(more => more.AddSingleton<ITaskResolver>(new InMemoryTaskResolver([child])));

        // 'saidTo' maps the child's 'said' output onto the parent's 'trail'. With scope "task" the
        // child's "after child" comes back and the parent appends to it, giving "after child;back
        // in parent". With "run" the parent's last step never runs and 'trail' stays "".
        var run = await TaskRun.RunAsync("""
            [{'type':'output','params':{'name':'trail','type':'text'}},
             {'type':'runtask','params':{'name':'Child','saidTo':'trail'}},
             {'type':'set','params':{'name':'trail','value':'$trail$;back in parent'}}]
            """, services: services);

        // Either scope ends as Completed rather than as a failure, and both write the same stop
        // line to the log.
        Assert.Equal(ExecutionStatus.Completed, run.Result.Status);
        Assert.Equal(trail, run.Result.Outputs["trail"]);
        Assert.Contains("Stopped by stoptask: enough", run.LogText);
    }

    [Fact]
    public async Task Secrets_never_reach_the_error_the_log_or_a_caught_message()
    {
        // The try body throws with the password in its message, and the catch stores that message
        // in variable 'caught'. The last throw, outside any try, ends the run with a System error.
        var run = await TaskRun.RunAsync("""
            [{'type':'set','params':{'name':'login','type':'credential','vault':'v','credential':'c'}},
             {'type':'try','body':[{'type':'throw','params':{'message':'bad password $login.Password$'}}],
              'branches':[{'type':'catch','params':{'errormessage':'caught'},'body':[]}]},
             {'type':'throw','params':{'message':'still $login.Password$','type':'system'}}]
            """, services: TaskRun.Services(more => more.AddSingleton<ICredentialProvider>(new Vault())));

        // The caught message keeps its text, but the secret is replaced by ***.
        Assert.Equal("bad password ***", run["caught"]);
        // The uncaught throw becomes the run's error with its type kept and its message masked the
        // same way.
        Assert.Equal(("still ***", ErrorType.System), (run.Result.Error!.Message, run.Result.Error.Type));
        Assert.DoesNotContain("p4ssw0rd", run.LogText);
    }

    /// <summary>
    /// Returns the same user name and password for any vault and credential name.
    /// </summary>
    private sealed class Vault : ICredentialProvider
    {
        public Task<CredentialSecret> GetAsync(string vault, string credential, CancellationToken cancellationToken) =>
            Task.FromResult(new CredentialSecret("u", "p4ssw0rd"));
    }

    /// <summary>
    /// The cases expect these outcomes. A reset connection is retried, but not for a once-only
    /// action. A detached DOM element is retried even for a once-only action. A missing-parameter
    /// message is never retried.
    /// </summary>
    [Theory]
    [InlineData("connection reset by peer", false, true)]
    [InlineData("connection reset by peer", true, false)]
    [InlineData("Element is not attached to the DOM", true, true)]
    [InlineData("Missing required parameter --url", false, false)]
    public void Only_a_sign_that_it_never_happened_retries_a_once_only_action(string message, bool onceOnly, bool retried) =>
        Assert.Equal(retried, ExecutionEngine.IsTransient(new DslRuntimeException("failed", new IOException(message)), onceOnly));

    [Fact]
    public async Task An_unknown_onerror_policy_fails_the_command_instead_of_running_it()
    {
        var run = await TaskRun.RunAsync("""
            [{'type':'log','line':4,'params':{'message':'ran','onerror':'ignore'}}]
            """);

        Assert.Equal(("Unknown --onerror 'ignore'. Use stop or continue", 4), (run.Result.Error!.Message, run.Result.Error.CommandLine));
        // The log command itself never runs, so "ran" is never logged.
        Assert.DoesNotContain("ran", run.LogText);
    }
}
