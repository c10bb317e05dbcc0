using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WinScraper.Core.Models;

namespace WinScraper.Core.Export;

/// <summary>
/// Serialises a set of scraped records to a file. Exporters know nothing about the scraper itself —
/// they only turn rows of values into a byte stream in a specific format.
/// Implementations must be safe to call from a background task and must honour cancellation.
/// </summary>
public interface IDataExporter
{
    /// <summary>The <see cref="ExportFormat"/> this exporter produces.</summary>
    ExportFormat Format { get; }

    /// <summary>File extension including the leading dot, e.g. ".csv", ".json".</summary>
    string FileExtension { get; }

    /// <summary>
    /// Writes <paramref name="records"/> to <paramref name="filePath"/>.
    /// </summary>
    /// <param name="records">The rows to export, in order.</param>
    /// <param name="columns">
    /// Column order and headers. A column absent from a record exports as an empty cell.
    /// Callers may pass the union of all column names across records so every row is aligned.
    /// </param>
    /// <param name="filePath">Absolute or relative path of the file to create (overwritten if it exists).</param>
    /// <param name="options">Format options controlling headers, delimiters, indentation and encoding.</param>
    /// <param name="cancellationToken">Cancellation token; implementations should abort promptly when signalled.</param>
    /// <returns>The <paramref name="filePath"/> that was written, for caller convenience.</returns>
    Task<string> ExportAsync(
        IReadOnlyList<ScrapedRecord> records,
        IReadOnlyList<string> columns,
        string filePath,
        ExportOptions options,
        CancellationToken cancellationToken);
}
