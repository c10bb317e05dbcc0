namespace WinScraper.Core.Models;

/// <summary>
/// Export formats the app can produce.
/// </summary>
[Flags]
public enum ExportFormat
{
    /// <summary>
    /// A flags enum, so several formats combine, e.g. Csv | Xml = 5; All = 7.
    /// </summary>
    None = 0,
    Csv = 1 << 0,
    Json = 1 << 1,
    Xml = 1 << 2,
    /// <summary>
    /// All must be extended whenever a new format bit is added.
    /// </summary>
    All = Csv | Json | Xml
}
