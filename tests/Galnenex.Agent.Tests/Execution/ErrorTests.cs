/*
 * Tests how failures flow through try/catch/finally, retry, the onerror "continue" option and a
 * task-wide onerror handler. The main script collects a "trail" text that records each handled
 * step, so one string comparison proves the order. A second script shows that an unhandled
 * business throw fails the run and is not retried. The last test holds a file open exclusively to
 * show that a command hitting a locked file retries by itself.
 */
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Tests.Execution;

public sealed class ErrorTests
{
    [Fact]
    public async Task Catch_finally_retry_continue_and_the_error_handler_handle_failures()
    {
        var missing = Path.Combine(TaskRun.Folder(), "missing.txt");
        // The trailing Replace adds 'line':7 to every file command, so $skipped.CommandLine$ reads
        // 7. Trace: the missing file is caught as a System error, then finally runs, and the retry
        // throws while n is 1 and 2 and passes at 3. Next, "continue" stores the error in
        // "skipped", and the business-only catch lets the system throw escape. The onerror handler
        // then appends its part and completes the run.
        var run = await TaskRun.RunAsync($$$"""
            [{'type':'output','params':{'name':'trail','type':'text'}},
             {'type':'set','params':{'name':'n','type':'number','value':'0'}},
             {'type':'try','body':[{'type':'file','params':{'action':'read','path':'{{{missing}}}','output':'x'}}],
              'branches':[{'type':'catch','params':{'error':'e'},'body':[{'type':'set','params':{'name':'trail','value':'caught $e.Type$;'}}]},
                          {'type':'finally','body':[{'type':'set','params':{'name':'trail','value':'$trail$finally;'}}]}]},
             {'type':'retry','params':{'times':'3','interval':'0'},'body':[
               {'type':'variable','params':{'action':'increment','name':'n'}},
               {'type':'if','params':{'condition':'$n$ < 3'},'body':[{'type':'throw','params':{'message':'not yet','type':'system'}}]}]},
             {'type':'file','params':{'action':'read','path':'{{{missing}}}','output':'x','onerror':'continue','errorto':'skipped'}},
             {'type':'set','params':{'name':'trail','value':'$trail$retried $n$;line $skipped.CommandLine$'}},
             {'type':'try','body':[{'type':'throw','params':{'message':'rule broken','type':'system'}}],
              'branches':[{'type':'catch','params':{'errortype':'business'},'body':[{'type':'log','params':{'message':'wrong catch'}}]}]},
             {'type':'onerror','params':{'then':'complete','error':'failure'},'body':[
               {'type':'set','params':{'name':'trail','value':'$trail$;handled $failure.Type$ $failure.Message$'}}]}]
            """.Replace("'file',", "'file','line':7,"));

        Assert.Equal(ExecutionStatus.Completed, run.Result.Status);
        Assert.Equal("caught System;finally;retried 3;line 7;handled System rule broken", run.Result.Outputs["trail"]);
        // The catch filtered on errortype business must not take the system throw.
        Assert.DoesNotContain("wrong catch", run.LogText);
        Assert.Contains("Attempt 3 of 3", run.LogText);
        Assert.Contains("--onerror:continue", run.LogText);

        // Without a handler the run fails, and the error keeps its kind: a failing command is a system
        // error, a throw a business error unless it says otherwise, and a retry gives up on business errors at once.
        var failed = await TaskRun.RunAsync("""
            [{'type':'set','params':{'name':'n','type':'number','value':'0'}},
             {'type':'retry','params':{'times':'3','interval':'0'},'body':[
               {'type':'variable','params':{'action':'increment','name':'n'}},
               {'type':'throw','params':{'message':'invoice rejected'}}]}]
            """);
        Assert.Equal(ExecutionStatus.Failed, failed.Result.Status);
        // A business throw ends the retry at once, so the body ran only once and n stays 1.
        Assert.Equal((ErrorType.Business, 1m), (failed.Result.Error!.Type, failed["n"]));
        Assert.Empty(failed.Result.Outputs);
    }

    [Fact]
    public async Task A_command_failing_on_a_file_another_program_holds_is_tried_again()
    {
        var path = Path.Combine(TaskRun.Folder(), "held.txt");
        File.WriteAllText(path, "free");
        // FileShare.None blocks the read until the background task disposes the stream after 500
        // ms.
        var held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
        _ = Task.Delay(500).ContinueWith(_ => held.Dispose());

        var run = await TaskRun.RunAsync($$$"""
            [{'type':'file','params':{'action':'read','path':'{{{path}}}','output':'text'}}]
            """);

        Assert.Equal(ExecutionStatus.Completed, run.Result.Status);
        Assert.Equal("free", run["text"]);
        // The read only succeeds because the command was tried again after the lock was released.
        Assert.Contains("Attempt 1 of file", run.LogText);
    }
}
