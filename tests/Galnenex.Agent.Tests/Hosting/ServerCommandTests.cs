/*
 * Runs one task through a StandInServer and an AgentUnderTest to check the commands that depend on
 * the server: queue, human task, vault credential, AI, mail, stoptask and runtask. The task JSON
 * is built with the TaskRunTests helpers and written next to a vault file, and the server is
 * started with both. The agent connects to the server's URL and runs the task. The test then reads
 * the final outputs from the task:complete event and inspects the request events the server
 * recorded, including the rule that the vault password never shows up in a log message.
 */
using System.Text.Json;

namespace Galnenex.Agent.Tests.Hosting;

public sealed class ServerCommandTests
{
    [Fact]
    public async Task Queue_human_task_vault_ai_mail_stoptask_and_runtask_go_through_the_server()
    {
        // Local shorthand for TaskRunTests.Command. The line number also becomes the command id,
        // so C(3, ...) gets the id "c3".
        static object C(int line, string type, object parameters) => TaskRunTests.Command(line, type, parameters);
        // Every value asserted at the end is declared as an output by the first seven commands.
        // The sub-task's own Result output reaches the main task's Sub output through ResultTo on
        // the runtask command.
        var task = TaskRunTests.TaskFile(new
        {
            executionId = "srv", taskName = "ServerBacked", variableSyntax = 3,
            tasks = new[] { new { name = "Sub", commands = new[] { C(1, "output", new { name = "Result", type = "text" }), C(2, "set", new { name = "Result", value = "from sub" }) } } },
            commands = new[]
            {
                C(1, "output", new { name = "QueueId", type = "text" }),
                C(2, "output", new { name = "Count", type = "text" }),
                C(3, "output", new { name = "Item", type = "text" }),
                C(4, "output", new { name = "Human", type = "text" }),
                C(5, "output", new { name = "Answer", type = "text" }),
                C(6, "output", new { name = "Extracted", type = "text" }),
                C(7, "output", new { name = "Sub", type = "text" }),
                C(8, "queue", new { action = "add", queue = "orders", data = "A-1", reference = "R1", output = "QueueId" }),
                C(9, "queue", new { action = "next", queue = "orders", output = "Item" }),
                C(10, "queue", new { action = "count", queue = "orders", output = "Count" }),
                C(11, "humantask", new { action = "ask", title = "Approve", fields = "Amount:number", output = "Human" }),
                C(12, "set", new { name = "Login", type = "credential", vault = "Main", credential = "SAP" }),
                C(13, "log", new { message = "user $Login.Username$ password $Login.Password$" }),
                C(14, "ai", new { action = "ask", prompt = "Hello", output = "Answer" }),
                C(15, "ai", new { action = "extract", input = "Invoice 7", fields = "Number:number, Customer", output = "Extracted" }),
                C(16, "mail", new { action = "send", to = "someone@example.com", subject = "Report", body = "All done" }),
                C(17, "stoptask", new { name = "Other" }),
                C(18, "runtask", new { name = "Sub", ResultTo = "Sub" }),
            },
        });
        var vault = Path.Combine(Path.GetDirectoryName(task)!, "vault.json");
        // The vault file nests the vault name, then the credential name, then username and
        // password. Command 12 asks for vault Main and credential SAP.
        File.WriteAllText(vault, """{"Main": {"SAP": {"username": "robot", "password": "s3cret-pw"}}}""");
        // The agent is declared after the server, so await using disposes the agent first.
        await using var server = await StandInServer.StartAsync("--task", task, "--vault", vault, "--delay", "100");
        await using var agent = await AgentUnderTest.StartAsync(server.Url);

        var complete = await server.WaitForAsync("task:complete", seconds: 60);
        // Passing the raw payload as the message shows the whole completion event, error included,
        // whenever the status is not Completed.
        Assert.True(complete.GetProperty("status").GetString() == "Completed", complete.GetRawText());
        var outputs = complete.GetProperty("outputs");
        Assert.Equal("1", outputs.GetProperty("QueueId").GetString());
        Assert.Equal("A-1", outputs.GetProperty("Item").GetProperty("Data").GetString());
        Assert.Equal(1, outputs.GetProperty("Count").GetInt32());
        Assert.Equal("Done", outputs.GetProperty("Human").GetProperty("Outcome").GetString());
        Assert.StartsWith("Stand-in answer", outputs.GetProperty("Answer").GetString());
        Assert.Equal(0, outputs.GetProperty("Extracted").GetProperty("Number").GetInt32());
        Assert.Equal("stand-in Customer", outputs.GetProperty("Extracted").GetProperty("Customer").GetString());
        Assert.Equal("from sub", outputs.GetProperty("Sub").GetString());

        // Each queue request the server received carries the task's executionId.
        Assert.All(server.Events("queue:request"), request => Assert.Equal("srv", request.GetProperty("executionId").GetString()));
        var credential = Assert.Single(server.Events("credential:request"));
        Assert.Equal("Main", credential.GetProperty("vault").GetString());
        Assert.Equal("SAP", credential.GetProperty("name").GetString());
        var logs = server.Events("task:log").Select(log => log.GetProperty("message").GetString()).ToList();
        // The username from the vault is substituted into the log text, while no log message may
        // contain the password.
        Assert.Contains(logs, message => message!.StartsWith("user robot password"));
        Assert.DoesNotContain(logs, message => message!.Contains("s3cret-pw"));
        var mail = Assert.Single(server.Events("mail:send"));
        Assert.Equal("Report", mail.GetProperty("subject").GetString());
        // The recipient arrives as an array, with the single address at index 0.
        Assert.Equal("someone@example.com", mail.GetProperty("to")[0].GetString());
        var control = Assert.Single(server.Events("task:control"));
        Assert.Equal("stop", control.GetProperty("action").GetString());
        Assert.Equal("Other", control.GetProperty("task").GetString());
        // AI requests arrive in command order, so the extract command C(15, ...) is the second one
        // recorded.
        Assert.Equal("extract", server.Events("ai:request")[1].GetProperty("action").GetString());
    }
}
