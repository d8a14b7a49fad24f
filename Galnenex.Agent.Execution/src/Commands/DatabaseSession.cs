using System.Data.Common;

namespace Galnenex.Agent.Execution.Commands;
/// <summary>
/// The <c>database</c> session — an open <see cref="DbConnection"/> together with
/// the name of its provider.
/// </summary>
public sealed class DatabaseSession : IDisposable
{
    public const string Kind = "database";

    public DatabaseSession(DbConnection connection, string provider)
    {
        Connection = connection;
        Provider = provider;
    }

    public DbConnection Connection { get; }

    public string Provider { get; }

    /// <summary>
    /// The session owns the connection, and disposing the session disposes the connection too.
    /// </summary>
    public void Dispose() => Connection.Dispose();
}
