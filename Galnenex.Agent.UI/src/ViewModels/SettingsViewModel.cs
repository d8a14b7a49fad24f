/*
 * Backs the agent settings dialog, filled either from the live connection or, in the elevated
 * settings editor, from the settings store. Save validates the form, layers the edits over a fresh
 * copy of the current settings, and then either writes the store or applies auto-start and pushes
 * the settings to the connection. Any edit path that fails stays open with Error set, and success
 * raises CloseRequested. When the process can't edit, ChangeAsAdministrator relaunches it elevated
 * in editor mode. A language pick is saved at once, apart from Save.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Galnenex.Agent.Hosting;
using Galnenex.Agent.UI.Localization;
using Galnenex.Agent.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Galnenex.Agent.UI.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly AgentConnection _connection;
    private readonly AgentSettingsStore _store;
    private readonly AgentUiMode _mode;
    /// <summary>
    /// Always the current user's preference, even in machine mode, which is why the elevated editor
    /// hides the language choice.
    /// </summary>
    private readonly LanguagePreference _languagePreference = LanguagePreference.ForCurrentUser();

    /// <remarks>
    /// Language names keep their own spelling in every language, so they are not routed
    /// through <see cref="Loc"/>.
    /// </remarks>
    public IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new(UiLanguage.Automatic, Loc.T("Automatic (Windows language)")),
        new(UiLanguage.English, "English"),
        new(UiLanguage.Turkish, "Türkçe")
    ];

    /// <summary>
    /// Setting this also runs OnLanguageChanged, which saves the choice straight away, not on Save.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LanguageChanged))]
    private UiLanguage _language;

    [ObservableProperty]
    private string _serverUrl;

    [ObservableProperty]
    private string _agentName;

    [ObservableProperty]
    private bool _startWithWindows;

    [ObservableProperty]
    private string? _error;

    /// <summary>
    /// Not observable; an empty value on Save keeps whatever token is already stored.
    /// </summary>
    public string NewToken { get; set; } = string.Empty;

    /// <remarks>
    /// The language is a per-user choice, so the elevated settings editor does not offer it.
    /// </remarks>
    public bool ShowLanguage => !_mode.EditSettings;

    /// <remarks>
    /// Whether the chosen language differs from the one currently shown.
    /// </remarks>
    public bool LanguageChanged => Loc.Resolve(Language, System.Globalization.CultureInfo.CurrentUICulture) != Loc.Language;

    public event Action? CloseRequested;

    public bool HasStoredToken { get; }

    public string TokenPlaceholder => HasStoredToken
        ? Loc.T("Saved (leave empty to keep it)")
        : Loc.T("Paste the server's AGENT_REGISTRATION_TOKEN");

    public string TokenHint => _mode.Machine
        ? Loc.T("Ask your administrator. It is stored encrypted on this machine.")
        : Loc.T("Ask your administrator. It is stored encrypted for your Windows account.");

    public bool CanEdit => _mode.CanEditSettings;

    public bool ShowStartWithWindows => !_mode.Machine;

    public bool ShowMachineNote => _mode.Machine;

    public bool ShowChangeAsAdministrator => !_mode.CanEditSettings;

    /// <remarks>
    /// Whether this machine is set up as an unattended robot.
    /// </remarks>
    public bool Unattended { get; }

    public string MachineNote => Unattended
        ? Loc.T("These settings apply to every user of this machine. It is set up as an unattended robot: Windows signs in automatically and the agent is always kept running.")
        : Loc.T("These settings apply to every user of this machine. The Melvedex Agent service starts the agent when someone signs in.");

    public SettingsViewModel(AgentConnection connection, AgentSettingsStore store, AgentUiMode mode)
    {
        _connection = connection;
        _store = store;
        _mode = mode;
        // The elevated editor reads the store, since it has no running connection of its own to
        // ask.
        var settings = mode.EditSettings ? store.Load() : connection.Settings;
        _serverUrl = settings.ServerUrl;
        _agentName = settings.AgentName;
        _startWithWindows = settings.StartWithWindows;
        // An agent that has already registered counts as having a token through its secret, even
        // with an empty registration token.
        HasStoredToken = settings.RegistrationToken.Length > 0 || settings.AgentSecret.Length > 0;
        Unattended = settings.Unattended;
        _language = _languagePreference.Load();
    }

    [RelayCommand]
    private async Task Save()
    {
        var url = ServerUrl.Trim();
        // && binds tighter than ||, so this rejects a string that is not absolute or not
        // http/https; "rpa-server:3000" parses with scheme "rpa-server" and is rejected.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            Error = Loc.T("Enter the server address, e.g. {example}", ("example", "http://rpa-server:3000"));
            return;
        }

        // The limit applies to the trimmed name, so surrounding spaces don't count towards the
        // 100.
        if (string.IsNullOrWhiteSpace(AgentName) || AgentName.Trim().Length > 100)
        {
            Error = Loc.T("Enter an agent name (at most 100 characters)");
            return;
        }

        // A token is required only on first setup; otherwise an empty box keeps the stored one.
        if (!HasStoredToken && string.IsNullOrWhiteSpace(NewToken))
        {
            Error = Loc.T("Enter the registration token");
            return;
        }

        // Reloads the current settings, so fields this form does not show, such as Unattended and
        // the agent secret, carry over.
        var settings = (_mode.EditSettings ? _store.Load() : _connection.Settings).Clone();
        settings.ServerUrl = url.TrimEnd('/');
        settings.AgentName = AgentName.Trim();
        // In machine mode the checkbox is hidden, so the stored value is kept.
        if (!_mode.Machine)
        {
            settings.StartWithWindows = StartWithWindows;
        }

        if (!string.IsNullOrWhiteSpace(NewToken))
        {
            settings.RegistrationToken = NewToken.Trim();
        }

        Error = null;
        try
        {
            // The elevated editor only writes the store and leaves the per-user Run entry and the
            // connection alone.
            if (_mode.EditSettings)
            {
                _store.Save(settings);
            }
            else
            {
                if (!_mode.Machine)
                {
                    AutoStart.Apply(settings.StartWithWindows);
                }

                await _connection.ApplySettingsAsync(settings);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Returns without closing, so the user keeps the entered values.
            Error = Loc.T("Only an administrator can change this machine's settings.");
            return;
        }

        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void ChangeAsAdministrator()
    {
        // The "runas" verb only takes effect with UseShellExecute; the two switches make the new
        // process start as the machine-wide settings editor.
        var startInfo = new ProcessStartInfo(
            Environment.ProcessPath!,
            $"{AgentUiMode.MachineArgument} {AgentUiMode.EditSettingsArgument}")
        {
            UseShellExecute = true,
            Verb = "runas"
        };
        try
        {
            // Only the process handle is released; this process does not wait for the elevated one
            // and closes its own dialog.
            Process.Start(startInfo)?.Dispose();
            CloseRequested?.Invoke();
        }
        catch (Win32Exception)
        {
            // The consent prompt was declined; nothing was changed
        }
    }

    /// <remarks>
    /// Every change of the selection is written to the user's language preference.
    /// </remarks>
    partial void OnLanguageChanged(UiLanguage value)
    {
        try
        {
            _languagePreference.Save(value);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Other exception types are not caught here and propagate to the caller.
            Error = Loc.T("The language could not be saved: {reason}", ("reason", exception.Message));
        }
    }

    /// <summary>
    /// One entry in the language list.
    /// </summary>
    public sealed record LanguageOption(UiLanguage Value, string Label);
}
