/*
 * Two interfaces split SAP GUI control. ISapGui opens a session by logon, attaches to one by
 * connection and index, or finds the element at a screen point. ISapSession then works on elements
 * addressed by string id, reads the status bar, tables and window titles, sends keys, and is
 * disposable.
 */
namespace Galnenex.Agent.Core.Interfaces;

/// <summary>Drives SAP GUI through the SAPGUI scripting engine.</summary>
public interface ISapGui
{
    Task<ISapSession> LogonAsync(SapLogon logon, TimeSpan timeout, CancellationToken cancellationToken);
    ISapSession Attach(string connection, int index);
    SapElement ElementAt(int x, int y);
}

public interface ISapSession : IDisposable
{
    string Description { get; }
    void StartTransaction(string code);
    void SetText(string id, string value);
    string GetText(string id);
    void Press(string id);
    void Select(string id);
    void SetChecked(string id, bool value);
    void SetComboValue(string id, string value);
    void SetFocus(string id);
    void DoubleClick(string id, int? row, string? column);
    void SelectRows(string id, IReadOnlyList<int> rows);
    void SendKey(int key, string? window);
    bool Exists(string id);
    string? GetProperty(string id, string property);
    SapTable GetTable(string id, int maxRows);
    SapStatus StatusBar();
    string WindowTitle(string? window);
    void Close();
}
