using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using WinScraper.Core.Localization;
using WinScraper.Core.Settings;
using WinScraper.Core.Utils;

namespace WinScraper.Core.Updates;

/// <summary>
/// The published release, read from the JSON manifest at <see cref="AppSettings.UpdateUrl"/>.
/// Relative addresses in it are resolved against the manifest's own address.
/// </summary>
public sealed class UpdateManifest
{
    public string? Version { get; set; }

    /// <summary>Release date, <c>yyyy-MM-dd</c>.</summary>
    public string? Released { get; set; }

    /// <summary>An important release cannot be skipped.</summary>
    public bool Important { get; set; }

    /// <summary>Release notes by language code.</summary>
    public Dictionary<string, string> Notes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string? NotesUrl { get; set; }

    public string? InstallerUrl { get; set; }

    /// <summary>Installer size in bytes.</summary>
    public long Size { get; set; }

    /// <summary>SHA-256 of the installer, hexadecimal.</summary>
    public string? Sha256 { get; set; }

    /// <summary>The notes in <paramref name="language"/>, else in English, else empty.</summary>
    public string NoteFor(string language)
        => Notes.TryGetValue(language ?? string.Empty, out var text) || Notes.TryGetValue("en", out text) ? text ?? string.Empty : string.Empty;
}

/// <summary>What an update check found.</summary>
public sealed class UpdateCheckResult
{
    public UpdateOutcome Outcome { get; set; }

    /// <summary>A newer release is offered.</summary>
    public bool HasUpdate => Outcome == UpdateOutcome.UpdateAvailable && Manifest is not null;

    public string? Error { get; set; }

    public UpdateManifest? Manifest { get; set; }

    /// <summary>The running version.</summary>
    public Version? Current { get; set; }

    /// <summary>The published version.</summary>
    public Version? Available { get; set; }
}

/// <summary>Checks the manifest, downloads and verifies the installer, and starts it.</summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>The running program's version.</summary>
    public static Version CurrentVersion => (Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly).GetName().Version ?? new Version(0, 0);

    /// <summary>
    /// Reads the manifest and compares it with <see cref="CurrentVersion"/>. An automatic
    /// (not <paramref name="manual"/>) check treats the version the user skipped as up to date.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(bool manual, CancellationToken ct)
    {
        var settings = SettingsStore.Current;
        var result = new UpdateCheckResult { Current = CurrentVersion };
        if (!Uri.TryCreate(settings.UpdateUrl?.Trim(), UriKind.Absolute, out var address))
        {
            result.Outcome = UpdateOutcome.Disabled;
            result.Error = Loc.T("update.failed.disabled");
            return result;
        }

        string text;
        try
        {
            using var response = await Http.GetAsync(address, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            result.Outcome = UpdateOutcome.Failed;
            result.Error = Loc.T("update.failed.offline") + " " + ex.Message;
            return result;
        }

        try
        {
            result.Manifest = Json.Deserialize<UpdateManifest>(text);
        }
        catch (Exception)
        {
            result.Manifest = null;
        }
        if (result.Manifest is null || !System.Version.TryParse(result.Manifest.Version?.Trim(), out var available))
        {
            result.Outcome = UpdateOutcome.Invalid;
            return result;
        }

        result.Manifest.InstallerUrl = Resolve(address, result.Manifest.InstallerUrl);
        result.Manifest.NotesUrl = Resolve(address, result.Manifest.NotesUrl);
        result.Available = available;
        var skipped = !manual && string.Equals(result.Manifest.Version!.Trim(), settings.SkippedUpdateVersion?.Trim(), StringComparison.OrdinalIgnoreCase);
        result.Outcome = available > result.Current && !skipped ? UpdateOutcome.UpdateAvailable : UpdateOutcome.UpToDate;
        return result;
    }

    /// <summary>
    /// Downloads the installer into the temporary folder, reporting percent, and returns its path
    /// once its SHA-256 matches the manifest; a mismatch deletes it and throws
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<int>? progress, CancellationToken ct)
    {
        if (!Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var address))
            throw new InvalidOperationException(Loc.T("update.failed.download"));

        var folder = AppPaths.EnsureFolder(Path.Combine(Path.GetTempPath(), "WinScraper-Update"));
        var path = Path.Combine(folder, AppPaths.SanitizeFileName(Path.GetFileName(address.LocalPath), "WinScraper-Setup"));

        using (var response = await Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? manifest.Size;
            using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                done += read;
                if (total > 0) progress?.Report((int)Math.Min(100, done * 100 / total));
            }
        }

        string actual;
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path))
            actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);

        if (!string.Equals(actual, manifest.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidOperationException(Loc.T("update.failed.checksum"));
        }
        return path;
    }

    /// <summary>Starts the installer; false when the system started nothing.</summary>
    public static bool LaunchInstaller(string path)
    {
        if (!File.Exists(path)) return false;
        // Off Windows a downloaded file is not executable until its mode says so.
        if (Environment.OSVersion.Platform == PlatformID.Unix) chmod(path, Convert.ToInt32("755", 8));
        return Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }) is not null;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int chmod(string path, int mode);

    private static string? Resolve(Uri manifest, string? address)
        => string.IsNullOrWhiteSpace(address) || !Uri.TryCreate(manifest, address!.Trim(), out var full) ? address : full.AbsoluteUri;
}
