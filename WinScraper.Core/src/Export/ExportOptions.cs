using System;
using System.Text;
using WinScraper.Core.Models;

namespace WinScraper.Core.Export;

/// <summary>
/// Settings shared by the CSV, JSON and XML exporters.
/// </summary>
/// <remarks>
/// The output is chosen per job, so there is no single target format on this option set.
/// </remarks>
public sealed class ExportOptions
{
    /// <summary>
    /// An empty delimiter is replaced with a comma by CsvExporter, so clearing this value does not
    /// merge the columns together.
    /// </summary>
    public string CsvDelimiter { get; set; } = ",";

    /// <summary>
    /// Whether a UTF-8 byte-order mark leads the file.
    /// <para>
    /// Helps Excel read non-ASCII as UTF-8 rather than in the system code page.
    /// </para>
    /// </summary>
    public bool WriteBom { get; set; } = true;

    /// <summary>Whether JSON is pretty-printed.</summary>
    public bool Indented { get; set; } = true;

    /// <summary>
    /// Whether the scrape's own bookkeeping (<c>Index</c>, <c>PageNumber</c>, <c>SourceUrl</c>) is
    /// written alongside the site's own columns.
    /// </summary>
    public bool IncludeMetadata { get; set; }

    /// <summary>XML document element.</summary>
    public string XmlRootName { get; set; } = "Records";

    /// <summary>Element name for each record.</summary>
    public string XmlRecordName { get; set; } = "Record";

    /// <summary>Joins the items of a multi-valued field. Distinct from the column delimiter so a CSV row stays splittable.</summary>
    public string ListSeparator { get; set; } = " | ";

    /// <summary>
    /// A new encoding is created on each call, built from the current WriteBom value.
    /// </summary>
    public Encoding GetEncoding() => new UTF8Encoding(WriteBom);

    /// <summary>
    /// Builds an <see cref="ExportOptions"/> from the persisted settings, so the default output
    /// matches the machine's configuration.
    /// </summary>
    public static ExportOptions FromSettings(Settings.AppSettings settings) => new()
    {
        CsvDelimiter = settings.CsvDelimiter,
        WriteBom = settings.CsvWriteBom,
        Indented = settings.JsonIndented,
    };
}
