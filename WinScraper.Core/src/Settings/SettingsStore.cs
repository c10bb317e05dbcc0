using WinScraper.Core.Utils;

namespace WinScraper.Core.Settings;

/// <summary>Loads and saves <see cref="AppSettings"/> as settings.json in the data folder.</summary>
public static class SettingsStore
{
    private static readonly object Gate = new();
    private static AppSettings? _current;

    public static string FilePath => Path.Combine(AppPaths.Root, "settings.json");

    /// <summary>The settings in use, read from disk on first access; defaults when the file is missing or unreadable.</summary>
    public static AppSettings Current
    {
        get
        {
            lock (Gate)
            {
                if (_current is not null) return _current;
                try
                {
                    _current = File.Exists(FilePath) ? Json.Deserialize<AppSettings>(File.ReadAllText(FilePath)) : null;
                }
                catch (Exception)
                {
                    _current = null;
                }
                return _current ??= new AppSettings();
            }
        }
    }

    /// <summary>Writes <paramref name="settings"/> to disk and makes them the current settings.</summary>
    public static void Save(AppSettings settings)
    {
        lock (Gate)
        {
            Json.WriteFile(FilePath, settings, true);
            _current = settings;
        }
    }
}
