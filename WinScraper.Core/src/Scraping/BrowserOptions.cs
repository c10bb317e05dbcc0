using WinScraper.Core.Models;

namespace WinScraper.Core.Scraping;

/// <summary>Everything the engine needs to create and drive a browser session.</summary>
public sealed class BrowserOptions
{
    /// <summary>Profile folder for the browser session.</summary>
    public string UserDataFolder { get; set; } = string.Empty;

    public string UserAgent { get; set; } = string.Empty;

    /// <summary>
    /// Default viewport width in pixels.
    /// </summary>
    public int Width { get; set; } = 1280;

    /// <summary>
    /// Default viewport height in pixels.
    /// </summary>
    public int Height { get; set; } = 900;

    public bool BlockImages { get; set; }

    public bool PrivateMode { get; set; }

    /// <summary>Show the browser window (<see cref="ScrapeJob.ShowBrowser"/>); false runs it headless.</summary>
    public bool ShowWindow { get; set; }
}

/// <summary>
/// Raised when a native browser engine cannot be brought up.
/// </summary>
public sealed class BrowserUnavailableException : Exception
{
    /// <summary>
    /// Thrown with only a message when no underlying exception caused the failure.
    /// </summary>
    public BrowserUnavailableException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the engine's own exception as the inner one so the cause is preserved.
    /// </summary>
    public BrowserUnavailableException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
