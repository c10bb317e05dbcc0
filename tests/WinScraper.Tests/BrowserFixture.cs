using WinScraper.Core.Logging;
using WinScraper.Core.Models;
using WinScraper.Core.Scraping;
using WinScraper.Core.Settings;
using Xunit;

namespace WinScraper.Tests;

/// <summary>One headless Chromium shared by the browser tests, and quick settings for runs on the demo site.</summary>
public sealed class BrowserFixture : IDisposable
{
    public BrowserFixture()
    {
        Session = new ChromiumBrowserSession(Settings.ChromiumPath);
        Session.InitializeAsync(new BrowserOptions { ShowWindow = false }, CancellationToken.None).GetAwaiter().GetResult();
    }

    public ChromiumBrowserSession Session { get; }

    public AppSettings Settings { get; } = new()
    {
        MinPageDelayMs = 0, MaxPageDelayMs = 0, ActionDelayMs = 0, SelectorTimeoutMs = 3000, PageLoadTimeoutMs = 10000,
    };

    public ScrapeLogger Logger { get; } = new(LogLevel.Debug);

    /// <summary>The file:// address of a page in stubs/site.</summary>
    public static string Site(string page) => "file://" + Path.Combine(TestEnv.Repo, "stubs", "site", page);

    public Task<ScrapeResult> RunAsync(SiteTemplate template, string startPage, Action<ScrapeJob>? adjust = null,
        ScraperEngine? engine = null, CancellationToken ct = default)
    {
        var job = new ScrapeJob { Template = template, StartValue = Site(startPage), ShowBrowser = false };
        adjust?.Invoke(job);
        return (engine ?? new ScraperEngine(Session, Settings, Logger)).RunAsync(job, null, ct);
    }

    public void Dispose() => Session.Dispose();
}

[CollectionDefinition("browser")]
public sealed class BrowserCollection : ICollectionFixture<BrowserFixture>
{
}
