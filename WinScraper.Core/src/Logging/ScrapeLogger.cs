using System.Globalization;
using System.Reflection;
using System.Text;
using WinScraper.Core.Models;
using WinScraper.Core.Utils;

namespace WinScraper.Core.Logging;

/// <summary>A single log line.</summary>
public sealed class LogEntry
{
    /// <summary>
    /// Timestamp is local time, written by ScrapeLogger.Log with DateTime.Now.
    /// </summary>
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// Level pads to 7 characters in ToLine so messages line up, for example "INFO   " and
    /// "WARNING".
    /// </summary>
    public LogLevel Level { get; set; }

    /// <summary>Short origin tag such as "BROWSER", "FETCH", "JS", or "UI". Keeps long logs scannable.</summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// Message is never null when created through ScrapeLogger.Log.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>Renders the entry as one readable, timestamped line.</summary>
    public string ToLine()
    {
        // The format is fixed and uses invariant culture, so log lines read the same on every
        // locale.
        var time = Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        var level = Level.ToString().ToUpperInvariant().PadRight(7);
        // The bracket and trailing space are omitted entirely when there is no category.
        var category = string.IsNullOrEmpty(Category) ? string.Empty : "[" + Category + "] ";
        return time + "  " + level + "  " + category + Message;
    }

    /// <summary>
    /// ToString returns the same text as ToLine, so lists and debuggers show the formatted line.
    /// </summary>
    public override string ToString() => ToLine();
}

/// <summary>
/// Level-specific shortcuts for <see cref="IScrapeLogger"/>.
/// </summary>
public static class LoggerExtensions
{
    /// <summary>
    /// Each shortcut passes straight to Log, so the minimum-level filter applies to all of them.
    /// </summary>
    public static void Trace(this IScrapeLogger log, string message, string category = "")
        => log.Log(LogLevel.Trace, message, category);

    public static void Debug(this IScrapeLogger log, string message, string category = "")
        => log.Log(LogLevel.Debug, message, category);

    public static void Info(this IScrapeLogger log, string message, string category = "")
        => log.Log(LogLevel.Info, message, category);

    public static void Success(this IScrapeLogger log, string message, string category = "")
        => log.Log(LogLevel.Success, message, category);

    public static void Warn(this IScrapeLogger log, string message, string category = "")
        => log.Log(LogLevel.Warning, message, category);

    public static void Error(this IScrapeLogger log, string message, string category = "")
        => log.Log(LogLevel.Error, message, category);

    /// <summary>
    /// Only the exception's type name and message are kept; the stack trace and inner exceptions
    /// are not recorded.
    /// </summary>
    public static void Error(this IScrapeLogger log, string message, Exception ex, string category = "")
        => log.Log(LogLevel.Error, $"{message} -> {ex.GetType().Name}: {ex.Message}", category);
}

/// <summary>
/// Thread-safe, in-memory scraping log. The UI binds to it, file export reads it.
/// </summary>
public sealed class ScrapeLogger : IScrapeLogger
{
    /// <summary>
    /// Every access to the fields below goes through this lock, including reads of the level and
    /// the counters.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<LogEntry> _entries = new();
    private LogLevel _minimumLevel;
    private int _droppedCount;
    /// <summary>
    /// The started time is shown in the rendered header and reset by Clear.
    /// </summary>
    private DateTime _startedLocal;

    /// <summary>Maximum number of entries retained in memory. The oldest are discarded first, so a very long run stays responsive without growing unbounded.</summary>
    private const int MaxRetainedEntries = 20000;

    /// <summary>How many entries are discarded in one trim. Removing in blocks is much cheaper than shifting the whole list on every addition once the cap is reached.</summary>
    private const int TrimBlockSize = 2000;

    /// <summary>
    /// Info is the default minimum level, so Trace and Debug messages are dropped unless a lower
    /// level is chosen.
    /// </summary>
    public ScrapeLogger() : this(LogLevel.Info) { }

    public ScrapeLogger(LogLevel minimumLevel)
    {
        _minimumLevel = minimumLevel;
        _startedLocal = DateTime.Now;
    }

    /// <summary>Fires after each accepted entry, so a live pane can append without re-reading the whole log. Raised outside the internal lock.</summary>
    public event EventHandler<LogEntry>? EntryAdded;

    /// <summary>Snapshot of every retained entry, in chronological order.</summary>
    public IReadOnlyList<LogEntry> Entries
    {
        get
        {
            lock (_gate)
            {
                // A copy is returned so callers can enumerate it while other threads keep logging.
                return _entries.ToArray();
            }
        }
    }

    /// <summary>Lowest level that is recorded - entries below it are dropped at the source.</summary>
    public LogLevel MinimumLevel
    {
        get { lock (_gate) return _minimumLevel; }
        set { lock (_gate) _minimumLevel = value; }
    }

    /// <summary>Number of older entries discarded to stay within <see cref="MaxRetainedEntries"/>.</summary>
    public int DroppedCount
    {
        get { lock (_gate) return _droppedCount; }
    }

    /// <summary>Records a message, subject to the minimum level.</summary>
    public void Log(LogLevel level, string message, string category = "")
    {
        LogEntry? added;
        lock (_gate)
        {
            // Filtering inside the lock keeps it consistent with concurrent changes to
            // MinimumLevel.
            if (level < _minimumLevel) return;

            added = new LogEntry
            {
                Timestamp = DateTime.Now,
                Level = level,
                Category = category ?? string.Empty,
                Message = message ?? string.Empty,
            };

            // Once at the cap, 2000 entries are removed at once, so the count drops to 18000 and
            // grows back before the next trim.
            if (_entries.Count >= MaxRetainedEntries)
            {
                // Math.Min only matters if the cap were ever set below the block size.
                var toRemove = Math.Min(TrimBlockSize, _entries.Count);
                _entries.RemoveRange(0, toRemove);
                _droppedCount += toRemove;
            }

            _entries.Add(added);
        }

        // Raised after the lock is released, so a slow or re-entrant handler cannot block or
        // deadlock other loggers.
        RaiseEntryAdded(added);
    }

    /// <summary>Empties the log and resets the discard counter.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            _droppedCount = 0;
            // Clear also restarts the header's "Started" time, so a saved log describes only the
            // entries since clearing.
            _startedLocal = DateTime.Now;
        }
    }

    /// <summary>Renders the whole log as one header plus one line per entry, in chronological order.</summary>
    public string RenderAll()
    {
        LogEntry[] snapshot;
        int dropped;
        DateTime started;
        lock (_gate)
        {
            // The log is snapshotted under the lock and then formatted outside it, so writers are
            // never held up by rendering.
            snapshot = _entries.ToArray();
            dropped = _droppedCount;
            started = _startedLocal;
        }

        // The capacity is a rough estimate of 80 characters per line, sized only to limit
        // reallocations.
        var sb = new StringBuilder(256 + (snapshot.Length * 80));
        sb.Append("# ").Append(ProductName()).Append(' ').Append(ProductVersion()).Append(" - run log").Append(Environment.NewLine);
        sb.Append("# Started ").Append(started.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(Environment.NewLine);

        if (dropped > 0)
        {
            sb.Append("# ").Append(dropped.ToString(CultureInfo.InvariantCulture))
              .Append(" earlier entries were discarded to cap memory use.").Append(Environment.NewLine);
        }

        sb.Append(Environment.NewLine);

        for (var i = 0; i < snapshot.Length; i++)
        {
            // Lines are joined by newlines with no trailing newline after the last entry.
            if (i > 0) sb.Append(Environment.NewLine);
            sb.Append(snapshot[i].ToLine());
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes <see cref="RenderAll"/> to a caller-chosen path. Nothing is written until this is
    /// called. Uses UTF-8 with a byte-order mark.
    /// Returns the final path on success, or an empty string on failure.
    /// </summary>
    public string SaveTo(string filePath)
    {
        // A blank path returns an empty string, the same result as a failure, so callers test for
        // empty rather than catching.
        if (string.IsNullOrWhiteSpace(filePath)) return string.Empty;

        try
        {
            var directory = Path.GetDirectoryName(filePath);
            // The folder is created only when the path includes one; a bare file name writes to
            // the current directory.
            if (!string.IsNullOrEmpty(directory)) AppPaths.EnsureFolder(directory);
            File.WriteAllText(filePath, RenderAll(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            return filePath;
        }
        catch
        {
            // Logging must never cascade into a failure of the run it was meant to describe.
            return string.Empty;
        }
    }

    /// <summary>
    /// Writes the log into <see cref="AppPaths.LogsFolder"/>, named <c>{baseName}-{yyyyMMdd-HHmmss}.log</c>
    /// with any name clash resolved by <see cref="AppPaths.MakeUniquePath"/>. Returns the final path,
    /// or an empty string on failure.
    /// </summary>
    public string SaveToLogsFolder(string baseName)
    {
        try
        {
            // The base name is sanitized with a "run" fallback, so an empty or invalid name still
            // produces a file.
            var safeBase = AppPaths.SanitizeFileName(baseName, fallback: "run");
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var target = Path.Combine(AppPaths.LogsFolder, safeBase + "-" + stamp + ".log");
            // SaveTo handles its own errors; this outer catch covers path building and uniqueness
            // resolution.
            return SaveTo(AppPaths.MakeUniquePath(target));
        }
        catch
        {
            return string.Empty;
        }
    }

    private void RaiseEntryAdded(LogEntry entry)
    {
        // The handler is copied to a local first so an unsubscribe on another thread cannot null
        // it between the check and the call.
        var handler = EntryAdded;
        if (handler is null) return;

        try
        {
            handler(this, entry);
        }
        catch
        {
            // A subscriber that fails must not be able to break the scraping run.
        }
    }

    private static string ProductName()
    {
        var product = typeof(ScrapeLogger).Assembly.GetCustomAttribute<System.Reflection.AssemblyProductAttribute>()?.Product;
        // A fixed name is used when the assembly has no product attribute.
        return string.IsNullOrWhiteSpace(product) ? "WinScraper Pro" : product;
    }

    private static string ProductVersion()
    {
        var informational = typeof(ScrapeLogger).Assembly
                                                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                                                ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // SourceLink appends a "+<commit>" build-metadata suffix to the informational version; it is noise in a log file header.
            var plus = informational.IndexOf('+');
            // "plus > 0" keeps the whole string if it starts with "+", for example "1.2.3+abc"
            // becomes "1.2.3".
            return plus > 0 ? informational.Substring(0, plus) : informational;
        }

        // This falls back to the assembly version, then to "1.0.0" when no version can be read.
        return typeof(ScrapeLogger).Assembly.GetName().Version?.ToString() ?? "1.0.0";
    }
}
