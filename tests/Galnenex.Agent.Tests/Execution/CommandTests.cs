/*
 * Runs one task through TaskRun that exercises the comment, log, delay, process, run, set, restapi
 * and runtask commands in sequence, then checks the variables and log each one leaves behind. A
 * one-shot HTTP listener on loopback answers the REST call and reports what it received. An
 * in-memory task resolver supplies the child task that runtask calls, and the last runtask names a
 * task that does not exist, so the run ends with its error while the earlier outputs stay
 * readable.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Galnenex.Agent.Tests.Execution;

public sealed class CommandTests
{
    /// <summary>Answers one request on 127.0.0.1 with JSON and hands back what it was sent.</summary>
    private static (string Url, Task<string> Received) Listen()
    {
        // Binding a TcpListener to port 0 gets a free port from the system; it is stopped so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var url = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener { Prefixes = { url } };
        listener.Start();
        // The URL handed out adds an "orders" path under the registered prefix; the task completes
        // after one request with the method, the X-Robot header and the body joined by spaces.
        return (url + "orders", Task.Run(async () =>
        {
            var call = await listener.GetContextAsync();
            var body = await new StreamReader(call.Request.InputStream).ReadToEndAsync();
            var answer = Encoding.UTF8.GetBytes("""{"created": true, "lines": [{"sku": "A1"}]}""");
            call.Response.StatusCode = 201;
            call.Response.ContentType = "application/json";
            await call.Response.OutputStream.WriteAsync(answer);
            call.Response.Close();
            // The listener serves exactly one request and then stops.
            listener.Stop();
            return call.Request.HttpMethod + " " + call.Request.Headers["X-Robot"] + " " + body;
        }));
    }

    [Fact]
    public async Task Log_comment_delay_process_run_restapi_and_runtask_do_their_work()
    {
        var (url, received) = Listen();
        var self = Process.GetCurrentProcess().ProcessName;
        // The echo goes through cmd on Windows and through sh elsewhere.
        var (program, arguments) = OperatingSystem.IsWindows() ? ("cmd", "/c echo made by run") : ("sh", "-c \\'echo made by run\\'");
        var double_ = new ResolvedTask("Double", TaskRun.Parse("""
            [{'type':'input','params':{'name':'x','type':'number'}},
             {'type':'output','params':{'name':'y','type':'number'}},
             {'type':'set','params':{'name':'y','value':'=$x$ * 2'},'formulas':['value']}]
            """));
        // Registering the resolver is what lets runtask find "double", although the task is named
        // "Double".
        using var services = TaskRun.Services(more => more.AddSingleton<ITaskResolver>(new InMemoryTaskResolver([double_])));

        var run = await TaskRun.RunAsync($$$"""
            [{'type':'comment','params':{'text':'anything'}},
             {'type':'log','params':{'message':'level $self$','level':'warning'}},
             {'type':'delay','params':{'milliseconds':'20'}},
             {'type':'process','params':{'action':'exists','name':'{{{self}}}','output':'alive'}},
             {'type':'process','params':{'action':'list','name':'{{{self}}}','output':'mine'}},
             {'type':'run','params':{'program':'{{{program}}}','arguments':'{{{arguments}}}','captureoutput':'true','output':'said'}},
             {'type':'set','params':{'name':'order','type':'record','value':'{\'qty\': 2}'}},
             {'type':'restapi','params':{'action':'post','url':'{{{url}}}','body':'$order$','headers':'X-Robot=r1','output':'reply'}},
             {'type':'runtask','params':{'name':'double','x':'$reply.StatusCode$','yTo':'doubled'}},
             {'type':'runtask','params':{'name':'nothing'}}]
            """.Replace("$self$", self), services: services);

        // The last runtask has no matching task, so the run ends with this error, after the
        // earlier steps have already set their outputs.
        Assert.Equal("Task 'nothing' not found", run.Result.Error?.Message);
        Assert.Contains("Warning: level " + self, run.LogText);
        Assert.Equal(true, run["alive"]);
        // Each listed process is a record whose Id is held as a decimal.
        Assert.Equal(Environment.ProcessId, ((List<object?>)run["mine"]!).Cast<Dictionary<string, object?>>().Select(p => (int)(decimal)p["Id"]!).Single(id => id == Environment.ProcessId));
        Assert.Equal("made by run", run["said"]);
        // The record variable is sent as compact JSON, along with the header taken from
        // "X-Robot=r1".
        Assert.Equal("POST r1 {\"qty\":2}", await received);
        var reply = (Dictionary<string, object?>)run["reply"]!;
        // The reply record carries the status as a decimal, a success flag, and the parsed JSON
        // body.
        Assert.Equal((201m, true, "A1"), (reply["StatusCode"], reply["IsSuccess"], ((Dictionary<string, object?>)((List<object?>)((Dictionary<string, object?>)reply["Json"]!)["lines"]!)[0]!)["sku"]));
        Assert.Equal(402m, run["doubled"]);
    }
}
