using System.Diagnostics;
using System.Net.Sockets;
using WinScraper.Core.Logging;
using WinScraper.Core.Models;
using WinScraper.Core.Scraping;
using WinScraper.Core.Settings;
using Xunit;

namespace WinScraper.Tests;

/// <summary>One headless Chromium shared by the browser tests, and quick settings for runs on the demo site.</summary>
public sealed class BrowserFixture : IDisposable
{
    private readonly int _port = LicensingTests.FreePort();
    private readonly Process _server;

    public BrowserFixture()
    {
        Session = new ChromiumBrowserSession(Settings.ChromiumPath);
        Session.InitializeAsync(new BrowserOptions { ShowWindow = false }, CancellationToken.None).GetAwaiter().GetResult();
        _server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {_port} --bind 127.0.0.1 --directory \"{Path.Combine(TestEnv.Repo, "stubs", "site")}\"")
        {
            UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
        })!;
        for (var i = 0; i < 50; i++, Thread.Sleep(100))
        {
            try { new TcpClient("127.0.0.1", _port).Dispose(); break; }
            catch (SocketException) { }
        }
    }

    public ChromiumBrowserSession Session { get; }

    public AppSettings Settings { get; } = new()
    {
        MinPageDelayMs = 0, MaxPageDelayMs = 0, ActionDelayMs = 0, SelectorTimeoutMs = 3000, PageLoadTimeoutMs = 10000,
    };

    public ScrapeLogger Logger { get; } = new(LogLevel.Debug);

    /// <summary>The file:// address of a page in stubs/site.</summary>
    public static string Site(string page) => "file://" + Path.Combine(TestEnv.Repo, "stubs", "site", page);

    /// <summary>
    /// A page of stubs/site over HTTP on 127.0.0.1, for a sign-in kept in localStorage: Chromium
    /// now and then reads file:// pages' localStorage as empty.
    /// </summary>
    public string Served(string page) => $"http://127.0.0.1:{_port}/{page}";

    public Task<ScrapeResult> RunAsync(SiteTemplate template, string startPage, Action<ScrapeJob>? adjust = null,
        ScraperEngine? engine = null, CancellationToken ct = default)
    {
        var job = new ScrapeJob { Template = template, StartValue = Site(startPage), ShowBrowser = false };
        adjust?.Invoke(job);
        return (engine ?? new ScraperEngine(Session, Settings, Logger)).RunAsync(job, null, ct);
    }

    public void Dispose()
    {
        _server.Kill();
        Session.Dispose();
    }
}

[CollectionDefinition("browser")]
public sealed class BrowserCollection : ICollectionFixture<BrowserFixture>
{
}
