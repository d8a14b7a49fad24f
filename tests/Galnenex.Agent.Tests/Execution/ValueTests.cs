/*
 * Runs one task tree that touches inputs, outputs, variable actions, a formula, nested conditions,
 * the System and Global built-ins and a credential. It then checks the typed values left in
 * outputs and variables. The context supplies the input as "QTY" for the declared 'qty' and a
 * Global value that is not a number, so the test also shows name matching and how bad globals are
 * kept.
 */
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Variables;
using Microsoft.Extensions.DependencyInjection;

namespace Galnenex.Agent.Tests.Execution;

public sealed class ValueTests
{
    /// <summary>
    /// Builds the user name and password from the credential and vault names, so results show which
    /// names were asked for, e.g. "bot-erp".
    /// </summary>
    private sealed class Vault : ICredentialProvider
    {
        public Task<CredentialSecret> GetAsync(string vault, string credential, CancellationToken cancellationToken) =>
            Task.FromResult(new CredentialSecret("bot-" + credential, "s3cr3t-" + vault));
    }

    [Fact]
    public async Task Variables_types_formulas_conditions_and_built_ins_give_typed_values_and_masked_outputs()
    {
        // Registered by type, so the container creates the Vault.
        using var services = TaskRun.Services(more => more.AddSingleton<ICredentialProvider, Vault>());
        // Trace: qty "3" times Rate 4.25 is 12.75, which rounds to 12.8. Dividing by 4 puts 3.2 in
        // 'quarter'. 'total' is then set to 12.5, so 12.5 > 10 passes the outer if. The default
        // 'ann lee' becomes "Ann Lee" by titlecase, and 'other' becomes "Ann Ray". The date
        // 2026-01-31 plus one month gives 2026-02-28.
        var run = await TaskRun.RunAsync("""
            [{'type':'input','params':{'name':'qty','type':'number'}},
             {'type':'input','params':{'name':'who','type':'text','default':'ann lee'}},
             {'type':'input','params':{'name':'optional','type':'list','required':'false'}},
             {'type':'output','params':{'name':'summary','type':'text'}},
             {'type':'output','params':{'name':'total','type':'number'}},
             {'type':'output','params':{'name':'login','type':'text'}},
             {'type':'output','params':{'name':'never','type':'boolean'}},
             {'type':'variable','params':{'action':'titlecase','name':'who'}},
             {'type':'variable','params':{'action':'replace','name':'who','old':'Lee','new':'Ray','output':'other'}},
             {'type':'set','params':{'name':'total','value':'=round($qty$ * $Global.Rate$, 1)'},'formulas':['value']},
             {'type':'variable','params':{'action':'divide','name':'total','value':'4','output':'quarter'}},
             {'type':'variable','params':{'action':'parse','value':'2026-01-31','output':'due'}},
             {'type':'variable','params':{'action':'addmonths','name':'due','value':'1'}},
             {'type':'variable','params':{'action':'add','name':'optional','value':'$quarter$'}},
             {'type':'variable','params':{'action':'add','name':'optional','value':'$due$'}},
             {'type':'set','params':{'name':'card','type':'record','value':'{\'id\': 7}'}},
             {'type':'variable','params':{'action':'addkey','name':'card','key':'Name','value':'$other$'}},
             {'type':'set','params':{'name':'total','value':'12.5'}},
             {'type':'if','params':{'type':'number','left':'$total$','operator':'>','right':'10'},'body':[
               {'type':'if','params':{'type':'string','left':'$who$','operator':'startswith','right':'ann','ignorecase':'true'},'body':[
                 {'type':'set','params':{'name':'summary','value':'$who$|$card.name$|$card$|$optional[1]$|$optional.Count$|$System.TaskName$'}}]}]},
             {'type':'set','params':{'name':'login','type':'credential','vault':'main','credential':'erp'}},
             {'type':'set','params':{'name':'login','type':'text','value':'$login.Username$ $login.Password$'}},
             {'type':'log','params':{'message':'password is $login$'}}]
            """, null, services,
            run => new TaskExecutionContext(run, new Dictionary<string, object?> { ["QTY"] = "3" })
            {
                // TaskName is what $System.TaskName$ shows in the summary; Rate feeds the formula,
                // and "Bad" has the number type but the value "x".
                TaskName = "invoices",
                Globals = GlobalValues.Build([new GlobalValue("Rate", "number", "4.25"), new GlobalValue("Bad", "number", "x")]),
            });

        Assert.Equal(ExecutionStatus.Completed, run.Result.Status);
        // Numbers come back as decimal, so 12.5m rather than a double.
        Assert.Equal(12.5m, run.Result.Outputs["total"]);
        Assert.Equal(3.2m, run["quarter"]);
        // Adding a month to January 31 clamps to the last day of February.
        Assert.Equal(new DateTime(2026, 2, 28), run["due"]);
        // $card.name$ finds the key "Name" regardless of case; $card$ prints the record as JSON;
        // optional[1] is the second item, the date, printed with its time; Count is 2 after two
        // adds.
        Assert.Equal("Ann Lee|Ann Ray|{\"id\":7,\"Name\":\"Ann Ray\"}|2026-02-28 00:00:00|2|invoices", run.Result.Outputs["summary"]);
        // The text built from the credential still masks the password after the variable is
        // retyped as text.
        Assert.Equal("bot-erp ***", run.Result.Outputs["login"]);
        // A boolean output that is never set comes back as false.
        Assert.Equal(false, run.Result.Outputs["never"]);
        Assert.Contains("password is bot-erp ***", run.LogText);
        // The unparsable global stays in the Global dictionary as the raw string "x" instead of
        // failing the run.
        Assert.Equal("x", Assert.IsType<Dictionary<string, object?>>(run["Global"])["Bad"]);
    }
}
