/*
 * Tests the json command's parse, get, set and totext actions. The round trip goes through a file
 * and then compares the text. A theory checks each kind of bad path or text for the message it
 * gives. Paths are accepted with or without a leading "$.", and a key with a space is written in
 * ['…'] brackets.
 */
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Tests.Execution;

public sealed class JsonExecutorTests
{
    [Fact]
    public async Task Parse_get_set_and_totext_round_trip_through_a_file()
    {
        var d = TaskRun.Folder();
        // Set with an output writes a changed copy to "changed" and leaves "order" alone. Set
        // without an output changes the named variable itself. Setting lines[1] on a one-item list
        // appends a new item.
        var run = await TaskRun.RunAsync($$$"""
            [{'type':'set','params':{'name':'answer','value':'{\'order\':{\'id\':7,\'lines\':[{\'sku\':\'A-1\',\'qty\':2}]},\'odd key\':null}'}},
             {'type':'json','params':{'action':'parse','text':'$answer$','output':'order'}},
             {'type':'json','params':{'action':'get','name':'order','path':'$.order.lines[0].sku','output':'sku'}},
             {'type':'json','params':{'action':'set','name':'order','path':'order.lines[0].qty','value':'5','output':'changed'}},
             {'type':'json','params':{'action':'set','name':'changed','path':'order.lines[1]','value':'{\'sku\':\'B\'}'}},
             {'type':'json','params':{'action':'set','name':'changed','path':'[\'odd key\']','value':'true'}},
             {'type':'json','params':{'action':'totext','name':'changed','file':'{{{d}}}/order.json'}},
             {'type':'json','params':{'action':'parse','file':'{{{d}}}/order.json','output':'back'}},
             {'type':'json','params':{'action':'totext','name':'back','output':'text'}}]
            """);

        Assert.Equal(ExecutionStatus.Completed, run.Result.Status);
        Assert.Equal("A-1", run["sku"]);
        Assert.Equal("""{"order":{"id":7,"lines":[{"sku":"A-1","qty":5},{"sku":"B"}]},"odd key":true}""", run["text"]);
        // set works on a copy: the parsed value it started from keeps its own quantity.
        Assert.Equal("""{"order":{"id":7,"lines":[{"sku":"A-1","qty":2}]},"odd key":null}""", ValueConverter.ToText(run["order"]));
    }

    [Theory]
    [InlineData("{'action':'get','name':'order','path':'order.total','output':'x'}", "'order' has no property 'total'")]
    [InlineData("{'action':'get','name':'order','path':'order.lines[3]','output':'x'}", "has 1 item(s), so there is no item [3]")]
    [InlineData("{'action':'set','name':'order','path':'order.lines[5]','value':'1'}", "[5] cannot be set (use [1] to add one)")]
    [InlineData("{'action':'get','name':'order','path':'order..id','output':'x'}", "cannot be read at '..id'")]
    [InlineData("{'action':'parse','text':'{oops','output':'x'}", "not valid JSON")]
    public async Task A_wrong_path_or_text_fails_the_command_with_what_is_wrong(string step, string message)
    {
        // Each case starts from an order whose lines list holds one item.
        var run = await TaskRun.RunAsync($$$"""
            [{'type':'json','params':{'action':'parse','text':'{\'order\':{\'lines\':[{\'sku\':\'A\'}]}}','output':'order'}},
             {'type':'json','params':{{{step}}}}]
            """);

        Assert.Equal(ExecutionStatus.Failed, run.Result.Status);
        Assert.Contains(message, run.Result.Error!.Message);
    }
}
