/*
 * Finds the running SAP GUI through the COM running-object table, reads its scripting engine, and
 * uses it to log on, to attach to an open session, or to name the window under a screen point.
 * LogonAsync goes through ApplicationAsync, which can start saplogon.exe and poll until it
 * registers. Attach and ElementAt use only an instance that is already running, via Application.
 * The exe is found from the registry or the default install folders. The class keeps no state
 * between calls, and connections and sessions are walked by index through dynamic Children
 * collections.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using Galnenex.Agent.Core.Interfaces;

using Microsoft.Win32;

namespace Galnenex.Agent.Automation.Desktop.Sap;

/// <summary>
/// Drives SAP GUI through its scripting object model: the SAP Logon running
/// object-table entry (<c>SAPGUI</c>), its <c>GetScriptingEngine</c>, then
/// <c>Application → Connections → Sessions</c>, each with a
/// <c>findById</c>-addressable component tree.
/// </summary>
/// <remarks>
/// Scripting is switched off by default on a workstation; until it is enabled
/// in SAP GUI Options the COM call fails with a message that says so.
/// </remarks>
public sealed class SapGuiScripting : ISapGui
{
    /// <summary>
    /// Both calls return an HRESULT where 0 means success; RotEntry uses them to enumerate the
    /// table and get moniker display names.
    /// </summary>
    [DllImport("ole32.dll")]    private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable table);
    [DllImport("ole32.dll")]    private static extern int CreateBindCtx(int reserved, out IBindCtx context);

    /// <summary>
    /// The connection is opened by its SAP Logon description, and its first session is logged on;
    /// if Logon throws, the session is disposed before the exception is rethrown, so a caller never
    /// receives a half-logged-on session.
    /// </summary>
    public async Task<ISapSession> LogonAsync(SapLogon logon, TimeSpan timeout, CancellationToken cancellationToken)
    {
        dynamic application = await ApplicationAsync(startLogonPad: true, timeout, cancellationToken);
        dynamic connection;
        try { connection = application.OpenConnection(logon.Connection, true); }
        catch (COMException ex) { throw new InvalidOperationException($"SAP Logon could not open the connection '{logon.Connection}' (use its description as SAP Logon shows it): {Clean(ex.Message)}", ex); }

        // Unlike Attach, the connection is handed to SapSession along with the session.
        SapSession session = new SapSession(connection.Children(0), connection);
        try { session.Logon(logon); }
        catch { session.Dispose(); throw; }
        return session;
    }

    public ISapSession Attach(string? connection, int index)
    {
        dynamic application = Application(startLogonPad: false)
                              ?? throw new InvalidOperationException("SAP GUI is not running on this machine (start SAP Logon and sign in, or use sap --action:logon)");
        // Turns a wildcard into an anchored, case-insensitive pattern: "PRD*" is escaped to
        // "PRD\*", rewritten to "^PRD.*$", and matches "PRD - Production"; '?' matches one
        // character, and a null connection matches every connection.
        Regex? matcher = connection is null
                         ? null
                         : new Regex("^" + Regex.Escape(connection).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);

        // The first matching connection decides the outcome: a session index out of range throws
        // instead of trying later connections.
        for (int count = (int)application.Children.Count, i = 0; i < count; i++)
        {
            dynamic candidate = application.Children(i);
            if (matcher is not null && !matcher.IsMatch((string)candidate.Description))
                continue;

            int sessionCount = candidate.Children.Count;
            // The index is zero-based, but the message counts from one: index 2 on a connection
            // with 2 sessions reports "there is no session 3".
            if (index >= sessionCount)
                throw new InvalidOperationException($"The connection '{candidate.Description}' has {sessionCount} session(s); there is no session {index + 1}");

            return new SapSession(candidate.Children(index), null);
        }

        throw new InvalidOperationException(connection is null
                                            ? "No SAP connection is open"
                                            : $"No open SAP connection matches '{connection}'");
    }

    /// <summary>
    /// Every session of every connection is asked for the components at the point, and the first
    /// result is returned; null means SAP GUI is not running or nothing was found.
    /// </summary>
    public SapElement? ElementAt(int x, int y)
    {
        dynamic? application = Application(startLogonPad: false);
        if (application is null)
            return null;

        for (int c = 0; c < application.Children.Count; c++)
        {
            dynamic connection = application.Children(c);
            for (int s = 0; s < connection.Children.Count; s++)
            {
                dynamic session = connection.Children(s);

                try
                {
                    dynamic? found = session.FindByPosition(x, y, false);
                    if (found is null)
                        continue;

                    for (int i = 0; i < found.Count; i++)
                    {
                        string? id = found.ElementAt(i) as string;
                        // Cuts each id from its first "wnd[", so
                        // "/app/con[0]/ses[0]/wnd[0]/usr/txtA" becomes "wnd[0]/usr/txtA", an id
                        // relative to the session that FindById resolves; type and text stay empty
                        // if it resolves to nothing.
                        if (id is not null && id.Contains("wnd["))
                        {
                            string root = id[id.IndexOf("wnd[", StringComparison.Ordinal)..];
                            dynamic? window = session.FindById(root, false);
                            return new SapElement(root,
                                                  window is not null ? (string)window.Type : string.Empty,
                                                  window is not null ? SafeText(window) : string.Empty);
                        }
                    }
                }
                catch (COMException) { }
            }
        }

        return null;
    }

    private static string SafeText(object? component)
    {
        // Components without a Text member raise RuntimeBinderException through dynamic binding,
        // which is treated like a COM failure and yields an empty string.
        try { return (string)((dynamic?)component).Text; }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return string.Empty; }
    }

    /// <summary>The scripting application, starting SAP Logon and waiting for it to register.</summary>
    private static async Task<dynamic> ApplicationAsync(bool startLogonPad, TimeSpan timeout, CancellationToken cancellationToken)
    {
        dynamic? existing = Application(startLogonPad: false);
        if (existing is not null)
            return existing;
        if (!startLogonPad)
            throw new InvalidOperationException("SAP GUI is not running on this machine");

        // Shell execute launches the exe as if it were opened from Explorer.
        Process.Start(new ProcessStartInfo(LogonPadPath() ?? throw new InvalidOperationException("SAP Logon (saplogon.exe) is not installed on this machine")) { UseShellExecute = true });

        // Polls every 500 ms until the deadline, so a 30 s timeout allows about 60 checks;
        // cancellation ends the wait with an exception from Task.Delay.
        DateTime until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            await Task.Delay(500, cancellationToken);
            existing = Application(startLogonPad: false);
            if (existing is not null)
                return existing;
        }

        throw new TimeoutException($"SAP Logon did not start within {timeout.TotalSeconds:0} s");
    }

    private static dynamic? Application(bool startLogonPad)
    {
        dynamic? entry = RotEntry("SAPGUI");
        // Returning null here, rather than throwing, lets callers tell "not running" apart from
        // "scripting disabled", which throws below.
        if (entry is null)
            return null;

        try { return entry.GetScriptingEngine; }
        catch (COMException ex) { throw new InvalidOperationException("SAP GUI scripting is switched off on this machine (SAP GUI Options → Accessibility & Scripting → Scripting → Enable scripting): " + Clean(ex.Message), ex); }
    }

    /// <summary>Walks the running-object table for a moniker whose display name, without '!', is the given name.</summary>
    private static object? RotEntry(string name)
    {
        // A nonzero HRESULT is treated the same as finding no entry.
        if (GetRunningObjectTable(0, out IRunningObjectTable table) != 0)
            return null;
        table.EnumRunning(out IEnumMoniker enumerator);

        IMoniker[] moniker = new IMoniker[1];
        CreateBindCtx(0, out IBindCtx context);
        try
        {
            // Fetches one moniker per call into the single-slot array; Next returns 0 only while a
            // moniker was fetched.
            while (enumerator.Next(1, moniker, IntPtr.Zero) == 0)
            {
                moniker[0].GetDisplayName(context, null, out string displayName);
                // Trim('!') strips a leading or trailing '!', so "!SAPGUI" matches "SAPGUI", and
                // the comparison ignores case.
                if (displayName is not null && displayName.Trim('!').Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    table.GetObject(moniker[0], out object entry);
                    return entry;
                }
            }
        }
        finally
        {
            // Runs on the early return and on exceptions as well.
            Marshal.ReleaseComObject(enumerator);
            Marshal.ReleaseComObject(context);
        }

        return null;
    }

    /// <summary>saplogon.exe from the SAP Shared registry entry, falling back to the default installs.</summary>
    private static string? LogonPadPath()
    {
        // The 32-bit registry view is checked before the native one.
        foreach (string key in new[] { @"SOFTWARE\WOW6432Node\SAP\SAP Shared", @"SOFTWARE\SAP\SAP Shared" })
        {
            using RegistryKey? shared = Registry.LocalMachine.OpenSubKey(key);
            // The SAPsysdir value must be a string, and saplogon.exe must actually exist in that
            // folder.
            if (shared?.GetValue("SAPsysdir") is string dir && File.Exists(Path.Combine(dir, "saplogon.exe")))
                return Path.Combine(dir, "saplogon.exe");
        }

        foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
        {
            string candidate = Path.Combine(root, "SAP", "FrontEnd", "SAPgui", "saplogon.exe");
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Removes surrounding whitespace and trailing periods, so " Scripting disabled. " becomes
    /// "Scripting disabled" and fits inside a longer sentence.
    /// </summary>
    internal static string Clean(string message) => message.Trim().TrimEnd('.');
}
