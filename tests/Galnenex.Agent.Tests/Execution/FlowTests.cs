/*
 * Tests the flow commands in one script. Each branch or loop appends a token to "out", so the
 * final text shows the order in which bodies ran. A throw at the end checks that it stops the run
 * with a business error and skips the rest.
 */
using Galnenex.Agent.Core.Models;

namespace Galnenex.Agent.Tests.Execution;

public sealed class FlowTests
{
    [Fact]
    public async Task Steps_branches_loops_and_their_signals_run_in_order()
    {
        var folder = TaskRun.Folder();
        File.WriteAllText(Path.Combine(folder, "b.txt"), "b");
        // b.txt is written before a.txt, yet the eachfile loop yields a.txt first.
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));

        // Trace: the range loop writes r1, skips 2 via continue and writes r3, then breaks at 4.
        // The list loop's index starts at 0 (x0 y1). The condition loop stops when k reaches 2.
        // The check:after loop runs its body once although k < 0 is false. The filter *.txt keeps
        // the "sub" folder out of the file loop, and the folder loop picks it up.
        var run = await TaskRun.RunAsync($$$"""
            [{'type':'set','params':{'name':'out','value':''}},
             {'type':'step','body':[
               {'type':'loop','params':{'type':'range','from':'1','to':'9','variable':'i'},'body':[
                 {'type':'if','params':{'condition':'$i$ = 2'},'body':[{'type':'continue'}],
                  'branches':[{'type':'elseif','params':{'condition':'$i$ >= 4'},'body':[{'type':'break'}]},
                              {'type':'else','body':[{'type':'set','params':{'name':'out','value':'$out$r$i$ '}}]}]}]}]},
             {'type':'set','params':{'name':'items','type':'list','value':'[\'x\',\'y\']'}},
             {'type':'loop','params':{'type':'list','list':'$items$','variable':'item','index':'n'},'body':[
               {'type':'set','params':{'name':'out','value':'$out$$item$$n$ '}}]},
             {'type':'set','params':{'name':'rows','type':'datatable','value':'{\'columns\':[\'A\'],\'rows\':[[5],[6]]}'}},
             {'type':'loop','params':{'type':'datatable','table':'$rows$','variable':'row'},'body':[
               {'type':'set','params':{'name':'out','value':'$out$t$row.A$ '}}]},
             {'type':'set','params':{'name':'k','type':'number','value':'0'}},
             {'type':'loop','params':{'type':'condition','condition':'$k$ < 2'},'body':[
               {'type':'variable','params':{'action':'increment','name':'k'}}]},
             {'type':'loop','params':{'type':'condition','condition':'$k$ < 0','check':'after'},'body':[
               {'type':'set','params':{'name':'out','value':'$out$once '}}]},
             {'type':'loop','params':{'type':'eachfile','folder':'{{{folder}}}','filter':'*.txt','variable':'f'},'body':[
               {'type':'set','params':{'name':'out','value':'$out$$f.Name$ '}}]},
             {'type':'loop','params':{'type':'eachfolder','folder':'{{{folder}}}','variable':'d'},'body':[
               {'type':'set','params':{'name':'out','value':'$out$$d.Name$'}}]},
             {'type':'throw','params':{'message':'stop here $k$'}},
             {'type':'log','params':{'message':'never'}}]
            """);

        Assert.Equal("r1 r3 x0 y1 t5 t6 once a.txt b.txt sub", run["out"]);
        Assert.Equal(2m, run["k"]);
        Assert.Equal(ExecutionStatus.Failed, run.Result.Status);
        // A throw without a type is a business error, and $k$ is filled in as 2.
        Assert.Equal(("stop here 2", ErrorType.Business, "throw"), (run.Result.Error!.Message, run.Result.Error.Type, run.Result.Error.CommandType));
        Assert.DoesNotContain("never", run.LogText);
    }
}
