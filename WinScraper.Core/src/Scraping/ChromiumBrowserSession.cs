/*
 * Drives one Chromium page through PuppeteerSharp for the scraping engine. InitializeAsync must
 * run first: it launches the browser, keeps an existing tab or opens one, and sets the page. Until
 * then, every other call fails through the Page property. Navigation and reload wait for the load
 * event and treat a timeout as a partial load, while scripts answer with JSON text. Main-frame
 * navigations are reported through Navigated, and Dispose clears the fields before closing, so the
 * session reads as not ready afterwards.
 */
using PuppeteerSharp;

namespace WinScraper.Core.Scraping;

/// <summary>
/// The browser the program drives: one Chromium page, run through the DevTools protocol
/// (PuppeteerSharp). Chromium is the installed program at the configured path; nothing is
/// downloaded.
/// </summary>
public sealed class ChromiumBrowserSession : IBrowserSession
{
    /// <summary>Flags that keep Chromium from reaching out on its own (sync, updates, first-run pages).</summary>
    private static readonly string[] QuietArgs =
    {
        "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update",
        "--disable-sync", "--no-first-run", "--no-default-browser-check",
    };

    private readonly string _executablePath;
    private IBrowser? _browser;
    private IPage? _page;

    public ChromiumBrowserSession(string executablePath)
    {
        _executablePath = executablePath;
    }

    public string CurrentUrl => _page?.Url ?? string.Empty;

    public bool IsReady => _page is not null;

    public event EventHandler<string>? Navigated;

    public async Task InitializeAsync(BrowserOptions options, CancellationToken cancellationToken)
    {
        // A second call on a ready session does nothing; the options it was given are ignored.
        if (IsReady) return;
        cancellationToken.ThrowIfCancellationRequested();

        // With Width 1280 and Height 900 this gives "--window-size=1280,900"; the same size also
        // becomes the page viewport.
        var args = new List<string>(QuietArgs) { $"--window-size={options.Width},{options.Height}" };
        if (options.BlockImages) args.Add("--blink-settings=imagesEnabled=false");
        if (options.PrivateMode) args.Add("--incognito");

        try
        {
            _browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                ExecutablePath = _executablePath,
                Headless = !options.ShowWindow,
                Args = args.ToArray(),
                // A private session keeps no profile: Chromium then uses a throw-away one.
                UserDataDir = options.PrivateMode || string.IsNullOrWhiteSpace(options.UserDataFolder) ? null : options.UserDataFolder,
                DefaultViewport = new ViewPortOptions { Width = options.Width, Height = options.Height },
            }).ConfigureAwait(false);

            var pages = await _browser.PagesAsync().ConfigureAwait(false);
            // An existing tab is reused; a new page is opened only when the launch left none.
            _page = pages.FirstOrDefault() ?? await _browser.NewPageAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(options.UserAgent))
                await _page.SetUserAgentAsync(options.UserAgent).ConfigureAwait(false);
            // Navigations inside iframes are filtered out, so Navigated reports only the top
            // document's new address.
            _page.FrameNavigated += (_, e) =>
            {
                if (e.Frame == _page.MainFrame) Navigated?.Invoke(this, e.Frame.Url);
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Closes a browser that launched before a later step failed and leaves the page null,
            // so IsReady stays false and a later InitializeAsync starts afresh. Cancellation is
            // not caught here and skips this cleanup.
            Dispose();
            throw new BrowserUnavailableException($"Chromium could not be started from {_executablePath}: {ex.Message}", ex);
        }
    }

    public async Task<bool> NavigateAsync(string url, int timeoutMs, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            await Page.GoToAsync(url, Navigation(timeoutMs)).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException || ex.InnerException is TimeoutException)
        {
            // False tells the caller the page was slow rather than loaded; whatever arrived stays
            // on screen. Other failures propagate.
            return false;
        }
    }

    public async Task ReloadAsync(int timeoutMs, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            await Page.ReloadAsync(timeoutMs > 0 ? timeoutMs : null, new[] { WaitUntilNavigation.Load }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException || ex.InnerException is TimeoutException)
        {
            // A slow reload leaves the page as far as it got, like a slow navigation.
        }
    }

    /// <summary>Runs the script (awaiting a promise it returns) and answers with its result as JSON text.</summary>
    public async Task<string> ExecuteScriptAsync(string script, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Promise.resolve lets the script return either a plain value or a promise. Undefined is
        // mapped to null because JSON.stringify(undefined) yields no text. For example, the script
        // "1+1" answers "2".
        var wrapped = $"Promise.resolve({script}).then(function (r) {{ return JSON.stringify(r === undefined ? null : r); }})";
        var json = await Page.EvaluateExpressionAsync<string>(wrapped).ConfigureAwait(false);
        // The evaluation does not take the token, so a cancel that arrives during a long script
        // surfaces here.
        cancellationToken.ThrowIfCancellationRequested();
        return json ?? "null";
    }

    public async Task EnsureRuntimeAsync(CancellationToken cancellationToken)
    {
        // At most three attempts are made; on the third, the filter no longer matches and the
        // failure propagates.
        for (var attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The check comes first, so the runtime is injected only once per document.
                if (!await Page.EvaluateExpressionAsync<bool>(DomRuntime.IsLoadedExpression).ConfigureAwait(false))
                    await Page.EvaluateExpressionAsync(DomRuntime.Source).ConfigureAwait(false);
                return;
            }
            catch (PuppeteerException) when (attempt < 3)
            {
                // A navigation replaced the document under the call (a clicked "next" link): the
                // new one gets the runtime once it is there.
                await Task.Delay(200, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task ClearBrowsingDataAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Cookies and cache are cleared for the whole browser, not just the current site.
        await Page.Client.SendAsync("Network.clearBrowserCookies").ConfigureAwait(false);
        await Page.Client.SendAsync("Network.clearBrowserCache").ConfigureAwait(false);
        // Local and session storage, IndexedDB and service workers of the page's site.
        await Page.EvaluateExpressionAsync("try { localStorage.clear(); sessionStorage.clear(); } catch (e) { }").ConfigureAwait(false);
        if (Uri.TryCreate(CurrentUrl, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http", StringComparison.Ordinal))
        {
            await Page.Client.SendAsync("Storage.clearDataForOrigin",
                new Dictionary<string, object> { ["origin"] = uri.GetLeftPart(UriPartial.Authority), ["storageTypes"] = "all" }).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        // The fields are cleared before closing, so a failing close still leaves the session not
        // ready, and a second Dispose finds nothing to close.
        var browser = _browser;
        _browser = null;
        _page = null;
        try
        {
            // Waits at most ten seconds for Chromium to close before disposing it.
            browser?.CloseAsync().Wait(TimeSpan.FromSeconds(10));
            browser?.Dispose();
        }
        catch (Exception)
        {
            // Chromium already gone.
        }
    }

    private IPage Page => _page ?? throw new InvalidOperationException("The browser session has not been initialised.");

    /// <summary>
    /// A timeout of zero or less passes null, so PuppeteerSharp's own default timeout applies.
    /// </summary>
    private static NavigationOptions Navigation(int timeoutMs) => new()
    {
        Timeout = timeoutMs > 0 ? timeoutMs : null,
        WaitUntil = new[] { WaitUntilNavigation.Load },
    };
}
