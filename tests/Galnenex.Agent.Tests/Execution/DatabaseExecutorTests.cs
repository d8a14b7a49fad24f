/*
 * Runs database commands through TaskRun against SQLite and PostgreSQL: opening a named session,
 * executing statements with record parameters, querying into a data table, and closing. A second
 * theory opens an in-memory SQLite session and checks that a bad provider, connection string,
 * statement or parameter value fails the run with a message naming the problem.
 */
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Tests.Execution;

/// <summary>
/// SQLite runs in a file; PostgreSQL is the server servers/start.sh starts on 127.0.0.1:55432 (as .ci/run does).
/// </summary>
public sealed class DatabaseExecutorTests
{
    /// <summary>
    /// Connection string for the PostgreSQL server described above, with a 5 second connection
    /// timeout.
    /// </summary>
    public const string PostgreSql = "Host=127.0.0.1;Port=55432;Username=galnenex;Password=galnenex;Database=galnenex;Timeout=5";

    [Theory]
    [InlineData("sqlite", null)]
    [InlineData("postgresql", PostgreSql)]
    public async Task Open_create_insert_with_parameters_query_into_a_table_and_close(string provider, string? connection)
    {
        // SQLite gets no connection string from the row, so it uses a file in the task's folder.
        connection ??= $"Data Source={TaskRun.Folder()}/test.db";
        var run = await TaskRun.RunAsync($$$"""
            [{'type':'database','params':{'action':'open','session':'db','provider':'{{{provider}}}','connection':'{{{connection}}}'}},
             {'type':'database','params':{'action':'execute','session':'db','query':'create temporary table people (id integer, name text, amount numeric)'}},
             {'type':'set','params':{'name':'row','type':'record','value':'{\'id\':2,\'name\':\'O\\u0027Brien; drop table people\',\'amount\':12.5}'}},
             {'type':'database','params':{'action':'execute','session':'db','query':'insert into people values (@id, @name, @amount)','parameters':'$row$','output':'added'}},
             {'type':'database','params':{'action':'execute','session':'db','query':'insert into people values (@id, @name, @amount)','parameters':'{\'id\':1,\'name\':\'Ann\',\'amount\':3}'}},
             {'type':'database','params':{'action':'query','session':'db','query':'select id, name, amount from people where amount >= @least order by id','parameters':'{\'least\':3}','output':'people'}},
             {'type':'database','params':{'action':'close','session':'db'}},
             {'type':'database','params':{'action':'query','session':'db','query':'select 1','output':'x','onerror':'continue','errorto':'closed'}}]
            """);

        Assert.True(run.Result.Status == ExecutionStatus.Completed, run.LogText);
        // The insert reports one affected row as the decimal 1.
        Assert.Equal(1m, run["added"]);
        var people = Assert.IsType<DataTableValue>(run["people"]);
        Assert.Equal(["id", "name", "amount"], people.Columns);
        // amount >= 3 keeps both rows, ordered by id so Ann comes first.
        Assert.Equal("""[{"id":1,"name":"Ann","amount":3},{"id":2,"name":"O'Brien; drop table people","amount":12.5}]""", ValueConverter.ToText(people));
        // After the close, the query fails; onerror continue keeps the run going and puts the
        // error text in "closed".
        Assert.Contains("No open database session named 'db'", ValueConverter.ToText(run["closed"]));
    }

    /// <summary>
    /// Each row runs as the second step after session 's' is opened on in-memory SQLite; "nowhere"
    /// is a missing table, and "[1]" is a list, not a record.
    /// </summary>
    [Theory]
    [InlineData("{'action':'open','session':'db','provider':'oracle','connection':'x'}", "Unknown --provider 'oracle'")]
    [InlineData("{'action':'open','session':'db','provider':'sqlite','connection':'Nonsense Key=1'}", "is not a sqlite connection string")]
    [InlineData("{'action':'query','session':'s','query':'select * from nowhere','output':'x'}", "The sqlite database refused the statement")]
    [InlineData("{'action':'execute','session':'s','query':'select @a','parameters':'[1]'}", "--parameters must be a record")]
    public async Task Wrong_providers_statements_and_parameters_fail_with_what_is_wrong(string step, string message)
    {
        var run = await TaskRun.RunAsync($$$"""
            [{'type':'database','params':{'action':'open','session':'s','provider':'sqlite','connection':'Data Source=:memory:'}},
             {'type':'database','params':{{{step}}}}]
            """);

        // Unlike the session-closed case above, these steps have no onerror, so the whole run
        // fails.
        Assert.Equal(ExecutionStatus.Failed, run.Result.Status);
        Assert.Contains(message, run.Result.Error!.Message);
    }
}
