using System.IO;

namespace Galnenex.Agent.UI.Localization;

/// <summary>
/// The user's language choice, kept in a small file of its own because the agent's settings file
/// may be the machine-wide one, which an ordinary user cannot write.
/// </summary>
public sealed class LanguagePreference(string path)
{
    /// <summary>Beside the per-user agent settings, in <c>%LocalAppData%\Melvedex</c>.</summary>
    public static LanguagePreference ForCurrentUser() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melvedex", "ui-language.txt"));

    /// <summary>
    /// A missing, unreadable or unknown value reads as Automatic, so a broken file never keeps the
    /// app from starting.
    /// </summary>
    public UiLanguage Load()
    {
        try
        {
            return File.Exists(path)
                && Enum.TryParse<UiLanguage>(File.ReadAllText(path).Trim(), ignoreCase: true, out var language)
                && Enum.IsDefined(language)
                    ? language
                    : UiLanguage.Automatic;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return UiLanguage.Automatic;
        }
    }

    /// <summary>Throws IOException or UnauthorizedAccessException when the file cannot be written.</summary>
    public void Save(UiLanguage language)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, language.ToString());
    }
}
