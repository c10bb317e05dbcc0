using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WinScraper.Core.Localization;
using WinScraper.Core.Logging;
using WinScraper.Core.Models;
using WinScraper.Core.Settings;
using WinScraper.Core.Utils;

namespace WinScraper.Core.Export;

/// <summary>
/// Writes one scrape's records to every format selected on its job.
/// <para>
/// This is the seam between extraction and the disk: the scraper returns a <see cref="ScrapeResult"/>
/// and never names a file, so the same run can be written as CSV, JSON and XML without scraping
/// again.
/// </para>
/// <para>
/// When the run has already been cancelled, the export still writes in full so the records that
/// were collected are kept. A cancellation arriving during the export removes the file being
/// written and stops the remaining formats.
/// </para>
/// </summary>
public sealed class ExportService
{
    /// <summary>
    /// A keyword or path hint is cut to 30 characters, so the file name stays readable.
    /// </summary>
    private const int MaxHintLength = 30;

    /// <summary>A path segment is a document name, not data – a long one is a slug, not a cause.</summary>
    private const int MaxUsefulSegmentLength = 40;

    private readonly IDataExporter[] _exporters;

    public ExportService()
    {
        // The order of this array is the order in which formats are written, and after a
        // cancellation it decides which formats never get written.
        _exporters = new IDataExporter[]
        {
            new CsvExporter(),
            new JsonExporter(),
            new XmlExporter(),
        };
    }

    /// <summary>
    /// Forms the shared stem a run's export files all use.
    /// <para>
    /// A job may name its own output (<see cref="ScrapeJob.OutputBaseName"/>); otherwise the site and
    /// the start value supply it, optionally followed by a local <c>yyyyMMdd_HHmmss</c> timestamp.
    /// </para>
    /// </summary>
    public static string BuildBaseName(ScrapeJob job, bool appendTimestamp, DateTime timestampUtc)
    {
        // A name set on the job wins over the template-derived one, and a blank name counts as
        // unset.
        var baseName = job?.OutputBaseName?.Trim() ?? string.Empty;
        if (baseName.Length == 0 && job is not null)
            baseName = ComposeFromTemplate(job);

        var safe = AppPaths.SanitizeFileName(baseName, "export");

        if (!appendTimestamp)
            return safe;

        // The timestamp is shown in local time, so it matches the clock of the user looking at the
        // folder.
        var stamped = timestampUtc.ToLocalTime();
        return safe + "_" + stamped.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes every selected format and returns the paths actually created.
    /// <para>
    /// Never throws for an I/O problem: a write that fails is logged, its partial file removed, and
    /// the next format is tried. A cancellation during export removes the partial file and stops the
    /// remaining writes.
    /// </para>
    /// </summary>
    public async Task<List<string>> ExportAsync(
        ScrapeResult result,
        ScrapeJob job,
        ExportOptions? options,
        IScrapeLogger? logger,
        CancellationToken cancellationToken)
    {
        var written = new List<string>();

        if (result is null || job is null || job.Formats == ExportFormat.None)
            return written;

        var settings = options ?? new ExportOptions();
        var records = result.Records ?? new List<ScrapedRecord>();
        var columns = result.Columns ?? new List<string>();

        var category = Loc.T("log.export");
        var folder = string.IsNullOrWhiteSpace(job.OutputFolder)
            ? AppPaths.DefaultOutputFolder
            : job.OutputFolder;

        folder = AppPaths.EnsureFolder(folder);

        // A result without a start time falls back to now, which keeps the timestamp from becoming
        // year 0001.
        var startedUtc = result.StartedUtc == default ? DateTime.UtcNow : result.StartedUtc;
        var baseName = BuildBaseName(job, ShouldTimestamp(), startedUtc);

        // A run that was already cancelled still gets its collected records written in full.
        var writeToken = cancellationToken.IsCancellationRequested ? CancellationToken.None : cancellationToken;

        foreach (var exporter in _exporters)
        {
            if (!job.Formats.HasFlag(exporter.Format))
                continue;

            // Each format gets its own unique path, so an earlier export with the same name is
            // never overwritten.
            var path = AppPaths.MakeUniquePath(Path.Combine(folder, baseName + exporter.FileExtension));

            try
            {
                var exportedPath = await exporter.ExportAsync(records, columns, path, settings, writeToken)
                                                 .ConfigureAwait(false);

                written.Add(exportedPath);
                logger?.Success(Loc.T("log.exportWrote", exportedPath, records.Count), category);
            }
            catch (OperationCanceledException ex)
            {
                // The partial file is removed and the loop stops, so the remaining formats are not
                // started after a cancellation.
                Discard(path);
                logger?.Warn(Loc.T("log.exportFailed", path, ex.Message), category);
                break;
            }
            catch (Exception ex)
            {
                // Any other failure removes only this format's file, and the loop moves on to the
                // next format.
                Discard(path);
                logger?.Error(Loc.T("log.exportFailed", path, ex.Message), category);
            }
        }

        if (written.Count > 0)
        {
            // New paths are appended to the list rather than replacing it, so files from earlier
            // exports of the same result are kept.
            result.ExportedFiles ??= new List<string>();
            result.ExportedFiles.AddRange(written);
        }

        return written;
    }

    // ------------------------------------------------------------------
    // Naming
    // ------------------------------------------------------------------

    private static string ComposeFromTemplate(ScrapeJob job)
    {
        var template = job.Template;
        var site = template?.ShortName;
        if (string.IsNullOrWhiteSpace(site))
            site = template?.Name;

        var stem = AppPaths.SanitizeFileName(site, "export");
        var hint = BuildHint(job);

        return hint.Length == 0 ? stem : $"{stem}_{hint}";
    }

    /// <summary>
    /// The part of the request a user would recognise in a folder of outputs: a document name for a
    /// URL, a term for a keyword search.
    /// <para>
    /// For a URL only the last path segment is used, so the name stays short.
    /// </para>
    /// </summary>
    private static string BuildHint(ScrapeJob job)
    {
        var start = job.StartValue?.Trim() ?? string.Empty;
        if (start.Length == 0)
            return string.Empty;

        // A keyword start value is the term itself, not a URL to slice.
        var raw = job.Template is not null && job.Template.StartValueIsKeyword
            ? start
            : LastPathSegment(start);

        if (raw.Length == 0)
            return string.Empty;

        var safe = AppPaths.SanitizeFileName(raw, string.Empty);
        // After truncation, any trailing '-' or '.' is trimmed so the stem does not end in a
        // dangling separator.
        return safe.Length <= MaxHintLength ? safe : safe[..MaxHintLength].TrimEnd('-', '.');
    }

    private static string LastPathSegment(string value)
    {
        // A value that is not an absolute URI yields no hint, and the name is then just the site
        // stem.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return string.Empty;

        var path = uri.AbsolutePath;
        if (string.IsNullOrEmpty(path))
            return string.Empty;

        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return string.Empty;

        var last = parts[^1];

        // A long trailing segment is almost always a slug or token, not a meaningful name.
        if (last.Length == 0 || last.Length > MaxUsefulSegmentLength)
            return string.Empty;

        try
        {
            // Percent-escapes are decoded, so "my%20doc" becomes "my doc" before it is sanitised.
            return Uri.UnescapeDataString(last);
        }
        catch (Exception)
        {
            return last;
        }
    }

    private static bool ShouldTimestamp()
    {
        try
        {
            // Any failure while reading settings falls back to timestamping, which avoids reusing
            // the same base name.
            return SettingsStore.Current.TimestampFileNames;
        }
        catch (Exception)
        {
            return true;
        }
    }

    private static void Discard(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception)
        {
            // Nothing to do about a file that could not be removed.
        }
    }
}
