namespace WinScraper.Core.Settings;

/// <summary>
/// Every persisted preference of the application, stored as JSON by <see cref="SettingsStore"/>.
/// A value missing from the file keeps the default written here.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Column delimiter of CSV exports.</summary>
    public string CsvDelimiter { get; set; } = ",";

    /// <summary>Whether CSV exports start with a UTF-8 byte-order mark.</summary>
    public bool CsvWriteBom { get; set; } = true;

    /// <summary>Whether JSON exports are pretty-printed.</summary>
    public bool JsonIndented { get; set; } = true;

    /// <summary>Whether export file names end with the run's date and time.</summary>
    public bool TimestampFileNames { get; set; } = true;

    public int PageLoadTimeoutMs { get; set; } = 30000;

    public int SelectorTimeoutMs { get; set; } = 20000;

    /// <summary>Pause after a page step that sets no delay of its own.</summary>
    public int ActionDelayMs { get; set; } = 300;

    /// <summary>Pause between pages: a random value in [Min, Max] when <see cref="RandomizeDelays"/>, else Min.</summary>
    public int MinPageDelayMs { get; set; } = 500;

    public int MaxPageDelayMs { get; set; } = 1500;

    public bool RandomizeDelays { get; set; } = true;

    /// <summary>Extra attempts at a page advance that failed.</summary>
    public int MaxRetries { get; set; } = 2;

    public int ScrollStableRounds { get; set; } = 3;

    public int ScrollPauseMs { get; set; } = 800;

    public int BrowserHeight { get; set; } = 900;

    /// <summary>The Chromium program that runs the pages.</summary>
    public string ChromiumPath { get; set; } = "/usr/bin/chromium";

    /// <summary>The windows use the dark palette.</summary>
    public bool DarkTheme { get; set; }

    /// <summary>Close cookie and consent banners after every page load.</summary>
    public bool AutoDismissBanners { get; set; } = true;

    /// <summary>Display language code ("en", "fr").</summary>
    public string Language { get; set; } = "en";

    /// <summary>Address of the update manifest (JSON). Empty = update checks are off.</summary>
    public string UpdateUrl { get; set; } = string.Empty;

    /// <summary>Version the user chose to skip; automatic checks treat it as up to date.</summary>
    public string SkippedUpdateVersion { get; set; } = string.Empty;

    public DateTime? LastUpdateCheckUtc { get; set; }

    /// <summary>Licence server address. Empty = offline licensing (read by LicenseService).</summary>
    public string LicenseServerUrl { get; set; } = string.Empty;
}
