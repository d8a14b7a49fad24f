namespace Galnenex.Agent.UI.Localization;

/// <summary>The language the tray app shows, as chosen in Settings.</summary>
public enum UiLanguage
{
    /// <summary>Follows the Windows display language: Turkish for Turkish, English otherwise.</summary>
    Automatic,
    English,
    Turkish,
}
