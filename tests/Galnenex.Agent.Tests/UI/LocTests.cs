using System.Globalization;
using Galnenex.Agent.UI.Localization;

namespace Galnenex.Agent.Tests.UI;

/// <summary>Loc is process-wide state, so its cases run in one test each, in order.</summary>
public sealed class LocTests
{
    [Fact]
    public void T_fills_the_arguments_in_the_chosen_language_and_its_formats()
    {
        var english = CultureInfo.GetCultureInfo("en-GB");
        var turkish = CultureInfo.GetCultureInfo("tr-TR");
        try
        {
            Loc.Use(UiLanguage.English, turkish, english);
            Assert.Equal(UiLanguage.English, Loc.Language);
            // A regional format of the same language is kept.
            Assert.Same(english, Loc.Culture);
            Assert.Equal("Line 3 of 12", Loc.T("Line {line} of {total}", ("line", 3), ("total", 12)));
            Assert.Equal("Ready to run tasks from http://127.0.0.1:5055", Loc.T("Ready to run tasks from {server}", ("server", "http://127.0.0.1:5055")));
            // A key without a translation, such as a server's message, reads as it is.
            Assert.Equal("Token rejected", Loc.T("Token rejected"));

            // Automatic follows the display language; the format is the language's own when the
            // regional one belongs to another language.
            Loc.Use(UiLanguage.Automatic, turkish, english);
            Assert.Equal(UiLanguage.Turkish, Loc.Language);
            Assert.Equal("tr-TR", Loc.Culture.Name);
            Assert.Equal("Satır 3 / 12", Loc.T("Line {line} of {total}", ("line", 3), ("total", 12)));
            Assert.Equal("2,5 sn", Loc.T("{seconds} s", ("seconds", 2.5)));
            Assert.Equal("Token rejected", Loc.T("Token rejected"));
        }
        finally
        {
            Loc.Use(UiLanguage.English, CultureInfo.InvariantCulture, CultureInfo.GetCultureInfo("en-US"));
        }
    }

    [Fact]
    public void LanguagePreference_keeps_the_choice_and_reads_a_bad_file_as_automatic()
    {
        var path = Path.Combine(Path.GetTempPath(), $"ui-language-{Guid.NewGuid():N}", "ui-language.txt");
        try
        {
            var preference = new LanguagePreference(path);
            Assert.Equal(UiLanguage.Automatic, preference.Load());
            preference.Save(UiLanguage.Turkish);
            Assert.Equal(UiLanguage.Turkish, new LanguagePreference(path).Load());

            File.WriteAllText(path, "7");
            Assert.Equal(UiLanguage.Automatic, preference.Load());
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }
}
