using System.Globalization;
using WinScraper.Core.Utils;

namespace WinScraper.Core.Localization;

/// <summary>
/// The display texts. Each language is one file, <c>Resources/Languages/{code}.json</c>, holding its
/// names and a table of keys; a key the active language lacks is read from English, and a key no
/// language holds comes back as the key itself.
/// </summary>
public static class Loc
{
    private const string DefaultLanguage = "en";

    private static readonly object Gate = new();
    private static Dictionary<string, LanguageFile>? _files;
    private static string _current = DefaultLanguage;

    /// <summary>Raised after <see cref="SetLanguage"/> changed the active language.</summary>
    public static event EventHandler? LanguageChanged;

    /// <summary>Code of the active language.</summary>
    public static string CurrentLanguage
    {
        get { lock (Gate) return _current; }
    }

    /// <summary>The languages that have a file, English first.</summary>
    public static IReadOnlyList<LanguageInfo> Available => Files.Values
        .Select(f => f.Info)
        .OrderBy(i => i.Code == DefaultLanguage ? 0 : 1)
        .ThenBy(i => i.EnglishName, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>Switches to <paramref name="code"/>; an unknown code selects English.</summary>
    public static void SetLanguage(string? code)
    {
        var wanted = code is not null && Files.ContainsKey(code) ? code : DefaultLanguage;
        lock (Gate)
        {
            if (string.Equals(_current, wanted, StringComparison.OrdinalIgnoreCase)) return;
            _current = wanted;
        }
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>The text of <paramref name="key"/> in the active language, formatted with <paramref name="args"/>.</summary>
    public static string T(string key, params object?[] args)
    {
        var text = Lookup(key) ?? key;
        if (args is null || args.Length == 0) return text;
        try
        {
            return string.Format(CultureInfo.CurrentCulture, text, args);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    /// <summary>The translation when <paramref name="keyOrText"/> is a known key, otherwise the text itself.</summary>
    public static string TOrLiteral(string keyOrText) => Lookup(keyOrText) ?? keyOrText;

    private static string? Lookup(string key)
    {
        var files = Files;
        if (files.TryGetValue(CurrentLanguage, out var active) && active.Strings.TryGetValue(key, out var text)) return text;
        return files.TryGetValue(DefaultLanguage, out var english) && english.Strings.TryGetValue(key, out text) ? text : null;
    }

    private static Dictionary<string, LanguageFile> Files
    {
        get
        {
            lock (Gate)
            {
                return _files ??= LoadFiles();
            }
        }
    }

    private static Dictionary<string, LanguageFile> LoadFiles()
    {
        var files = new Dictionary<string, LanguageFile>(StringComparer.OrdinalIgnoreCase);
        var folder = Path.Combine(AppPaths.ResourcesFolder, "Languages");
        if (!Directory.Exists(folder)) return files;

        foreach (var path in Directory.GetFiles(folder, "*.json"))
        {
            try
            {
                var file = Json.Deserialize<LanguageFile>(File.ReadAllText(path));
                if (file is null) continue;
                file.Info.Code = Path.GetFileNameWithoutExtension(path);
                files[file.Info.Code] = file;
            }
            catch (Exception)
            {
                // A broken language file leaves that language out; the others still load.
            }
        }
        return files;
    }

    private sealed class LanguageFile
    {
        public LanguageInfo Info { get; set; } = new();

        public Dictionary<string, string> Strings { get; set; } = new(StringComparer.Ordinal);
    }
}
