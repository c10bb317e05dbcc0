/*
 * Runs ScraperEngine against local test pages through the shared browser fixture. Tests cover row
 * extraction, de-duplication by whole row or by key field, each pagination mode and its logged
 * stop reason, sign-in, page actions, the trial record cap, cancellation, and DomRuntime's in-page
 * preview, highlight and picker scripts. The constructor resets to a fresh licence for each test,
 * so runs are unlicensed. Products and Lazy build the two templates, and Logged looks for an exact
 * localised message in the fixture's logger. Tests in the "browser" collection share one session
 * and are not run in parallel.
 */
using WinScraper.Core.Localization;
using WinScraper.Core.Models;
using WinScraper.Core.Scraping;
using Xunit;

namespace WinScraper.Tests;

[Collection("browser")]
public class ScrapingTests
{
    private readonly BrowserFixture _fx;

    public ScrapingTests(BrowserFixture fx)
    {
        _fx = fx;
        // Each test starts with no licence, which the record-cap test depends on.
        LicensingTests.FreshLicence();
    }

    /// <summary>
    /// The product template reads rows matching li.product, minus any excluded selectors. Price
    /// keeps only the regex's captured number, so "$3.50" becomes "3.50". Sku has no selector and
    /// is read from the row's data-sku attribute.
    /// </summary>
    private static SiteTemplate Products(PaginationDefinition? pagination = null, string? dedupeKey = null, params string[] exclude) => new()
    {
        ShortName = "Demo shop",
        Extraction =
        {
            RowSelector = "li.product",
            ExcludeRowSelectors = exclude.ToList(),
            DedupeKeyField = dedupeKey,
            Fields =
            {
                new FieldDefinition { Name = "Name", Selector = ".name" },
                new FieldDefinition { Name = "Price", Selector = ".price", Regex = @"\$([0-9.]+)" },
                new FieldDefinition { Name = "Sku", Value = FieldValueKind.Attribute, Attribute = "data-sku" },
            },
            Pagination = pagination ?? new PaginationDefinition(),
        },
    };

    /// <summary>
    /// The single field has no selector, so it reads each .item row's own text; the pagination
    /// settings are shared by the three growing-list modes.
    /// </summary>
    private static SiteTemplate Lazy(PaginationMode mode) => new()
    {
        Extraction =
        {
            RowSelector = ".item",
            Fields = { new FieldDefinition { Name = "Item" } },
            Pagination = new PaginationDefinition
            {
                Mode = mode, ContainerSelector = "#box", NextSelector = "#more", EndSelector = "#end", ScrollPauseMs = 400, StableRounds = 2,
            },
        },
    };

    /// <summary>
    /// Matches the whole message text, not a part of it.
    /// </summary>
    private bool Logged(string text) => _fx.Logger.Entries.Any(e => e.Message == text);

    [Fact]
    public async Task One_page_skips_empty_and_duplicate_rows()
    {
        // Both runs skip ".ad" rows. The first has no key field, so only whole-row repeats are
        // skipped; the second de-duplicates on Sku.
        var byFingerprint = await _fx.RunAsync(Products(exclude: ".ad"), "products.html");
        var byKey = await _fx.RunAsync(Products(dedupeKey: "Sku", exclude: ".ad"), "products.html");

        Assert.Equal(RunStatus.Completed, byFingerprint.Status);
        Assert.Equal(new[] { "Desk lamp 1", "Oak chair 2", "Blue mug 3", "Wool rug 4", "Wall clock 5", "Promo of page 1", "Blue mug 3" },
            byFingerprint.Records.Select(r => r.GetText("Name")));
        // The seventh record repeats a name with another price, 8.00, so it is not a whole-row
        // duplicate.
        Assert.Equal("8.00", byFingerprint.Records[6].GetText("Price"));
        Assert.Equal(1, byFingerprint.DuplicatesSkipped);
        // The column order follows the field order.
        Assert.Equal(new[] { "Name", "Price", "Sku" }, byFingerprint.Columns);

        // The cookie banner was dismissed on load (AutoDismissBanners).
        Assert.False(DomRuntime.Parse<ActionResult>(await _fx.Session.ExecuteScriptAsync(DomRuntime.Exists("#cookie-banner"), default))!.Found);

        Assert.Equal(6, byKey.Records.Count);
        Assert.Equal(2, byKey.DuplicatesSkipped);
        Assert.Equal("SKU-1", byKey.Records[0].GetText("Sku"));
        // With Sku as the key, six records remain with two skipped, and the first record still has
        // the first row's price.
        Assert.Equal("3.50", byKey.Records[0].GetText("Price"));
    }

    [Theory]
    [InlineData("click", 3, 15, "log.reason.endSelector")]
    [InlineData("parameter", 2, 10, "log.reason.maxPages")]
    [InlineData("pattern", 4, 15, "log.reason.noNewRows")]
    public async Task Page_by_page_modes_stop_at_their_end(string how, int pages, int records, string reason)
    {
        // The end selector and one stable round are shared by all three cases; the switch adds
        // each mode's own settings.
        var pagination = new PaginationDefinition { EndSelector = "#end", StableRounds = 1 };
        switch (how)
        {
            case "click": pagination.Mode = PaginationMode.ClickNext; pagination.NextSelector = "#next"; break;
            // Parameter mode stops after MaxPages, so two pages give SKU-1 to SKU-10.
            case "parameter": pagination.Mode = PaginationMode.UrlPattern; pagination.PageParameter = "page"; pagination.MaxPages = 2; break;
            // Pattern mode puts the page number in place of {page}; its logged stop reason is no
            // new rows.
            default: pagination.Mode = PaginationMode.UrlPattern; pagination.UrlPattern = BrowserFixture.Site("products.html?page={page}"); break;
        }

        // ".ad" and ".promo" rows are excluded and rows are de-duplicated on Sku, so the expected
        // Skus run from 1 to N with no gaps.
        var result = await _fx.RunAsync(Products(pagination, "Sku", ".ad", ".promo"), "products.html");

        Assert.Equal(RunStatus.Completed, result.Status);
        Assert.Equal(pages, result.PagesVisited);
        Assert.Equal(Enumerable.Range(1, records).Select(n => "SKU-" + n), result.Records.Select(r => r.GetText("Sku")));
        // The last record's page is the page count capped at 3: in pattern mode the fourth page
        // added nothing, so the last record came from page 3.
        Assert.Equal(Math.Min(pages, 3), result.Records[records - 1].PageNumber);
        // Each reason text takes 2 as its argument and is wrapped in the no-more-pages message.
        Assert.True(Logged(Loc.T("log.noMorePages", Loc.T(reason, 2))));
    }

    [Theory]
    [InlineData(PaginationMode.InfiniteScroll, "lazy.html", "log.reason.noNewRows")]
    [InlineData(PaginationMode.ScrollContainer, "lazy.html?mode=box", "log.reason.noNewRows")]
    [InlineData(PaginationMode.LoadMoreButton, "lazy.html?mode=button", "log.reason.endSelector")]
    public async Task Growing_lists_are_read_once_each(PaginationMode mode, string page, string reason)
    {
        // Every mode must give Item 1 to 15 in order, with no row counted twice and no duplicate
        // skipped.
        var result = await _fx.RunAsync(Lazy(mode), page);

        Assert.Equal(RunStatus.Completed, result.Status);
        Assert.Equal(Enumerable.Range(1, 15).Select(n => "Item " + n), result.Records.Select(r => r.GetText("Item")));
        Assert.Equal(0, result.DuplicatesSkipped);
        Assert.True(Logged(Loc.T("log.noMorePages", Loc.T(reason))));
    }

    [Fact]
    public async Task Signs_in_with_the_operators_credentials()
    {
        // The login steps type {username} and {password}, which are filled from the job's
        // credentials, then click sign-in; #account marks a signed-in page.
        var template = new SiteTemplate
        {
            Login = new LoginDefinition
            {
                LoginUrl = _fx.Served("login.html"),
                SignedInSelector = "#account",
                SettleMs = 100,
                Steps =
                {
                    new PageActionDefinition { Kind = PageActionKind.Type, Selector = "#user", Value = "{username}", DelayMs = 0 },
                    new PageActionDefinition { Kind = PageActionKind.Type, Selector = "#pass", Value = "{password}", DelayMs = 0 },
                    new PageActionDefinition { Kind = PageActionKind.Click, Selector = "#sign-in", DelayMs = 0 },
                },
            },
            Extraction = { RowSelector = "tr.member", Fields = { new FieldDefinition { Name = "Member", Selector = "td" } } },
        };
        // A page is loaded and browsing data cleared, so the first run starts signed out.
        await _fx.Session.NavigateAsync(_fx.Served("login.html"), 5000, CancellationToken.None);
        await _fx.Session.ClearBrowsingDataAsync(CancellationToken.None);

        var asked = 0;
        // The manual handler counts its calls and declines, so a failed sign-in ends the run as
        // Cancelled.
        var engine = new ScraperEngine(_fx.Session, _fx.Settings, _fx.Logger) { ManualLoginHandler = () => { asked++; return Task.FromResult(false); } };
        // All three runs use one engine and one session, so sign-in state carries from one run to
        // the next.
        Task<ScrapeResult> SignIn(string password)
            => _fx.RunAsync(template, "members.html", job => { job.StartValue = _fx.Served("members.html"); job.Username = "demo"; job.Password = password; }, engine);
        var refused = await SignIn("wrong");
        var signedIn = await SignIn("secret");
        // The third run is already signed in and reads the same three members.
        var stillSignedIn = await SignIn("secret");

        Assert.Equal(RunStatus.Cancelled, refused.Status);
        // Only the wrong password reached the manual handler.
        Assert.Equal(1, asked);
        Assert.Empty(refused.Records);
        Assert.Equal(RunStatus.Completed, signedIn.Status);
        Assert.Equal(new[] { "Ada", "Grace", "Linus" }, signedIn.Records.Select(r => r.GetText("Member")));
        Assert.True(Logged(Loc.T("log.loginSkipped")));
        Assert.Equal(3, stillSignedIn.Records.Count);
    }

    [Fact]
    public async Task Runs_pre_actions_and_per_page_actions()
    {
        // Click-through pagination with no key field and no excluded rows.
        var template = Products(new PaginationDefinition { Mode = PaginationMode.ClickNext, NextSelector = "#next", EndSelector = "#end" });
        // The pre-actions run in order before the first extraction: go to page 2, wait for product
        // rows, pause, scroll 200, type into #q and click #go.
        template.Extraction.PreActions.AddRange(new[]
        {
            new PageActionDefinition { Kind = PageActionKind.Navigate, Value = BrowserFixture.Site("products.html?page=2") },
            new PageActionDefinition { Kind = PageActionKind.WaitForSelector, Selector = "li.product", Optional = false },
            new PageActionDefinition { Kind = PageActionKind.Wait, DelayMs = 50 },
            new PageActionDefinition { Kind = PageActionKind.Scroll, Value = "200", DelayMs = 0 },
            new PageActionDefinition { Kind = PageActionKind.Type, Selector = "#q", Value = "lamp", DelayMs = 0 },
            new PageActionDefinition { Kind = PageActionKind.Click, Selector = "#go", DelayMs = 0 },
        });
        // This per-page action removes the .promo rows on every page before the rows are read.
        template.Extraction.PerPageActions.Add(new PageActionDefinition { Kind = PageActionKind.Remove, Selector = ".promo", DelayMs = 0 });

        var result = await _fx.RunAsync(template, "products.html");

        Assert.Equal(RunStatus.Completed, result.Status);
        // Only these six Skus are read, starting with SKU-6, so extraction begins wherever the
        // pre-actions left the page.
        Assert.Equal(new[] { "SKU-6", "SKU-11", "SKU-12", "SKU-13", "SKU-14", "SKU-15" }, result.Records.Select(r => r.GetText("Sku")));
    }

    [Fact]
    public async Task A_missing_chromium_is_reported_as_unavailable()
    {
        // A browser path that does not exist makes initialisation throw
        // BrowserUnavailableException and leaves the session not ready.
        using var session = new ChromiumBrowserSession("/nonexistent/chromium");
        await Assert.ThrowsAsync<BrowserUnavailableException>(() => session.InitializeAsync(new BrowserOptions(), default));
        Assert.False(session.IsReady);
    }

    [Fact]
    public async Task A_required_step_that_misses_fails_the_run()
    {
        var template = Products();
        // The step is required and has a 200 ms timeout, so the missing element fails the run
        // quickly and the error names the selector.
        template.Extraction.PreActions.Add(new PageActionDefinition { Kind = PageActionKind.Click, Selector = "#missing", Optional = false, TimeoutMs = 200 });

        var result = await _fx.RunAsync(template, "products.html");

        Assert.Equal(RunStatus.Failed, result.Status);
        Assert.Contains("#missing", result.Error);
        Assert.Empty(result.Records);
    }

    [Fact]
    public async Task Unlicensed_runs_stop_at_the_trial_cap_and_cancelling_keeps_the_records()
    {
        // The job asks for 50 records but the run stops at 20 and ends as PartialLimitReached.
        var capped = await _fx.RunAsync(Lazy(PaginationMode.InfiniteScroll), "lazy.html?max=30", job => job.MaxRecords = 50);

        Assert.Equal(RunStatus.PartialLimitReached, capped.Status);
        Assert.Equal(20, capped.Records.Count);

        using var cts = new CancellationTokenSource();
        var engine = new ScraperEngine(_fx.Session, _fx.Settings, _fx.Logger);
        // Index counts from zero, so cancelling at index 2 comes after the third record, and all
        // three are kept.
        engine.RecordCollected += (_, record) => { if (record.Index == 2) cts.Cancel(); };
        var cancelled = await _fx.RunAsync(Lazy(PaginationMode.InfiniteScroll), "lazy.html", null, engine, cts.Token);

        Assert.Equal(RunStatus.Cancelled, cancelled.Status);
        Assert.Equal(3, cancelled.Records.Count);
    }

    [Fact]
    public async Task Preview_highlight_and_picker_answer_in_the_page()
    {
        var session = _fx.Session;
        await session.NavigateAsync(BrowserFixture.Site("products.html"), 5000, CancellationToken.None);
        await session.EnsureRuntimeAsync(CancellationToken.None);
        Task<string> Run(string script) => session.ExecuteScriptAsync(script, CancellationToken.None);

        // Preview scoped to product rows, reading text and keeping 2 samples: 7 matches, with the
        // first two prices as samples.
        var preview = await Run(DomRuntime.PreviewSelector(".price", "li.product", FieldValueKind.Text, null, 2));
        Assert.Equal(7, DomRuntime.Parse<ActionResult>(preview)!.Count);
        Assert.Contains("\"samples\":[\"$3.50\",\"$6.50\"]", preview);

        // Highlights every .name element for 100 ms and reports 10 matches.
        Assert.Equal(10, DomRuntime.Parse<ActionResult>(await Run(DomRuntime.HighlightSelector(".name", null, 100)))!.Count);

        // Picking marks elements over their own outlines and leaves every style as it found it.
        const string styles = "JSON.stringify(Array.from(document.querySelectorAll('*'), e => e.getAttribute('style')))";
        const string hover = "document.querySelector('{0}').dispatchEvent(new MouseEvent('mouseover', {{ bubbles: true }}))";
        // Gives the price element a style of its own, so the check can see whether the picker puts
        // it back.
        await Run("document.querySelector('li.product .price').setAttribute('style', 'outline:1px dotted green')");
        await Task.Delay(300); // the highlight's 100 ms are over
        var before = await Run(styles);
        Assert.True(DomRuntime.Parse<DomResult>(await Run(DomRuntime.PickStart("field", "li.product")))!.Ok);
        await Run(string.Format(hover, "li.product .price"));
        await Run("document.querySelector('li.product .price').click()");
        await Run(string.Format(hover, "li.product"));
        // The clicked price shows the picker's solid outline over its own dotted one, even while
        // the row is hovered.
        Assert.Equal("\"rgb(224, 160, 48) solid 2px\"", await Run("document.querySelector('li.product .price').style.outline"));
        // The first poll returns the pick with its generated selector, and the second returns
        // none: polling empties the list of picks.
        Assert.Contains("\"selector\":\"span.price\"", await Run(DomRuntime.PickPoll()));
        Assert.Contains("\"picks\":[]", await Run(DomRuntime.PickPoll()));
        Assert.True(DomRuntime.Parse<DomResult>(await Run(DomRuntime.PickClear()))!.Ok);
        Assert.True(DomRuntime.Parse<DomResult>(await Run(DomRuntime.PickStop()))!.Ok);
        // After stopping, every style attribute matches the earlier snapshot.
        Assert.Equal(before, await Run(styles));
    }
}
