using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>database --action:open|query|execute|close</c> — talks to a database through its ADO.NET provider: a task opens a
/// named session with <c>--provider</c> (sqlserver, postgresql, mysql/mariadb, sqlite) and <c>--connection</c> (the
/// provider's connection string), reads rows into a data table, runs statements that change data, and closes it.
/// <code>
/// database --action:open     --session:erp  --provider:postgresql  --connection:"Host=db;Database=erp;Username=robot;Password=…"
/// database --action:query    --session:erp  --query:"select id, total from orders where customer = @customer"
///          --parameters:$filter$  --output:orders
/// database --action:execute  --session:erp  --query:"update orders set done = true where id = @id"  --parameters:$row$  --output:changed
/// database --action:close    --session:erp
/// </code>
/// Values never go into the SQL text: <c>--parameters</c> is a record whose fields are the <c>@name</c> parameters of
/// the statement. A session still open at the end of the task is closed with it.
/// </summary>
public sealed class DatabaseExecutor : ICommandExecutor
{
    /// <summary>The providers by the names a task uses, each its served ADO.NET package.</summary>
    private static readonly Dictionary<string, (string Name, Func<DbProviderFactory> Factory)> Providers =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["sqlserver"] = ("sqlserver", () => Microsoft.Data.SqlClient.SqlClientFactory.Instance),
            ["postgresql"] = ("postgresql", () => Npgsql.NpgsqlFactory.Instance),
            ["mysql"] = ("mysql", () => MySqlConnector.MySqlConnectorFactory.Instance),
            ["mariadb"] = ("mysql", () => MySqlConnector.MySqlConnectorFactory.Instance),
            ["sqlite"] = ("sqlite", () => Microsoft.Data.Sqlite.SqliteFactory.Instance),
        };

    public string CommandType => "database";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var action = command.Required("action").ToLowerInvariant();
        var name = command.Text(context, "session");
        switch (action)
        {
            case "open":
                await OpenAsync(command, context, name, cancellationToken);
                return;
            case "close":
                context.CloseSession(DatabaseSession.Kind, name);
                return;
            case "query" or "execute":
                break;
            default:
                throw new DslRuntimeException($"Unknown database action '{command.Param("action")}'. Use open, query, execute or close");
        }

        var session = context.GetSession<DatabaseSession>(DatabaseSession.Kind, name);
        await using var statement = Statement(session, command, context);
        try
        {
            if (action == "query")
            {
                await using var reader = await statement.ExecuteReaderAsync(cancellationToken);
                var table = await ReadAsync(reader, cancellationToken);
                context.Log(ExecutionLogLevel.Debug, $"{table.Count} row(s) read from {session.Provider} session '{name}'");
                Web.SetOutput(command, context, table, required: true);
            }
            else
            {
                var affected = await statement.ExecuteNonQueryAsync(cancellationToken);
                context.Log(ExecutionLogLevel.Debug, $"{affected} row(s) changed in {session.Provider} session '{name}'");
                // Providers answer -1 for statements that change no rows, such as create table.
                Web.SetOutput(command, context, (decimal)Math.Max(0, affected));
            }
        }
        catch (DbException exception)
        {
            throw new DslRuntimeException(
                $"The {session.Provider} database refused the statement: {exception.Message.Split('\n')[0].Trim()}", exception)
            {
                // A connection that broke may come back; a statement the server rejects stays wrong.
                Retryable = exception.IsTransient
            };
        }
    }

    private static async Task OpenAsync(CommandNode command, TaskExecutionContext context, string name, CancellationToken cancellationToken)
    {
        var providerName = command.Text(context, "provider").Trim();
        if (!Providers.TryGetValue(providerName, out var provider))
        {
            throw new DslRuntimeException($"Unknown --provider '{providerName}'. Use sqlserver, postgresql, mysql, mariadb or sqlite");
        }

        var connection = provider.Factory().CreateConnection()
                         ?? throw new DslRuntimeException($"The {provider.Name} provider made no connection");
        try
        {
            try
            {
                connection.ConnectionString = command.Text(context, "connection");
            }
            catch (ArgumentException exception)
            {
                throw new DslRuntimeException($"--connection is not a {provider.Name} connection string: {exception.Message}") { Retryable = false };
            }

            try
            {
                await connection.OpenAsync(cancellationToken);
            }
            catch (Exception exception) when (exception is DbException or InvalidOperationException or System.Net.Sockets.SocketException or TimeoutException)
            {
                throw new DslRuntimeException($"Could not open the {provider.Name} database: {exception.Message.Split('\n')[0].Trim()}", exception);
            }

            context.OpenSession(DatabaseSession.Kind, name, new DatabaseSession(connection, provider.Name));
            context.Log(ExecutionLogLevel.Info, $"Database session '{name}' opened ({provider.Name})");
        }
        catch
        {
            // Only a stored session is closed with the task; one that failed to open or to be stored is closed here.
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>The statement of <c>--query</c> with the fields of <c>--parameters</c> as its parameters.</summary>
    private static DbCommand Statement(DatabaseSession session, CommandNode command, TaskExecutionContext context)
    {
        var statement = session.Connection.CreateCommand();
        statement.CommandText = command.Text(context, "query");
        statement.CommandTimeout = (int)Math.Ceiling(Web.Timeout(command, context).TotalSeconds);
        foreach (var (key, value) in Parameters(command, context))
        {
            var parameter = statement.CreateParameter();
            parameter.ParameterName = key.StartsWith('@') ? key : "@" + key;
            parameter.Value = ToDb(value);
            statement.Parameters.Add(parameter);
        }

        return statement;
    }

    private static IEnumerable<KeyValuePair<string, object?>> Parameters(CommandNode command, TaskExecutionContext context)
    {
        if (command.Param("parameters") is null)
        {
            return [];
        }

        var value = VariableExecutor.RowValue(command.Value(context, "parameters"));
        return value as IDictionary<string, object?>
               ?? throw new DslRuntimeException($"--parameters must be a record of parameter names and values, got {JsonData.Describe(value)}");
    }

    /// <summary>A task value as the provider takes it: records and lists as their JSON text.</summary>
    private static object ToDb(object? value) => value switch
    {
        null => DBNull.Value,
        string or bool or decimal or DateTime or DateTimeOffset or byte[] => value,
        IDictionary or IEnumerable => ValueConverter.ToText(value),
        _ when ValueConverter.TryToNumber(value, out var number) => number,
        _ => value
    };

    /// <summary>The rows as a data table, every number a task number.</summary>
    private static async Task<DataTableValue> ReadAsync(DbDataReader reader, CancellationToken cancellationToken)
    {
        // Two columns of one name (a join's two ids) stay apart: the second becomes id_2.
        var columns = new List<string>();
        for (var index = 0; index < reader.FieldCount; index++)
        {
            var column = reader.GetName(index) is { Length: > 0 } given ? given : $"Column{index + 1}";
            var unique = column;
            for (var number = 2; columns.Contains(unique, StringComparer.OrdinalIgnoreCase); number++)
            {
                unique = $"{column}_{number}";
            }

            columns.Add(unique);
        }

        var table = new DataTableValue(columns);
        while (await reader.ReadAsync(cancellationToken))
        {
            var row = ValueConverter.NewRecord();
            for (var index = 0; index < columns.Count; index++)
            {
                row[columns[index]] = FromDb(reader.GetValue(index));
            }

            table.Add(row);
        }

        return table;
    }

    private static object? FromDb(object value) => value switch
    {
        DBNull => null,
        string or bool or DateTime or DateTimeOffset => value,
        byte[] bytes => Convert.ToBase64String(bytes),
        _ when ValueConverter.TryToNumber(value, out var number) => number,
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };
}
