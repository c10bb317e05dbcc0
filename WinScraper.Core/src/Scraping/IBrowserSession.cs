using WinScraper.Core.Models;

namespace WinScraper.Core.Scraping;

/// <summary>
/// Owns one live browser page for the duration of a scraping run.
/// Implementations should be reusable across runs until <see cref="IDisposable.Dispose"/>.
/// </summary>
public interface IBrowserSession : IDisposable
{
    /// <summary>URL of the page currently loaded.</summary>
    string CurrentUrl { get; }

    /// <summary>True once <see cref="InitializeAsync"/> has completed and the browser runtime is running.</summary>
    bool IsReady { get; }

    /// <summary>Raised after every completed navigation with the final URL.</summary>
    event EventHandler<string>? Navigated;

    /// <summary>Start the browser runtime with the given options.</summary>
    Task InitializeAsync(BrowserOptions options, CancellationToken cancellationToken);

    /// <summary>Load <paramref name="url"/> and wait for the page to settle.</summary>
    /// <returns>True if the page loaded, false if it did not within <paramref name="timeoutMs"/>.</returns>
    Task<bool> NavigateAsync(string url, int timeoutMs, CancellationToken cancellationToken);

    /// <summary>Reload the current page.</summary>
    Task ReloadAsync(int timeoutMs, CancellationToken cancellationToken);

    /// <summary>
    /// Run <paramref name="script"/> in the page and return its result as text — the caller parses it.
    /// </summary>
    Task<string> ExecuteScriptAsync(string script, CancellationToken cancellationToken);

    /// <summary>Bring the page runtime up, recreating it if needed.</summary>
    Task EnsureRuntimeAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Wipe this session's cookies, cache, and site storage.
    /// </summary>
    Task ClearBrowsingDataAsync(CancellationToken cancellationToken);
}
