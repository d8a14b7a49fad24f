using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Galnenex.Agent.Core.Interfaces;

namespace Galnenex.Agent.Automation.Desktop.Sap;

// The <c>session</c> object of the SAP scripting engine, with its connection
// when the plugin had to open the connection itself. Everything is IDispatch, so
// the properties and methods are reached at run time: the values come from SAP in
// one coclass or another depending on the component, and a binding fixed at build
// time would fit some of them and break on the rest.
internal sealed class SapSession : ISapSession, IDisposable
{
    private readonly dynamic _session;

    // The connection the plugin opened itself: disposing logs its session off.
    // A session attached to an existing connection leaves it alone: its user
    // stays signed in for the work after this task.
    private object? _connection;

    public SapSession(object session, object? ownedConnection)
    {
        _session = session;
        _connection = ownedConnection;
    }

    // System / client of the session.
    public string Description
    {
        get
        {
            try
            {
                var info = _session.Info;
                return $"{info.SystemName} / {info.Client}";
            }
            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                return "SAP";
            }
        }
    }

    internal void Logon(SapLogon logon)
    {
        // Without the logon screen there is nothing to fill; with single sign-on the connection
        // opens already signed in.
        if (!Exists("wnd[0]/usr/txtRSYST-BNAME"))
        {
            throw new InvalidOperationException(
                "The connection did not show the SAP logon screen (is single sign-on on? then use sap --action:attach)");
        }

        SetText("wnd[0]/usr/txtRSYST-MANDT", logon.Client);
        SetText("wnd[0]/usr/txtRSYST-BNAME", logon.User);
        SetText("wnd[0]/usr/pwdRSYST-BCODE", logon.Password);
        if (!string.IsNullOrWhiteSpace(logon.Language))
        {
            SetText("wnd[0]/usr/txtRSYST-LANGU", logon.Language);
        }

        // Virtual key 0 is Enter, which submits the logon screen.
        SendKey(0, "wnd[0]");

        // The question the logon program asks when the user is already signed in.
        if (Exists("wnd[1]/usr/radMULTI_LOGON_OPT2"))
        {
            switch (logon.MultipleLogon)
            {
                case SapMultipleLogon.Continue:
                    Select("wnd[1]/usr/radMULTI_LOGON_OPT2");
                    break;
                case SapMultipleLogon.EndOthers:
                    Select("wnd[1]/usr/radMULTI_LOGON_OPT1");
                    break;
                // The third option is chosen and confirmed before throwing, so the dialog is
                // closed rather than left open in the session.
                default: // Fail
                    Select("wnd[1]/usr/radMULTI_LOGON_OPT3");
                    SendKey(0, "wnd[1]");
                    throw new InvalidOperationException(
                        $"{logon.User} is already signed in to this SAP system (--multiplelogon:fail)");
            }

            SendKey(0, "wnd[1]");
        }

        // A password change dialog means the user is not yet signed in, and the task cannot choose
        // a password for them.
        if (Exists("wnd[1]/usr/pwdRSYST-NCODE"))
        {
            throw new InvalidOperationException(
                $"SAP asks {logon.User} to choose a new password: sign in once by hand, then run the task again");
        }

        // The status bar is read before checking the screen, so the message explaining a failed
        // logon is kept.
        var status = StatusBar();
        // The logon field still being there means SAP refused the credentials and stayed on the
        // logon screen.
        if (Exists("wnd[0]/usr/txtRSYST-BNAME"))
        {
            throw new InvalidOperationException($"SAP did not sign {logon.User} in: " +
                (status.Text.Length > 0 ? status.Text : "check the client, user and password"));
        }
    }

    public void StartTransaction(string code) => Do($"start transaction {code}",
        () => _session.StartTransaction(code));

    public void SetText(string id, string value) => Do(id, () => Find(id).Text = value);

    public string GetText(string id) => Do(id, () => (string)Find(id).Text);

    public void Press(string id) => Do(id, () => Find(id).Press());

    public void Select(string id) => Do(id, () => Find(id).Select());

    public void SetChecked(string id, bool value) => Do(id, () => Find(id).Selected = value);

    public void SetComboValue(string id, string value) => Do(id, () =>
    {
        var combo = Find(id);
        var entries = combo.Entries;
        for (var i = 0; i < (int)entries.Count; i++)
        {
            var entry = entries.ElementAt(i);
            // A value matches either the entry's key or its shown text, ignoring case; the first
            // match wins.
            if (string.Equals((string)entry.Key, value, StringComparison.OrdinalIgnoreCase)
                || string.Equals((string)entry.Value, value, StringComparison.OrdinalIgnoreCase))
            {
                // The key is set rather than the value, since the dropdown is selected by key.
                combo.Key = (string)entry.Key;
                return;
            }
        }

        throw new InvalidOperationException($"The dropdown {id} has no entry '{value}'");
    });

    public void SetFocus(string id) => Do(id, () => Find(id).SetFocus());

    public void DoubleClick(string id, int? row, string? column) => Do(id, () =>
    {
        var component = Find(id);
        // Both a row and a column are needed to address a cell; one without the other falls
        // through.
        if (row is { } r && column is not null)
        {
            component.DoubleClickCell(r, column);
            return;
        }

        if ((string)component.Type == "GuiShell")
        {
            component.DoubleClickCurrentCell();
            return;
        }

        component.SetFocus();
        // Virtual key 2 is F2, which acts as a double click on the focused field.
        SendKey(2, WindowOf(id));
    });

    public void SelectRows(string id, IReadOnlyList<int> rows) => Do(id, () =>
    {
        var grid = Find(id);
        // A table control marks rows one at a time by absolute index; a grid takes a comma
        // separated list.
        if ((string)grid.Type == "GuiTableControl")
        {
            foreach (var row in rows)
            {
                grid.GetAbsoluteRow(row).Selected = true;
            }
        }
        else
        {
            grid.SelectedRows = string.Join(",", rows);
        }
    });

    public void SendKey(int key, string window) => Do(window, () => Find(window).SendVKey(key));

    public bool Exists(string id)
    {
        try
        {
            // Passing false makes FindById return null for a missing component instead of raising
            // an error.
            return _session.FindById(id, false) is not null;
        }
        catch (COMException)
        {
            return false;
        }
    }

    public string? GetProperty(string id, string property) => Do(id, () =>
    {
        object component = Find(id);
        // Reflection reaches the property by a name known only at run time, which a dynamic member
        // access cannot take.
        var value = component.GetType().InvokeMember(property,
            System.Reflection.BindingFlags.GetProperty, null, component, null);
        return value?.ToString();
    });

    public SapTable GetTable(string id, int maxRows) => (SapTable)Do(id, () =>
    {
        var table = Find(id);
        return (string)table.Type == "GuiTableControl"
            ? ReadTableControl(id, table, maxRows)
            : ReadGrid(table, maxRows);
    });

    // The SAP grid control: its data is in the engine, one cell at a time.
    private static SapTable ReadGrid(dynamic grid, int maxRows)
    {
        var order = grid.ColumnOrder;
        var columns = new List<string>();
        for (var i = 0; i < (int)order.Count; i++)
        {
            columns.Add((string)order.ElementAt(i));
        }

        // A column without a displayed title falls back to its technical name.
        var titles = columns.Select(column => Title((object)grid, column)).ToList();

        // RowCount is the whole result; only the visible block travels.
        var total = Math.Min((int)grid.RowCount, maxRows);
        // VisibleRowCount can be zero while the grid is not drawn; at least one keeps the modulo
        // below from dividing by zero.
        var page = Math.Max(1, (int)grid.VisibleRowCount);
        var rows = new List<IReadOnlyList<string>>(total);
        for (var row = 0; row < total; row++)
        {
            // Scrolling one page at a time brings the next block to the client: with 20 visible
            // rows the grid moves at rows 0, 20, 40 and so on.
            if (row % page == 0)
            {
                grid.FirstVisibleRow = row;
            }

            var cells = new List<string>(columns.Count);
            foreach (var column in columns)
            {
                cells.Add((string)grid.GetCellValue(row, column));
            }

            rows.Add(cells);
        }

        return new SapTable(titles, rows);
    }

    private static string Title(dynamic grid, string column)
    {
        try
        {
            return (string)grid.GetDisplayedColumnTitle(column);
        }
        catch (COMException)
        {
            return column;
        }
    }

    // The table control: only the visible rows are data, so the table is read one
    // screen at a time by scrolling it.
    private SapTable ReadTableControl(string id, dynamic table, int maxRows)
    {
        var titles = new List<string>();
        // The loop stops on the count of titles, not on i, so each column is read exactly once.
        for (var i = 0; titles.Count < (int)table.Columns.Count; i++)
        {
            titles.Add((string)table.Columns.ElementAt(i).Title);
        }

        var total = Math.Min((int)table.RowCount, maxRows);
        var rows = new List<IReadOnlyList<string>>(total);
        var from = 0;
        while (rows.Count < total)
        {
            // After scrolling, row indexes in GetCell count from the first visible row, so row 0
            // is absolute row from.
            table.VerticalScrollbar.Position = from;
            // Scrolling goes to the server, which builds the table anew: the object held before
            // is stale, so the table is looked up again.
            table = Find(id);
            var visible = (int)table.VisibleRowCount;
            for (var row = 0; row < visible && rows.Count < total; row++)
            {
                var cells = new List<string>(titles.Count);
                for (var column = 0; column < titles.Count; column++)
                {
                    try
                    {
                        cells.Add((string)table.GetCell(row, column).Text);
                    }
                    catch (COMException)
                    {
                        // A cell with no readable text is kept as an empty string so every row has
                        // one entry per title.
                        cells.Add(string.Empty);
                    }
                }

                rows.Add(cells);
            }

            // A table showing no rows would otherwise loop forever, since from would never
            // advance.
            if (visible == 0)
            {
                break;
            }

            from += visible;
        }

        return new SapTable(titles, rows);
    }

    public SapStatus StatusBar()
    {
        try
        {
            // A missing status bar yields empty type and text rather than an error.
            var status = _session.FindById("wnd[0]/sbar", false);
            return status is null
                ? new SapStatus(string.Empty, string.Empty)
                : new SapStatus((string)status.MessageType, (string)status.Text);
        }
        catch (COMException)
        {
            return new SapStatus(string.Empty, string.Empty);
        }
    }

    public string WindowTitle(string window) => Do(window, () => (string)Find(window).Text);

    public void Close()
    {
        try
        {
            // /nex ends the session, and SAP closing its window raises a COMException that is
            // ignored.
            _session.SendCommand("/nex");
        }
        catch (COMException)
        {
            // SAP closing its own window is what we asked for.
        }

        // Clearing the connection keeps Dispose from closing the session a second time.
        _connection = null;
    }

    public void Dispose()
    {
        // A session already closed has dropped its connection.
        if (_connection is not null)
        {
            Close();
        }

        try
        {
            // FinalReleaseComObject throws ArgumentException for an object that is not a COM
            // wrapper.
            Marshal.FinalReleaseComObject(_session);
        }
        catch (ArgumentException)
        {
            // Not a COM object: nothing to release.
        }
    }

    private dynamic Find(string id)
    {
        try
        {
            return _session.FindById(id, false)
                ?? throw new InvalidOperationException(
                    $"SAP has no component {id} on the screen (wrong transaction or screen? copy the id from SAP's script recorder)");
        }
        catch (COMException ex)
        {
            throw new InvalidOperationException($"SAP could not look for {id}: {SapGuiScripting.Clean(ex.Message)}", ex);
        }
    }

    // The window holding a component, from its id ("wnd[2]/usr/..." is window 2).
    private static string WindowOf(string id)
    {
        // An id not starting with a window part, or without a closing bracket, falls back to the
        // main window.
        if (id.StartsWith("wnd[", StringComparison.Ordinal))
        {
            var end = id.IndexOf(']');
            if (end > 0)
            {
                return id[..(end + 1)];
            }
        }

        return "wnd[0]";
    }

    /// <summary>
    /// COM errors and members the component lacks both become InvalidOperationException naming what
    /// was attempted.
    /// </summary>
    private static T Do<T>(string what, Func<T> action)
    {
        try
        {
            return action();
        }
        catch (COMException ex)
        {
            throw new InvalidOperationException($"SAP refused {what}: {SapGuiScripting.Clean(ex.Message)}", ex);
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException ex)
        {
            throw new InvalidOperationException($"{what} does not support this (is it the right kind of component?): {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Actions run through the generic form so one place handles the errors.
    /// </summary>
    private static void Do(string what, Action action)
        => Do<object?>(what, () => { action(); return null; });
}
