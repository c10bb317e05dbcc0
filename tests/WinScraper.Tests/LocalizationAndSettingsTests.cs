/*
 * Checks that Loc switches between English and French, fills keyed strings with arguments, raises
 * LanguageChanged once per switch and falls back for unknown text. Also checks that SettingsStore
 * writes the shared settings object to its JSON file. The language is reset to English in finally
 * because Loc holds global state.
 */
using WinScraper.Core.Localization;
using WinScraper.Core.Settings;
using WinScraper.Core.Utils;
using Xunit;

namespace WinScraper.Tests;

public class LocalizationAndSettingsTests
{
    [Fact]
    public void Switches_to_French_and_back()
    {
        var raised = 0;
        EventHandler handler = (_, _) => raised++;
        Loc.LanguageChanged += handler;
        try
        {
            Assert.Equal(new[] { "en", "fr" }, Loc.Available.Select(l => l.Code));

            Loc.SetLanguage("fr");
            Assert.Equal("fr", Loc.CurrentLanguage);
            Assert.Equal("Quitter", Loc.T("activation.quit"));
            // The arguments fill the French text in order: page 2, 5 rows, 3 new.
            Assert.Equal("Page 2 : 5 lignes lues, 3 nouvelles.", Loc.T("log.pageExtracted", 2, 5, 3));

            Loc.SetLanguage("en");
            Assert.Equal("Quit", Loc.T("activation.quit"));
            // Two switches raised the event exactly twice.
            Assert.Equal(2, raised);

            // An unknown key comes back as the key itself.
            Assert.Equal("no.such.key", Loc.T("no.such.key"));
            Assert.Equal("Click the button", Loc.TOrLiteral("Click the button"));
        }
        finally
        {
            Loc.LanguageChanged -= handler;
            Loc.SetLanguage("en");
        }
    }

    [Fact]
    public void Settings_are_saved_and_read_back()
    {
        var settings = SettingsStore.Current;
        settings.CsvDelimiter = ";";
        settings.Language = "fr";
        settings.LastUpdateCheckUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        SettingsStore.Save(settings);

        var read = Json.Deserialize<AppSettings>(File.ReadAllText(SettingsStore.FilePath))!;

        // Saving keeps the very same Current object.
        Assert.Same(settings, SettingsStore.Current);
        Assert.Equal(";", read.CsvDelimiter);
        Assert.Equal("fr", read.Language);
        Assert.Equal(settings.LastUpdateCheckUtc, read.LastUpdateCheckUtc);
        // AutoDismissBanners is never set in this test, yet it is read back from the file as true.
        Assert.True(read.AutoDismissBanners);
    }
}
