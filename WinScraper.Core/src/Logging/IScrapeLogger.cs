using WinScraper.Core.Models;

namespace WinScraper.Core.Logging;

/// <summary>
/// The global logger. Components write structured <see cref="LogEntry"/> events here and the
/// UI binds to them.
/// </summary>
public interface IScrapeLogger
{
    /// <summary>Record a new event.</summary>
    void Log(LogLevel level, string message, string category = "");

    /// <summary>Raised for every accepted entry.</summary>
    event EventHandler<LogEntry>? EntryAdded;

    /// <summary>Snapshot of the entries retained so far.</summary>
    IReadOnlyList<LogEntry> Entries { get; }

    /// <summary>Entries below this level are dropped.</summary>
    LogLevel MinimumLevel { get; set; }

    /// <summary>
    /// Removes all retained entries.
    /// </summary>
    void Clear();
}
