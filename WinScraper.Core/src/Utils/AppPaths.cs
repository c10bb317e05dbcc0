using System.Globalization;
using System.Text;

namespace WinScraper.Core.Utils;

/// <summary>Where the program's files live: resources beside the program, user data under LocalApplicationData.</summary>
public static class AppPaths
{
    private const string AppFolderName = "WinScraper";

    /// <summary>Characters no file name may hold on Windows; refused everywhere so names travel between machines.</summary>
    private static readonly char[] InvalidFileNameChars = "<>:\"/\\|?*".ToCharArray();

    /// <summary>The user's data folder (licence, settings, templates, logs, exports).</summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName);

    /// <summary>Runtime resources copied next to the program: languages, page runtime, icon.</summary>
    public static string ResourcesFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");

    public static string BuiltInTemplatesFolder => Path.Combine(ResourcesFolder, "Templates");

    public static string UserTemplatesFolder => Path.Combine(Root, "Templates");

    public static string LogsFolder => Path.Combine(Root, "Logs");

    public static string DefaultOutputFolder => Path.Combine(Root, "Exports");

    /// <summary>Creates the folder when missing and returns it.</summary>
    public static string EnsureFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The path itself when free, otherwise the first free "name (2).ext", "name (3).ext", ...</summary>
    public static string MakeUniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return path;

        var folder = Path.GetDirectoryName(path) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(folder, string.Format(CultureInfo.InvariantCulture, "{0} ({1}){2}", stem, n, extension));
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Turns any text into a safe file name: invalid and control characters become '_', surrounding
    /// spaces and dots are trimmed; <paramref name="fallback"/> when nothing is left.
    /// </summary>
    public static string SanitizeFileName(string? name, string fallback)
    {
        if (string.IsNullOrWhiteSpace(name)) return fallback;

        var builder = new StringBuilder(name!.Length);
        foreach (var ch in name)
            builder.Append(char.IsControl(ch) || Array.IndexOf(InvalidFileNameChars, ch) >= 0 ? '_' : ch);

        var safe = builder.ToString().Trim().Trim('.', ' ');
        return safe.Length == 0 ? fallback : safe;
    }
}
