using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>
/// <c>sap</c> drives SAP GUI for Windows through its scripting engine. <c>logon</c> signs in and
/// <c>attach</c> takes over a session that is already open; either one keeps the session under a
/// name (<c>--session</c>, "SAP" when none is given), and every other action works on the session
/// of that name. Controls are named by their scripting id, "wnd[0]/usr/ctxtVBAK-VBELN".
/// <c>logoff</c> closes a session that was logged on and lets go of one that was attached.
/// A column's name is its header text when there is one, and "ColumnN" otherwise.
/// </summary>
public sealed class SapExecutor : ICommandExecutor
{
    private ISapGui _sap;

    private ICredentialProvider? _credentials;

    /// <summary>
    /// The DSL name of the session this executor opens.
    /// </summary>
    public const string SessionKind = "sap";

    public SapExecutor(ISapGui sap, ICredentialProvider? credentials = null)
    {
        _sap = sap;
        _credentials = credentials;
    }

    public string CommandType => SessionKind;

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // The constructor accepts whatever it is given, so an agent without SAP GUI scripting is
        // refused here, on first use, rather than when commands are registered.
        ISapGui gui = _sap ?? throw new CommandNotSupportedException("SAP GUI scripting is not available on this agent");
        string action = command.Required("action").ToLowerInvariant();
        // A --session that is given but blank falls back to "SAP" below, the same as leaving it
        // out.
        string name = ((command.Param("session") == null) ? "SAP" : command.Text(context, "session").Trim());

        if (name.Length == 0)
        {
            name = "SAP";
        }

        try
        {
            switch (action)
            {
                case "logon":
                    CredentialSecret secret = await Credentials.ResolveAsync(command.Value(context, "credential"), _credentials, cancellationToken);
                    // The password goes into the run's secrets before anything else can fail, so a
                    // later log line or error that repeats it is redacted.
                    context.Secrets.Add(secret.Password);
                    // An unknown --multiplelogon fails before the GUI is touched, so a typo never
                    // leaves a half-made logon behind.
                    string multipleLogonText = (command.Param("multiplelogon") == null) ? "continue" : command.Text(context, "multiplelogon").Trim()
                        .ToLowerInvariant();
                    string connection = command.Text(context, "connection").Trim();
                    string client = command.Text(context, "client").Trim();
                    string username = secret.Username;
                    string password = secret.Password;
                    string? language = ((command.Param("language") == null) ? null : command.Text(context, "language").Trim());
                    SapMultipleLogon multipleLogon;
                    switch (multipleLogonText)
                    {
                        case "continue":
                            multipleLogon = SapMultipleLogon.Continue;
                            break;

                        case "endothers":
                            multipleLogon = SapMultipleLogon.EndOthers;
                            break;

                        case "fail":
                            multipleLogon = SapMultipleLogon.Fail;
                            break;

                        default:
                            throw new DslRuntimeException("Unknown --multiplelogon '" + multipleLogonText + "'. Use continue, endothers or fail");
                    }

                    SapLogon logon = new SapLogon(connection, client, username, password, language, multipleLogon);
                    // The timeout defaults to 60 seconds, which allows for a slow connection and
                    // the multiple-logon prompt.
                    ISapSession loggedOn = await gui.LogonAsync(logon, DesktopParams.Timeout(command, context, 60d), cancellationToken);
                    // An OwnedSession is kept, so logoff or the end of the run closes this session
                    // rather than only letting go of it.
                    context.OpenSession(SessionKind, name, new OwnedSession(loggedOn));
                    context.Log(ExecutionLogLevel.Info, "Signed in to SAP " + loggedOn.Description + " as " + logon.User);
                    break;

                case "attach":
                    string? attachTo = ((command.Param("connection") == null) ? null : command.Text(context, "connection").Trim());
                    // The workflow counts sessions from 1, while Attach takes them from 0;
                    // --sessionindex 2 becomes index 1.
                    int sessionIndex = (int)command.Number(context, "sessionindex", 1m);

                    if (sessionIndex < 1)
                    {
                        throw new DslRuntimeException("--sessionindex starts at 1");
                    }

                    // An empty or missing --connection is passed as null, never as an empty
                    // string.
                    ISapSession attached = gui.Attach(string.IsNullOrEmpty(attachTo) ? null : attachTo, sessionIndex - 1);
                    // An AttachedSession is kept, so disposing it leaves the user's own session
                    // open.
                    context.OpenSession(SessionKind, name, new AttachedSession(attached));
                    context.Log(ExecutionLogLevel.Info, "Attached to SAP " + attached.Description);
                    break;

                default:
                    // Every other action needs a session opened earlier under the same name by
                    // logon or attach.
                    ISapSession session = context.GetSession<SessionHolder>(SessionKind, name).Session;

                    switch (action)
                    {
                        case "starttransaction":
                            session.StartTransaction(TransactionCode(command.Text(context, "transaction")));
                            break;

                        case "settext":
                            session.SetText(Id(command, context), command.Text(context, "value"));
                            break;

                        case "gettext":
                            Web.SetOutput(command, context, session.GetText(Id(command, context)), true);
                            break;

                        case "press":
                            session.Press(Id(command, context));
                            break;

                        case "select":
                            session.Select(Id(command, context));
                            break;

                        case "setcheckbox":
                            session.SetChecked(Id(command, context), command.Bool(context, "value", true));
                            break;

                        case "setcombo":
                            session.SetComboValue(Id(command, context), command.Text(context, "value").Trim());
                            break;

                        case "setfocus":
                            session.SetFocus(Id(command, context));
                            break;

                        case "sendkey":
                            session.SendKey(Key(command.Text(context, "key")), ((command.Param("window") == null) ? "wnd[0]" : command.Text(context, "window").Trim()));
                            break;

                        case "doubleclick":
                            // --row and --column are optional; each is passed as null when it is
                            // left out.
                            session.DoubleClick(Id(command, context), ((command.Param("row") == null) ? ((int?)null) : ((int)command.Number(context, "row"))), ((command.Param("column") == null) ? null : command.Text(context, "column").Trim()));
                            break;

                        case "selectrows":
                            session.SelectRows(Id(command, context), Rows(command.Value(context, "rows")));
                            break;

                        case "exists":
                            Web.SetOutput(command, context, session.Exists(Id(command, context)), true);
                            break;

                        case "getproperty":
                            Web.SetOutput(command, context, session.GetProperty(Id(command, context), command.Text(context, "property").Trim()), true);
                            break;

                        case "gettable":
                            // At most 10000 rows are read unless --maxrows says otherwise.
                            SapTable sapTable = session.GetTable(Id(command, context), (int)command.Number(context, "maxrows", 10000m));
                            Web.SetOutput(command, context, ToDataTable(sapTable), true);
                            context.Log(ExecutionLogLevel.Debug, $"{sapTable.Rows.Count} row(s) read from SAP");
                            break;

                        case "getstatusbar":
                            SapStatus sapStatus = session.StatusBar();
                            Dictionary<string, object?> dictionary = ValueConverter.NewRecord();
                            dictionary["Type"] = sapStatus.Type;
                            dictionary["Text"] = sapStatus.Text;
                            // The record is set before --failonerror is checked, so a workflow
                            // that catches the failure can still read the status text.
                            Web.SetOutput(command, context, dictionary, false);
                            if (command.Bool(context, "failonerror"))
                            {
                                string type = sapStatus.Type;
                                // Only the types E and A fail; any other type, including an empty
                                // one, passes.
                                if ((type == "E" || type == "A") ? true : false)
                                {
                                    throw new DslRuntimeException("SAP: " + sapStatus.Text);
                                }
                            }
                            break;

                        case "windowtitle":
                            Web.SetOutput(command, context, session.WindowTitle((command.Param("window") == null) ? "wnd[0]" : command.Text(context, "window").Trim()), true);
                            break;

                        case "logoff":
                            // Closing goes through the context, which disposes the holder: an
                            // owned session is logged off and an attached one is only let go.
                            context.CloseSession(SessionKind, name);
                            break;

                        default:
                            throw new DslRuntimeException("Unknown sap action '" + command.Param("action") + "'");
                    }
                    break;
            }
        }
        catch (InvalidOperationException ex)
        {
            throw new DslRuntimeException(ex.Message, ex);
        }
        catch (TimeoutException ex)
        {
            throw new DslRuntimeException(ex.Message, ex);
        }
    }

    /// <summary>
    /// A transaction code out of what a workflow writes: "va01" and "VA01" alike, and a leading
    /// "/n" or "/o" is dropped. An empty code fails.
    /// </summary>
    internal static string TransactionCode(string text)
    {
        string code = text.Trim();

        // A length of more than 2 is needed so that "/n" on its own is kept and then sent
        // upper-cased, not cut to an empty code.
        if (code.Length > 2 && code[0] == '/')
        {
            char c = code[1];

            if (c == 'N' || c == 'O' || c == 'n' || c == 'o')
            {
                // "/nVA01" becomes "VA01".
                code = code.Substring(2, code.Length - 2);
            }
        }

        if (code.Length <= 0)
        {
            throw new DslRuntimeException("--transaction is empty");
        }

        return code.ToUpperInvariant();
    }

    /// <summary>
    /// A control's id. An id copied whole from the SAP GUI scripting API,
    /// "/app/con[0]/ses[0]/wnd[0]/usr/ctxtVBAK-VBELN", is cut to start at its window,
    /// "wnd[0]/usr/ctxtVBAK-VBELN". An empty id fails.
    /// </summary>
    private static string Id(CommandNode command, TaskExecutionContext context)
    {
        string text = command.Text(context, "id").Trim();

        if (text.Length == 0)
        {
            throw new DslRuntimeException("--id is empty");
        }

        int windowStart = text.IndexOf("wnd[", StringComparison.Ordinal);

        // A position of 0 means the id already starts at its window, so it is kept as it is; when
        // "wnd[" does not occur at all, IndexOf gives -1 and the id is kept too.
        if (windowStart > 0)
        {
            text = text.Substring(windowStart, text.Length - windowStart);
        }

        return text;
    }

    /// <summary>
    /// A key the GUI can be sent, as the number VKey takes: a name such as "F5", "Enter" or
    /// "Ctrl+S", or the number itself from 0 to 99.
    /// </summary>
    internal static int Key(string text)
    {
        string key = text.Trim().Replace(" ", string.Empty, StringComparison.Ordinal);

        // A number in 0..99 is passed through without being checked against the names.
        if (int.TryParse(key, out var result) && result >= 0 && result <= 99)
        {
            return result;
        }

        if (!Keys.TryGetValue(key, out result))
        {
            throw new DslRuntimeException("Unknown --key '" + text + "'. Use Enter, F1–F12, Shift+F1–F12, Ctrl+F1–F12, Back, Exit, Cancel, Save, Execute or a number");
        }

        return result;
    }

    private static readonly Dictionary<string, int> Keys = BuildKeys();

    private static Dictionary<string, int> BuildKeys()
    {
        Dictionary<string, int> dictionary = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Enter"] = 0,
            ["Back"] = 3,
            ["Execute"] = 8,
            ["Save"] = 11,
            ["Ctrl+S"] = 11,
            ["Cancel"] = 12,
            ["Exit"] = 15
        };

        // F1 is 1, Shift+F1 is 13, Ctrl+F1 is 25 and Ctrl+Shift+F1 is 37, so Ctrl+Shift+F12 is 48.
        // Names are matched without regard to case.
        for (int i = 1; i <= 12; i++)
        {
            dictionary[$"F{i}"] = i;
            dictionary[$"Shift+F{i}"] = 12 + i;
            dictionary[$"Ctrl+F{i}"] = 24 + i;
            dictionary[$"Ctrl+Shift+F{i}"] = 36 + i;
        }

        return dictionary;
    }

    /// <summary>
    /// A list of row numbers, from what a workflow writes: as a list, or as numbers separated by
    /// commas. Rows are numbered from zero. Nothing to select is a mistake of the workflow — not
    /// selecting all of a sudden — so it fails.
    /// </summary>
    private static List<int> Rows(object? value)
    {
        // A string is enumerable too, so it is split here rather than read char by char: "1, 3,,5"
        // gives 1, 3 and 5.
        IEnumerable<object?> source = ((!(value is IEnumerable<object?> { } enumerable) || value is string) ? ValueConverter.ToText(value).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : enumerable);
        var list = new List<int>();

        foreach (object? item in source)
        {
            // Anything that is negative or has a fraction fails: 2.5 fails, and 2.0 is taken as 2.
            if (!ValueConverter.TryToNumber(item, out var number) || number < decimal.Zero || number != decimal.Truncate(number))
            {
                throw new DslRuntimeException("--rows takes row numbers from 0, got '" + ValueConverter.ToText(item) + "'");
            }

            list.Add((int)number);
        }

        if (list.Count <= 0)
        {
            throw new DslRuntimeException("--rows is empty");
        }

        return list;
    }

    /// <summary>
    /// SAP's columns, as DataTableValue's — a column's blank or repeated name would be refused by
    /// DataTableValue itself, and these names belong to the reader rather than to the workflow, so
    /// they are repaired instead: blank ones become "ColumnN", copies "Name 2", "Name 3",… A shorter
    /// row is filled with nulls, and a longer one is cut to the columns.
    /// </summary>
    private static DataTableValue ToDataTable(SapTable table)
    {
        List<string> columns = new List<string>();

        foreach (string column in table.Columns)
        {
            // N is the column's 1-based position, so a blank third column is named "Column3".
            string baseName = (string.IsNullOrWhiteSpace(column) ? $"Column{columns.Count + 1}" : column.Trim());
            string candidate = baseName;
            int i = 2;

            // Names are compared without regard to case; "Name", "name" and "NAME" become "Name",
            // "name 2" and "NAME 3".
            while (columns.Contains(candidate, StringComparer.OrdinalIgnoreCase))
            {
                candidate = $"{baseName} {i}";
                i++;
            }

            columns.Add(candidate);
        }

        DataTableValue dataTableValue = new DataTableValue(columns);

        foreach (IReadOnlyList<string> row in table.Rows)
        {
            Dictionary<string, object?> dictionary = ValueConverter.NewRecord();

            for (int j = 0; j < columns.Count; j++)
            {
                // Cells beyond the last column are dropped, and a missing cell is null, not an
                // empty string.
                dictionary[columns[j]] = ((j < row.Count) ? row[j] : null);
            }

            dataTableValue.AddRow(dictionary);
        }

        return dataTableValue;
    }

    /// <summary>
    /// A session as it is kept under the name it was opened as. Disposing the holder closes a
    /// session that was logged on and only lets go of one that was attached.
    /// </summary>
    private abstract class SessionHolder : IDisposable
    {
        public ISapSession Session { get; }

        protected SessionHolder(ISapSession session)
        {
            Session = session;
        }

        public abstract void Dispose();
    }

    /// <summary>
    /// A session this executor logged on — it is closed when disposed.
    /// </summary>
    private sealed class OwnedSession : SessionHolder
    {
        public OwnedSession(ISapSession session)
            : base(session)
        {
        }

        public override void Dispose()
        {
            // The session is closed before it is disposed, since closing it needs the connection
            // that Dispose gives up.
            Session.Close();
            Session.Dispose();
        }
    }

    /// <summary>
    /// A session that was there and was attached — it is only let go of.
    /// </summary>
    private sealed class AttachedSession : SessionHolder
    {
        public AttachedSession(ISapSession session)
            : base(session)
        {
        }

        public override void Dispose()
        {
            Session.Dispose();
        }
    }
}
