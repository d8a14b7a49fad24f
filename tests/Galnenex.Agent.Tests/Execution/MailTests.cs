/*
 * Tests the mail command and the mail trigger check against a local IMAP and SMTP server pair.
 * Every test tags its messages with a fresh GUID token and filters by it, so mail from other runs
 * in the shared mailbox is ignored. ConnectAsync and Message seed or inspect the mailbox directly
 * with MailKit and MimeKit, outside the task engine. One test runs its own TCP listener that cuts
 * off a send mid-way, to show the send is not tried again.
 */
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Triggers;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace Galnenex.Agent.Tests.Execution;

/// <summary>
/// Against the mail servers servers/start.sh starts (as .ci/run does): dovecot IMAP with STARTTLS on 127.0.0.1:10143
/// and aiosmtpd SMTP on 127.0.0.1:2525, which delivers into the IMAP user's mailbox.
/// </summary>
public sealed class MailTests
{
    /// <summary>
    /// Server, port and login spliced into every IMAP command of the scripts.
    /// </summary>
    private const string Imap = "'server':'127.0.0.1','port':'10143','username':'robot','password':'robot-secret'";

    [Fact]
    public async Task Send_over_smtp_with_an_attachment_arrives_at_the_server()
    {
        var token = Guid.NewGuid().ToString("N");
        var d = TaskRun.Folder();
        File.WriteAllText($"{d}/report.txt", "total 42");

        var run = await TaskRun.RunAsync($$$"""
            [{'type':'mail','params':{'action':'send','smtp':'127.0.0.1','port':'2525','from':'Robot <bot@example.test>',
              'to':'robot@example.test','subject':'Report {{{token}}}','body':'Done.','attachment':'{{{d}}}/report.txt'}}]
            """);
        Assert.True(run.Result.Status == ExecutionStatus.Completed, run.LogText);

        using var client = await ConnectAsync();
        await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
        IList<UniqueId> found = [];
        // Delivery from SMTP into the mailbox is not immediate, so the search is repeated up to 50
        // times with 100 ms between tries.
        for (var tries = 0; tries < 50 && found.Count == 0; tries++, await Task.Delay(100))
            found = await client.Inbox.SearchAsync(SearchQuery.SubjectContains(token));
        var message = await client.Inbox.GetMessageAsync(Assert.Single(found));
        Assert.Equal(("bot@example.test", "Done."), (message.From.Mailboxes.Single().Address, message.TextBody.Trim()));
        var attachment = (MimePart)Assert.Single(message.Attachments);
        using var content = new MemoryStream();
        await attachment.Content.DecodeToAsync(content);
        Assert.Equal(("report.txt", "total 42"), (attachment.FileName, System.Text.Encoding.UTF8.GetString(content.ToArray())));
    }

    [Fact]
    public async Task Read_count_folders_move_markread_saveattachments_and_delete_work_on_the_mailbox()
    {
        var token = Guid.NewGuid().ToString("N");
        var done = "Done" + token[..8];
        var d = TaskRun.Folder();
        using (var client = await ConnectAsync())
        {
            // Only the older message A carries an attachment.
            await client.Inbox.AppendAsync(Message($"A {token}", ("invoice.pdf", "%PDF-1.4 stand-in")));
            await client.Inbox.AppendAsync(Message($"B {token}"));
            // The folder gets a unique name from the token and is created under the first personal
            // namespace.
            await client.GetFolder(client.PersonalNamespaces[0]).CreateAsync(done, true);
        }

        // Reading newest first makes mails[0] = B and mails[1] = A. The count is 2, and marking B
        // read leaves 1 unread. Moving A puts 1 in the new folder. Deleting B then leaves 0
        // matching messages in the inbox.
        var run = await TaskRun.RunAsync($$$"""
            [{'type':'mail','params':{'action':'folders',{{{Imap}}},'output':'folders'}},
             {'type':'mail','params':{'action':'count',{{{Imap}}},'subject':'{{{token}}}','output':'count'}},
             {'type':'mail','params':{'action':'read',{{{Imap}}},'subject':'{{{token}}}','output':'mails'}},
             {'type':'mail','params':{'action':'saveattachments',{{{Imap}}},'id':'$mails[1].Id$','destination':'{{{d}}}/in','output':'saved'}},
             {'type':'mail','params':{'action':'markread',{{{Imap}}},'id':'$mails[0].Id$'}},
             {'type':'mail','params':{'action':'count',{{{Imap}}},'subject':'{{{token}}}','output':'unread'}},
             {'type':'mail','params':{'action':'move',{{{Imap}}},'id':'$mails[1].Id$','target':'{{{done}}}'}},
             {'type':'mail','params':{'action':'count',{{{Imap}}},'folder':'{{{done}}}','subject':'{{{token}}}','output':'moved'}},
             {'type':'mail','params':{'action':'delete',{{{Imap}}},'id':'$mails[0].Id$'}},
             {'type':'mail','params':{'action':'count',{{{Imap}}},'unread':'false','subject':'{{{token}}}','output':'left'}}]
            """);

        Assert.True(run.Result.Status == ExecutionStatus.Completed, run.LogText);
        Assert.Equal("INBOX", ((List<object>)run["folders"]!)[0]);
        Assert.Contains(done, (List<object>)run["folders"]!);
        var mails = ((List<object>)run["mails"]!).Cast<IDictionary<string, object?>>().ToList();
        // Newest first, each with what a task reads of it.
        Assert.Equal([$"B {token}", $"A {token}"], mails.Select(mail => mail["Subject"]));
        Assert.Equal(("sender@example.test", false), (mails[1]["From"], mails[1]["IsRead"]));
        Assert.Equal(["invoice.pdf"], (List<object?>)mails[1]["Attachments"]!);
        Assert.Equal("%PDF-1.4 stand-in", File.ReadAllText((string)Assert.Single((List<object>)run["saved"]!)));
        Assert.Equal((2m, 1m, 1m, 0m), (run["count"], run["unread"], run["moved"], run["left"]));
    }

    [Fact]
    public async Task A_wrong_password_or_a_sender_without_a_domain_fails_the_command_with_a_readable_error()
    {
        // A sender with no address part is refused before anything is sent.
        var robot = await TaskRun.RunAsync("""
            [{'type':'mail','params':{'action':'send','smtp':'127.0.0.1','port':'2525','from':'Robot','to':'robot@example.test','subject':'s','body':'b'}}]
            """);
        Assert.Equal(ExecutionStatus.Failed, robot.Result.Status);
        Assert.Contains("Invalid email address in --from: 'Robot'", robot.Result.Error!.Message);


        var run = await TaskRun.RunAsync("""
            [{'type':'mail','params':{'action':'count','server':'127.0.0.1','port':'10143','username':'robot','password':'wrong','output':'n'}}]
            """);

        Assert.Equal(ExecutionStatus.Failed, run.Result.Status);
        Assert.Contains("The mail server 127.0.0.1:10143 refused the login of 'robot'", run.Result.Error!.Message);
        // The error names the user but does not repeat the password.
        Assert.DoesNotContain("wrong", run.Result.Error.Message);
    }

    [Fact]
    public async Task A_send_cut_off_by_the_server_fails_and_is_not_sent_again()
    {
        // An SMTP server that greets, answers EHLO and then resets the connection at MAIL FROM.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var connections = 0;
        // The server loop runs in the background for the rest of the test and is never awaited.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var socket = await listener.AcceptSocketAsync();
                Interlocked.Increment(ref connections);
                using var reader = new StreamReader(new System.Net.Sockets.NetworkStream(socket));
                socket.Send("220 fake\r\n"u8);
                await reader.ReadLineAsync();
                socket.Send("250 fake\r\n"u8);
                await reader.ReadLineAsync();
                // A zero linger time makes disposing the socket reset the connection instead of
                // closing it normally. This happens right after the MAIL FROM line is read.
                socket.LingerState = new System.Net.Sockets.LingerOption(true, 0);
            }
        });

        var run = await TaskRun.RunAsync($$$"""
            [{'type':'mail','params':{'action':'send','smtp':'127.0.0.1','port':'{{{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}}}',
              'from':'bot@example.test','to':'robot@example.test','subject':'s','body':'b'}}]
            """);

        Assert.Equal(ExecutionStatus.Failed, run.Result.Status);
        Assert.Contains("not sent again automatically", run.Result.Error!.Message);
        // A single connection shows the failed send was not retried, so the message cannot arrive
        // twice.
        Assert.Equal(1, connections);
    }

    [Fact]
    public async Task The_mail_trigger_check_reports_a_new_message_once_and_not_again()
    {
        var token = Guid.NewGuid().ToString("N");
        using (var client = await ConnectAsync())
            await client.Inbox.AppendAsync(Message($"Order {token}"));
        var settings = new MailTriggerSettings { Server = "127.0.0.1", Port = 10143, Subject = token };
        var secret = new CredentialSecret("robot", "robot-secret");
        var fired = new List<Dictionary<string, object?>>();
        Task<bool> Handle(Dictionary<string, object?> data)
        {
            fired.Add(data);
            return Task.FromResult(true);
        }

        // The first check reports the new message; the second, on an unchanged mailbox, reports
        // nothing.
        Assert.Equal(1, await MailTriggerCheck.RunAsync(settings, secret, Handle, CancellationToken.None));
        Assert.Equal(0, await MailTriggerCheck.RunAsync(settings, secret, Handle, CancellationToken.None));

        var data = Assert.Single(fired);
        Assert.Equal(($"Order {token}", "INBOX", "sender@example.test"), (data["Subject"], data["Folder"], data["From"]));
        // The message id reaches the trigger data as a decimal, like other task numbers.
        Assert.IsType<decimal>(data["Id"]);
    }

    private static MimeMessage Message(string subject, (string Name, string Content)? attachment = null)
    {
        var body = new BodyBuilder { TextBody = "Hello" };
        if (attachment is { } file)
            body.Attachments.Add(file.Name, System.Text.Encoding.UTF8.GetBytes(file.Content));
        return new MimeMessage([new MailboxAddress("Sender", "sender@example.test")], [new MailboxAddress("Robot", "robot@example.test")], subject, body.ToMessageBody());
    }

    /// <summary>
    /// Connects with STARTTLS and logs in as the robot user; the caller disposes the client.
    /// </summary>
    private static async Task<ImapClient> ConnectAsync()
    {
        var client = new ImapClient();
        await client.ConnectAsync("127.0.0.1", 10143, SecureSocketOptions.StartTls);
        await client.AuthenticateAsync("robot", "robot-secret");
        return client;
    }
}
