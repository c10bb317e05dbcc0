namespace WinScraper.Core.Models;

/// <summary>Severity of a log entry.</summary>
public enum LogLevel
{
    /// <summary>
    /// Ordered by severity; MinimumLevel filtering relies on this ascending order.
    /// </summary>
    Trace,
    Debug,
    Info,
    /// <summary>
    /// Success sits between Info and Warning in severity.
    /// </summary>
    Success,
    Warning,
    Error
}
