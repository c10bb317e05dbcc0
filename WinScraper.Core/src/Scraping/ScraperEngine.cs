using System.Globalization;
using System.Text.RegularExpressions;
using WinScraper.Core.Licensing;
using WinScraper.Core.Localization;
using WinScraper.Core.Logging;
using WinScraper.Core.Models;
using WinScraper.Core.Settings;
using WinScraper.Core.Utils;

namespace WinScraper.Core.Scraping;

/// <summary>
/// Drives a <see cref="IBrowserSession"/> to run one <see cref="ScrapeJob"/>: optional sign-in, loading the target page, optional
/// scrolling or paging, and repeated visible-DOM extraction — detecting and skipping rows that were already collected so each record
/// is captured exactly once. The engine is the single owner of stop conditions; it honours the record limit, page/step limit, an empty
/// next page and user cancellation. It is UI-agnostic: it raises progress/log events through the supplied
/// <see cref="IProgress{T}"/> and <see cref="IScrapeLogger"/>, and the <see cref="RecordCollected"/> notification for every new record.
/// </summary>
public sealed class ScraperEngine
{
    private const string EngineCategory = "Engine";
    private const string BrowserCategory = "Browser";

    /// <summary>Milliseconds between polls while waiting for a selector or for new rows to appear.</summary>
    private const int PollIntervalMs = 250;

    /// <summary>Default wait for a selector or for fresh rows when not configured.</summary>
    private const int DefaultSelectorTimeoutMs = 20000;

    /// <summary>Consecutive advances that add nothing before a run is considered finished.</summary>
    private const int DefaultStableRounds = 3;

    private readonly IBrowserSession _browser;
    private readonly Random _random = new();
    private readonly AppSettings _settings;
    private readonly IScrapeLogger _logger;

    /// <summary>Separator after each key, and after each value, inside a record's fingerprint.</summary>
    private const char KeySeparator = '\u001F';
    private const char ValueSeparator = '\u001E';

    /// <summary>Matches "{input:key}" placeholders in URLs.</summary>
    private static readonly Regex InputPlaceholder = new("{input:(?<key>[^}]+)}", RegexOptions.CultureInvariant);

    public ScraperEngine(IBrowserSession browser, AppSettings settings, IScrapeLogger logger)
    {
        _browser = browser ?? throw new ArgumentNullException(nameof(browser));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Raised for every new, non-duplicate record as soon as it is collected.</summary>
    public event EventHandler<ScrapedRecord>? RecordCollected;

    /// <summary>Called when sign-in could not be confirmed and the template allows the user to finish it by hand.</summary>
    public Func<Task<bool>>? ManualLoginHandler { get; set; }

    /// <summary>
    /// Resolves the page a job should open: the template's URL template filled with the start value when the start value is a keyword,
    /// otherwise the start value itself with a scheme added if missing. It returns an empty string when the job has neither.
    /// </summary>
    public static string? ResolveStartUrl(ScrapeJob job)
    {
        // A null job yields an empty string, not null, despite the nullable return type.
        if (job is null) return string.Empty;
        var startValue = (job.StartValue ?? string.Empty).Trim();
        var template = job.Template;

        if (template is not null && template.StartValueIsKeyword && !string.IsNullOrWhiteSpace(template.Extraction?.UrlTemplate))
        {
            // The keyword is escaped for use in a URL before it is put in; input placeholders are
            // handled afterwards, with their own escaping.
            var url = template.Extraction.UrlTemplate.Replace("{value}", Uri.EscapeDataString(startValue), StringComparison.Ordinal);
            return ApplyInputPlaceholders(url, job);
        }
        return AddSchemeIfMissing(ApplyInputPlaceholders(startValue, job));
    }

    /// <summary>
    /// Executes the job to completion (or until cancelled / a limit is hit) and returns everything that was collected. Never throws for
    /// ordinary site problems — those produce a <see cref="RunStatus.Failed"/> result with the records gathered so far. Reaching the record
    /// limit is reported as <see cref="RunStatus.PartialLimitReached"/>, cancellation as <see cref="RunStatus.Cancelled"/>.
    /// </summary>
    public async Task<ScrapeResult> RunAsync(ScrapeJob job, IProgress<ScrapeProgress>? progress, CancellationToken cancellationToken)
    {
        var result = new ScrapeResult { StartedUtc = DateTime.UtcNow, Status = RunStatus.Running };

        if (job is null || job.Template is null)
        {
            result.Status = RunStatus.Failed;
            result.Error = "No job was supplied.";
            Finish(result);
            return result;
        }

        // Trial enforcement: never collect more rows than the active edition allows, whatever the job requests.
        var requestedLimit = job.MaxRecords;
        // The requested limit is run through the edition's cap before anything else; the clamped
        // value is written back into the job, so every later limit check and progress report sees
        // the capped number, not the one the caller asked for.
        job.MaxRecords = LicenseService.ClampRecordLimit(requestedLimit);
        if (job.MaxRecords != requestedLimit)
        {
            _logger.Info(Loc.T("trial.capApplied", job.MaxRecords), EngineCategory);
        }

        result.Columns = new List<string>(job.Template.Columns);

        try
        {
            await RunCoreAsync(job, result, progress, cancellationToken).ConfigureAwait(false);
            // If no other status was decided inside the core loop, a completed run is a completed run.
            if (result.Status == RunStatus.Running) result.Status = RunStatus.Completed;
        }
        catch (OperationCanceledException)
        {
            result.Status = RunStatus.Cancelled;
            _logger.Warn(Loc.T("log.noMorePages", Loc.T("log.reason.cancelled")), EngineCategory);
        }
        catch (BrowserUnavailableException exception)
        {
            result.Status = RunStatus.Failed;
            result.Error = exception.Message;
            _logger.Error(exception.Message, EngineCategory);
        }
        catch (Exception exception)
        {
            result.Status = RunStatus.Failed;
            result.Error = exception.Message;
            _logger.Error(Loc.T("run.status.failed"), exception, EngineCategory);
        }

        // Finish runs on every path after the try, so the duration is set whatever the outcome.
        Finish(result);

        // Fall back to the columns actually extracted if the template declared none but a run still produced data.
        if (result.Columns.Count == 0 && result.Records.Count > 0)
        {
            // Columns fall back to the first record's keys; keys that appear only in later rows
            // are not added.
            foreach (var key in result.Records[0].Values.Keys) result.Columns.Add(key);
        }

        _logger.Info(Loc.T("log.runFinished", result.Status), EngineCategory);
        if (result.DuplicatesSkipped > 0) _logger.Debug(Loc.T("log.duplicateSkipped", result.DuplicatesSkipped), EngineCategory);
        return result;
    }

    private async Task RunCoreAsync(ScrapeJob job, ScrapeResult result, IProgress<ScrapeProgress>? progress, CancellationToken ct)
    {
        var template = job.Template!;
        var extraction = template.Extraction ?? new ExtractionDefinition();
        var pagination = extraction.Pagination ?? new PaginationDefinition();

        // Resolved once for the log and validation. URL pagination resolves it again each time it
        // builds a page address.
        var startUrl = ResolveStartUrl(job);
        _logger.Info(Loc.T("log.runStarted", string.IsNullOrEmpty(startUrl) ? template.Name : startUrl), EngineCategory);

        if (string.IsNullOrWhiteSpace(startUrl))
        {
            result.Status = RunStatus.Failed;
            result.Error = Loc.T("job.urlRequired");
            return;
        }

        // 1. Get the page in place.
        Report(progress, job, 0, 1, Loc.T("run.status.navigating", startUrl));
        await NavigateAsync(startUrl, ct).ConfigureAwait(false);
        await PrepareDocumentAsync(logInjection: true, ct).ConfigureAwait(false);

        // 2. Sign in when the account still needs it.
        if (template.Login is { } login && HasCredentials(job))
        {
            Report(progress, job, 0, 1, Loc.T("run.status.signingIn"));
            await SignInAsync(job, login, startUrl, ct).ConfigureAwait(false);
        }

        // 3. One-off page preparation (cookie banners, filters, search inputs, expanding sections).
        if (extraction.PreActions is { Count: > 0 })
        {
            await RunActionsAsync(extraction.PreActions, BuildSubstitutions(job), ct).ConfigureAwait(false);
        }

        // 4. Wait for the first rows to exist before the first scroll — scrolling an empty page just burns the scroll budget.
        Report(progress, job, 0, 1, Loc.T("run.status.waitingForPage"));
        await WaitForInitialSelectorAsync(extraction, ct).ConfigureAwait(false);

        // 5. Collect, scroll/page, never double-count, stop at the first real limit.
        await CollectAsync(job, extraction, pagination, result, progress, ct).ConfigureAwait(false);
    }

    private async Task SignInAsync(ScrapeJob job, LoginDefinition login, string startUrl, CancellationToken ct)
    {
        _logger.Info(Loc.T("log.loginNeeded"), EngineCategory);

        // Sites usually answer /login with a redirect, so start where the template says the sign-in page is.
        if (!string.IsNullOrWhiteSpace(login.LoginUrl))
        {
            await NavigateAsync(login.LoginUrl.Trim(), ct).ConfigureAwait(false);
            await PrepareDocumentAsync(logInjection: false, ct).ConfigureAwait(false);
        }

        // Only an explicit true skips the steps. Null (no selectors configured) falls through, so
        // the login steps run anyway.
        if (await IsSignedInAsync(login, ct).ConfigureAwait(false) == true)
        {
            _logger.Info(Loc.T("log.loginSkipped"), EngineCategory);
            // Back to the start page as after a login, so extraction begins on the target page.
            await NavigateAsync(startUrl, ct).ConfigureAwait(false);
            await PrepareDocumentAsync(logInjection: false, ct).ConfigureAwait(false);
            return;
        }

        if (login.Steps is { Count: > 0 })
            await RunActionsAsync(login.Steps, BuildSubstitutions(job), ct).ConfigureAwait(false);

        if (login.SettleMs > 0)
            await DelayAsync(Math.Max(0, login.SettleMs), ct).ConfigureAwait(false);

        // Only an explicit false triggers the manual or warning path. A null result, or a
        // successful login, goes straight on.
        if (await IsSignedInAsync(login, ct).ConfigureAwait(false) == false)
        {
            if (login.AllowManualCompletion && ManualLoginHandler is { } handler)
            {
                _logger.Warn(Loc.T("run.manualLogin"), EngineCategory);
                var completed = false;
                // Cancellation from the handler is passed on, while other errors are logged and
                // treated as not completed, which stops the run as cancelled.
                try { completed = await handler().ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { _logger.Error(Loc.T("log.loginNeeded"), exception, EngineCategory); }

                if (!completed)
                {
                    // The run ends as Cancelled, not Failed, when the user does not finish signing
                    // in.
                    throw new OperationCanceledException(Loc.T("log.reason.cancelled"));
                }
            }
            else
            {
                _logger.Warn(Loc.T("log.selectorMissing", login.SignedInSelector ?? string.Empty), EngineCategory);
            }
        }

        // Back to the target page; the site normally remembers where the visitor was going.
        _logger.Success(Loc.T("log.loginDone"), EngineCategory);
        // The engine returns to the start page even after a login redirect, so extraction always
        // begins on the target page.
        await NavigateAsync(startUrl, ct).ConfigureAwait(false);
        await PrepareDocumentAsync(logInjection: false, ct).ConfigureAwait(false);
    }

    private async Task WaitForInitialSelectorAsync(ExtractionDefinition extraction, CancellationToken ct)
    {
        var selector = extraction.WaitForSelector;
        var timeout = extraction.WaitForTimeoutMs > 0 ? extraction.WaitForTimeoutMs : SelectorTimeoutMs;

        if (string.IsNullOrWhiteSpace(selector))
        {
            return;
        }

        _logger.Info(Loc.T("log.waitingForSelector", selector, timeout), EngineCategory);
        var found = await WaitForSelectorAsync(selector, timeout, ct).ConfigureAwait(false);
        if (found) _logger.Debug(Loc.T("log.selectorFound", selector), EngineCategory);
        else _logger.Warn(Loc.T("log.selectorMissing", selector), EngineCategory);
    }

    private async Task CollectAsync(ScrapeJob job, ExtractionDefinition extraction, PaginationDefinition pagination, ScrapeResult result,
        IProgress<ScrapeProgress>? progress, CancellationToken ct)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var scrollMode = pagination.IsScrollMode;
        // A MaxPages of zero or less means no page limit.
        var maxPages = pagination.MaxPages > 0 ? pagination.MaxPages : int.MaxValue;
        // The pagination setting takes precedence, then the app setting, then the built-in
        // default; only positive values count at each level.
        var stableRounds = pagination.StableRounds > 0 ? pagination.StableRounds : (_settings.ScrollStableRounds > 0 ? _settings.ScrollStableRounds : DefaultStableRounds);

        var pageNumber = 1;
        var rounds = 0;          // scroll intervals performed
        var fruitless = 0;       // consecutive intervals that added nothing
        var consumedOnPage = 0;  // rows of the current document already consumed (scroll mode only)
        var emptySkipped = 0;

        var firstPass = true;
        ExtractResult? prefetched = null; // rows collected while confirming a page advance, reused instead of re-extracting
        string? previousSignature = null;
        string? stopReason = null;

        for (; ; )
        {
            ct.ThrowIfCancellationRequested();

            if (!firstPass)
            {
                // Per-page actions (e.g. re-opening a collapsed section) that are safe to skip on the very first page.
                if (extraction.PerPageActions is { Count: > 0 })
                {
                    await RunActionsAsync(extraction.PerPageActions, BuildSubstitutions(job), ct).ConfigureAwait(false);
                    // The actions may have altered the rows, so any prefetched extract is stale
                    // and must be re-read.
                    prefetched = null;
                }
            }
            firstPass = false;

            Report(progress, job, result.Records.Count, pageNumber, scrollMode ? Loc.T("run.status.scrolling") : Loc.T("run.status.extracting", pageNumber));
            await EnsureRuntimeAsync(logInjection: false, ct).ConfigureAwait(false);

            // Only scroll mode skips rows, because the document keeps growing. A new page from
            // clicking or a URL change starts again at row 0.
            var skipFirst = scrollMode ? consumedOnPage : 0;
            // The running record count is passed as the start index, so record indexes continue
            // across pages.
            var extract = prefetched ?? await ExtractAsync(extraction, skipFirst, pageNumber, result.Records.Count, ct).ConfigureAwait(false);
            var rows = extract?.Rows.Count ?? 0; // rows this pass returned
            var rowsInDocument = extract?.Total ?? 0;
            var newRows = 0;
            var limitReached = false;

            if (extract is { Ok: true })
            {
                foreach (var row in extract.Rows)
                {
                    ct.ThrowIfCancellationRequested();
                    var record = BuildRecord(row, pageNumber, result.Records.Count);

                    if (extraction.SkipEmptyRows && record.IsEmpty())
                    {
                        emptySkipped++;
                        continue;
                    }

                    // The key is made before the Add so that a duplicate only increases
                    // DuplicatesSkipped and never fires RecordCollected.
                    var key = BuildDedupeKey(record, extraction.DedupeKeyField);
                    if (!seen.Add(key))
                    {
                        result.DuplicatesSkipped++;
                        continue;
                    }

                    result.Records.Add(record);
                    newRows++;
                    RaiseRecordCollected(record);
                    Report(progress, job, result.Records.Count, pageNumber, null);

                    // The limit is checked after each accepted record, so a run stops at exactly
                    // MaxRecords even in the middle of a page.
                    if (job.HasRecordLimit && result.Records.Count >= job.MaxRecords)
                    {
                        limitReached = true;
                        break;
                    }
                }

                _logger.Debug(Loc.T("log.pageExtracted", pageNumber, rows, newRows), EngineCategory);
            }
            else
            {
                _logger.Warn(Loc.T("log.pageExtracted", pageNumber, 0, 0), EngineCategory);
            }

            if (scrollMode)
            {
                // Scroll mode records how far into the document rows have been consumed, so the
                // next extract skips them. The document total is preferred; when it is unknown,
                // the skip plus the rows just returned is used instead. For example, skipping 40
                // and returning 12 gives 52.
                var span = rowsInDocument > 0 ? rowsInDocument : skipFirst + rows;
                // Max keeps the offset from moving backwards when a pass reports fewer rows, for
                // example after a virtualised list has dropped earlier rows, so already-consumed
                // rows are not handed back as new.
                consumedOnPage = Math.Max(consumedOnPage, span);
            }
            // In scroll mode everything happens in one document, so the visit count stays at 1.
            result.PagesVisited = scrollMode ? 1 : pageNumber;

            if (limitReached)
            {
                result.Status = RunStatus.PartialLimitReached;
                stopReason = Loc.T("log.reason.recordLimit");
                break;
            }

            if (pagination.Mode == PaginationMode.None)
            {
                break; // single-page extraction: one pass is the whole job
            }

            // Progress tracking: the first visible row is our fingerprint for "did the page actually change?".
            previousSignature = FirstRowSignature(extract) ?? previousSignature;

            var advance = await AdvanceWithRetriesAsync(job, extraction, pagination, pageNumber, result.Records.Count, previousSignature, rowsInDocument, progress, result, ct).ConfigureAwait(false);
            if (advance.Outcome != AdvanceOutcome.Advanced)
            {
                stopReason = advance.Reason;
                break;
            }
            // Rows extracted while confirming a click-advance are reused on the next pass, saving
            // a second extraction of the same page. Per-page actions discard them, because those
            // actions may change the DOM.
            prefetched = advance.Prefetched;

            // A RowCount of -1 means the advance could not count rows; the explicit >= 0 guard
            // makes that count as "did not grow" and not as a change.
            var grew = advance.RowCount >= 0 && advance.RowCount > rowsInDocument;
            // The stall counter resets when either new records were kept or the document grew.
            // Growth alone is enough, because in scroll mode the next pass is what actually
            // extracts the added rows.
            if (newRows > 0 || grew) fruitless = 0; else fruitless++;

            // Ending when no new rows arrive applies to paging and scrolling alike. With the
            // default of 3, three advances in a row that add nothing end the run.
            if (fruitless >= stableRounds)
            {
                // Nothing new after several attempts is the page telling us it is exhausted — across pages and scrolls alike.
                stopReason = Loc.T("log.reason.noNewRows");
                break;
            }

            if (scrollMode)
            {
                rounds++;
                // For scroll modes MaxPages limits the number of scroll rounds. The check comes
                // after the advance, so at most MaxPages extraction passes are made.
                if (rounds >= maxPages)
                {
                    stopReason = Loc.T("log.reason.maxPages", maxPages);
                    break;
                }
            }
            else
            {
                pageNumber++;
                // pageNumber now names the page just loaded. The stop happens once it goes past
                // MaxPages, so page MaxPages itself is still extracted on the next pass.
                if (pageNumber > maxPages)
                {
                    stopReason = Loc.T("log.reason.maxPages", maxPages);
                    break;
                }

                var delay = NextPageDelayMs(job);
                if (delay > 0)
                {
                    Report(progress, job, result.Records.Count, pageNumber, Loc.T("run.status.waiting", delay));
                    await DelayAsync(delay, ct).ConfigureAwait(false);
                }
            }
        }

        if (emptySkipped > 0) _logger.Debug(Loc.T("log.emptyRowsSkipped", emptySkipped), EngineCategory);
        if (!string.IsNullOrEmpty(stopReason)) _logger.Info(Loc.T("log.noMorePages", stopReason), EngineCategory);
    }

    /// <summary>Advances once, retrying a page-action failure up to the configured retry count before giving up.</summary>
    private async Task<AdvanceStep> AdvanceWithRetriesAsync(ScrapeJob job, ExtractionDefinition extraction, PaginationDefinition pagination, int pageNumber, int startIndex,
        string? previousSignature, int rowsBefore, IProgress<ScrapeProgress>? progress, ScrapeResult result, CancellationToken ct)
    {
        // MaxRetries is the number of extra attempts, so up to MaxRetries + 1 advances are made. A
        // negative setting is treated as zero retries.
        var attempts = Math.Max(0, _settings.MaxRetries);
        for (var attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var step = await AdvanceAsync(job, extraction, pagination, pageNumber, startIndex, previousSignature, rowsBefore, progress, result, ct).ConfigureAwait(false);
            // Only Failed is retried. Finished means the site has no further page, and retrying
            // would not change that.
            if (step.Outcome != AdvanceOutcome.Failed) return step;
            if (attempt >= attempts)
            {
                // A failure reason is set only after the last retry, so the stop log always names
                // a cause.
                if (step.Reason is null)
                    step.Reason = pagination.IsScrollMode ? Loc.T("log.reason.noNewRows") : Loc.T("log.reason.noNextButton");
                return step;
            }

            _logger.Warn(Loc.T("log.retrying", attempt + 1, attempts), EngineCategory);
            // The same delay as a normal page change is used between retries, so retries keep the
            // configured pacing.
            await DelayAsync(NextPageDelayMs(job), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Performs one advance: a click, a URL change, a scroll, or a "Load more" click.</summary>
    private async Task<AdvanceStep> AdvanceAsync(ScrapeJob job, ExtractionDefinition extraction, PaginationDefinition pagination, int pageNumber, int startIndex,
        string? previousSignature, int rowsBefore, IProgress<ScrapeProgress>? progress, ScrapeResult result, CancellationToken ct)
    {
        switch (pagination.Mode)
        {
            case PaginationMode.ClickNext:
                return await AdvanceByClickAsync(extraction, pagination, pageNumber, startIndex, previousSignature, progress, job, result, ct).ConfigureAwait(false);

            case PaginationMode.UrlPattern:
                return await AdvanceByUrlAsync(job, extraction, pagination, pageNumber, progress, result, ct).ConfigureAwait(false);

            case PaginationMode.InfiniteScroll:
            case PaginationMode.ScrollContainer:
                return await AdvanceByScrollAsync(extraction, pagination, rowsBefore, ct).ConfigureAwait(false);

            case PaginationMode.LoadMoreButton:
                return await AdvanceByLoadMoreAsync(extraction, pagination, rowsBefore, ct).ConfigureAwait(false);

            default:
                return new AdvanceStep { Outcome = AdvanceOutcome.Finished };
        }
    }

    private async Task<AdvanceStep> AdvanceByClickAsync(ExtractionDefinition extraction, PaginationDefinition pagination, int pageNumber, int startIndex,
        string? previousSignature, IProgress<ScrapeProgress>? progress, ScrapeJob job, ScrapeResult result, CancellationToken ct)
    {
        // An end marker is checked before the next button because some sites keep a visible but
        // inert next control on the last page.
        if (await ExistsAsync(pagination.EndSelector, ct).ConfigureAwait(false)) return Finished(Loc.T("log.reason.endSelector"));

        if (string.IsNullOrWhiteSpace(pagination.NextSelector)) return Finished(Loc.T("log.reason.noNextButton"));

        var outcome = await RunDomAsync<ActionResult>(DomRuntime.ClickNext(pagination.NextSelector!), ct).ConfigureAwait(false);
        // A null reply means the script could not run or be parsed, which counts as a transient
        // failure and may be retried. A missing or disabled control is a definite end.
        if (outcome is null) return new() { Outcome = AdvanceOutcome.Failed };
        if (!outcome.Ok || !outcome.Found || outcome.Disabled)
        {
            _logger.Debug(Loc.T("log.actionClickFailed", pagination.NextSelector), EngineCategory);
            return Finished(Loc.T("log.reason.noNextButton"));
        }
        _logger.Debug(Loc.T("log.actionClick", pagination.NextSelector), EngineCategory);

        Report(progress, job, result.Records.Count, pageNumber + 1, Loc.T("run.status.nextPage", pageNumber + 1));

        // The returned extract may be null when the page never changed before the timeout. The
        // advance still counts as made, so the caller extracts normally, and the fingerprint check
        // plus the stall counter end a stuck pager.
        var prefetched = await WaitForNewContentAsync(extraction, previousSignature, pageNumber + 1, startIndex, ct).ConfigureAwait(false);
        if (prefetched is null) _logger.Debug(Loc.T("log.selectorMissing", extraction.RowSelector), EngineCategory);

        return new() { Outcome = AdvanceOutcome.Advanced, Prefetched = prefetched };
    }

    private async Task<AdvanceStep> AdvanceByUrlAsync(ScrapeJob job, ExtractionDefinition extraction, PaginationDefinition pagination, int pageNumber,
        IProgress<ScrapeProgress>? progress, ScrapeResult result, CancellationToken ct)
    {
        // A zero step is treated as 1 so successive pages never compute the same number. Negative
        // steps are kept as they are.
        var step = pagination.PageStep == 0 ? 1 : pagination.PageStep;
        // pageNumber is the page just done, counted from 1. With StartPage 0 and step 1, page 1
        // leads to 1; with StartPage 1 and step 10, page 2 leads to 21.
        var nextPage = pagination.StartPage + pageNumber * step;
        string url;

        if (string.IsNullOrWhiteSpace(pagination.UrlPattern) && !string.IsNullOrWhiteSpace(pagination.PageParameter))
        {
            var startUrl = ResolveStartUrl(job);
            if (string.IsNullOrWhiteSpace(startUrl)) return Finished(Loc.T("log.reason.noNextButton"));
            url = UrlQuery.SetParameter(startUrl!, pagination.PageParameter!, nextPage);
        }
        else
        {
            // When no pattern is set, the current URL is used as the pattern. It only yields a new
            // address if that URL itself contains a "{page}" token.
            var pattern = string.IsNullOrWhiteSpace(pagination.UrlPattern) ? SafeCurrentUrl : pagination.UrlPattern!;
            if (string.IsNullOrWhiteSpace(pattern)) return Finished(Loc.T("log.reason.noNextButton"));
            url = pattern.Replace("{page}", nextPage.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }

        url = ApplyInputPlaceholders(url, job);

        Report(progress, job, result.Records.Count, pageNumber + 1, Loc.T("run.status.nextPage", pageNumber + 1));
        // Only a navigation exception counts as failure; a load timeout still proceeds.
        if (!await NavigateAsync(url, ct).ConfigureAwait(false)) return new() { Outcome = AdvanceOutcome.Failed };

        await PrepareDocumentAsync(logInjection: false, ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(extraction.WaitForSelector))
            await WaitForSelectorAsync(extraction.WaitForSelector!, SelectorTimeoutMs, ct).ConfigureAwait(false);

        return new() { Outcome = AdvanceOutcome.Advanced };
    }

    private async Task<AdvanceStep> AdvanceByScrollAsync(ExtractionDefinition extraction, PaginationDefinition pagination, int rowsBefore, CancellationToken ct)
    {
        var containerSelector = pagination.Mode == PaginationMode.ScrollContainer ? pagination.ContainerSelector : null;
        var outcome = await RunDomAsync<ScrollResult>(DomRuntime.ScrollStep(containerSelector, extraction.RowSelector, ScrollPixels), ct).ConfigureAwait(false);
        // A failed scroll script is retryable. Missing fields in a successful reply are handled by
        // the row-count fallback below.
        if (outcome is not { Ok: true }) return new() { Outcome = AdvanceOutcome.Failed };

        // Give lazy-loaded rows a moment to be inserted, then look again before extracting.
        await DelayAsync(ScrollPauseMs(pagination), ct).ConfigureAwait(false);

        var count = outcome.Rows;
        var info = await PageInfoAsync(extraction.RowSelector, ct).ConfigureAwait(false);
        // The larger of the scroll script's count and a fresh count taken after the pause is used,
        // because lazily inserted rows may only appear after the scroll returned.
        if (info is not null && info.Count > count) count = info.Count;

        _logger.Debug(Loc.T("log.scrolled", (long)outcome.Height, count), EngineCategory);
        // A negative count is replaced by the count before the advance, which the caller reads as
        // "no growth".
        return new() { Outcome = AdvanceOutcome.Advanced, RowCount = count >= 0 ? count : rowsBefore };
    }

    private async Task<AdvanceStep> AdvanceByLoadMoreAsync(ExtractionDefinition extraction, PaginationDefinition pagination, int rowsBefore, CancellationToken ct)
    {
        if (await ExistsAsync(pagination.EndSelector, ct).ConfigureAwait(false)) return Finished(Loc.T("log.reason.endSelector"));

        if (string.IsNullOrWhiteSpace(pagination.NextSelector)) return Finished(Loc.T("log.reason.noNextButton"));

        var outcome = await RunDomAsync<ActionResult>(DomRuntime.ClickNext(pagination.NextSelector!), ct).ConfigureAwait(false);
        if (outcome is null) return new() { Outcome = AdvanceOutcome.Failed };
        if (!outcome.Ok || !outcome.Found || outcome.Disabled)
        {
            _logger.Debug(Loc.T("log.actionClickFailed", pagination.NextSelector), EngineCategory);
            return Finished(Loc.T("log.reason.noNextButton"));
        }
        _logger.Debug(Loc.T("log.actionClick", pagination.NextSelector), EngineCategory);

        await DelayAsync(ScrollPauseMs(pagination), ct).ConfigureAwait(false);
        var info = await PageInfoAsync(extraction.RowSelector, ct).ConfigureAwait(false);
        // A missing page-info reply falls back to the previous row count, so the advance does not
        // look like growth.
        return new() { Outcome = AdvanceOutcome.Advanced, RowCount = info?.Count ?? rowsBefore };
    }

    private static AdvanceStep Finished(string? reason) => new() { Outcome = AdvanceOutcome.Finished, Reason = reason };

    /// <summary>
    /// Waits for a click-next page change. A click substitutes the following page for the current one — often under an unchanged URL —
    /// so this waits until the document is complete, holds rows, AND its leading fingerprint differs from the previous page. The
    /// fingerprint is what stops a stuck "next" control from re-extracting the same rows.
    /// </summary>
    private async Task<ExtractResult?> WaitForNewContentAsync(ExtractionDefinition extraction, string? previousSignature, int pageNumber, int startIndex, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(SelectorTimeoutMs);

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            await EnsureRuntimeAsync(false, ct).ConfigureAwait(false);

            var info = await PageInfoAsync(extraction.RowSelector, ct).ConfigureAwait(false);
            if (info is { IsComplete: true })
            {
                // readyState "complete" alone is too early for sites that render rows from their own scripts, so also
                // require at least one row before accepting the page; otherwise keep polling until the deadline.
                var extract = await ExtractAsync(extraction, 0, pageNumber, startIndex, ct).ConfigureAwait(false);
                // A page is accepted only when it is complete, holds at least one row, and its
                // first row differs from the last page's. With no earlier signature, any non-empty
                // page is accepted.
                if (extract is { Ok: true, Rows.Count: > 0 } && (previousSignature is null || !string.Equals(FirstRowSignature(extract), previousSignature, StringComparison.Ordinal)))
                {
                    return extract;
                }
            }

            // The deadline is checked after an attempt, so at least one check is always made even
            // with a zero timeout.
            if (DateTime.UtcNow >= deadline) return null;
            await DelayAsync(PollIntervalMs, ct).ConfigureAwait(false);
        }
    }

    private async Task RunActionsAsync(IReadOnlyList<PageActionDefinition> actions, IDictionary<string, string> substitutions, CancellationToken ct)
    {
        foreach (var action in actions)
        {
            ct.ThrowIfCancellationRequested();
            if (action is null) continue;
            await RunActionAsync(action, substitutions, ct).ConfigureAwait(false);
        }
    }

    private async Task RunActionAsync(PageActionDefinition action, IDictionary<string, string> substitutions, CancellationToken ct)
    {
        switch (action.Kind)
        {
            case PageActionKind.Wait:
                // Wait actions sleep for their own delay only and never add the app-level action
                // pause.
                await DelayAsync(Math.Max(0, action.DelayMs), ct).ConfigureAwait(false);
                return; // a wait carries no selector to report on

            case PageActionKind.WaitForSelector:
                var selector = Substitute(action.Selector, substitutions);
                if (string.IsNullOrWhiteSpace(selector)) return;

                // A positive per-action timeout overrides the global selector timeout.
                var timeout = action.TimeoutMs > 0 ? action.TimeoutMs : SelectorTimeoutMs;
                if (await WaitForSelectorAsync(selector, timeout, ct).ConfigureAwait(false))
                {
                    _logger.Debug(Loc.T("log.selectorFound", selector), EngineCategory);
                }
                else
                {
                    _logger.Warn(Loc.T("log.selectorMissing", selector), EngineCategory);
                    RequireOptional(action, selector);
                }
                return;

            case PageActionKind.Navigate:
                var target = AddSchemeIfMissing(Substitute(action.Value, substitutions) ?? string.Empty);
                if (string.IsNullOrWhiteSpace(target)) return;
                await NavigateAsync(target, ct).ConfigureAwait(false);
                await PrepareDocumentAsync(logInjection: false, ct).ConfigureAwait(false);
                break;

            default:
                var outcome = await RunDomAsync<ActionResult>(DomRuntime.RunAction(action, substitutions), ct).ConfigureAwait(false);
                LogActionResult(action, outcome);
                var hasSelector = !string.IsNullOrWhiteSpace(action.Selector);
                // An action with a selector must also find its element; a non-optional action that
                // misses throws and fails the run.
                if (outcome is null || !outcome.Ok || (hasSelector && !outcome.Found)) RequireOptional(action, action.Selector ?? string.Empty);
                break;
        }

        // The app-level pause is used only when the action sets no positive delay of its own. Wait
        // and WaitForSelector return early and skip it.
        var delay = action.DelayMs > 0 ? action.DelayMs : _settings.ActionDelayMs;
        await DelayAsync(Math.Max(0, delay), ct).ConfigureAwait(false);
    }

    private void LogActionResult(PageActionDefinition action, ActionResult? result)
    {
        var target = action.Selector ?? string.Empty;
        var succeeded = result is { Ok: true, Found: true };
        switch (action.Kind)
        {
            case PageActionKind.Click:
                if (succeeded) _logger.Debug(Loc.T("log.actionClick", target), EngineCategory);
                else _logger.Debug(Loc.T("log.actionClickFailed", target), EngineCategory);
                break;
            case PageActionKind.Type:
                if (succeeded) _logger.Debug(Loc.T("log.actionType", target), EngineCategory);
                break;
            case PageActionKind.Remove:
                if (succeeded) _logger.Debug(Loc.T("log.actionRemove", result!.Count, target), EngineCategory);
                break;
            default:
                if (!string.IsNullOrEmpty(action.Description)) _logger.Trace(Loc.TOrLiteral(action.Description!), EngineCategory);
                break;
        }
    }

    private static void RequireOptional(PageActionDefinition action, string selector)
    {
        if (!action.Optional) throw new InvalidOperationException($"Required page step '{action.Kind}' failed for selector '{selector}'.");
    }

    // ------------------------------------------------------------------ browser glue

    /// <summary>Navigates and logs the outcome; returns false only when the navigation itself failed.</summary>
    private async Task<bool> NavigateAsync(string url, CancellationToken ct)
    {
        _logger.Info(Loc.T("log.navigating", url), BrowserCategory);
        try
        {
            var loaded = await _browser.NavigateAsync(url, _settings.PageLoadTimeoutMs, ct).ConfigureAwait(false);
            if (loaded) _logger.Debug(Loc.T("log.navigated", SafeCurrentUrl), BrowserCategory);
            else _logger.Warn(Loc.T("log.navigationTimeout", _settings.PageLoadTimeoutMs), BrowserCategory);
            // A load timeout still returns true; the page may be usable, and only a thrown
            // navigation error counts as failure.
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.Error(Loc.T("error.navigationFailed", url), exception, BrowserCategory);
            return false;
        }
    }

    private async Task PrepareDocumentAsync(bool logInjection, CancellationToken ct)
    {
        await EnsureRuntimeAsync(logInjection, ct).ConfigureAwait(false);

        // Banner dismissal runs after the runtime is injected because it executes through the
        // runtime.
        if (!_settings.AutoDismissBanners) return;

        var outcome = await RunDomAsync<ActionResult>(DomRuntime.DismissBanners(), ct).ConfigureAwait(false);
        if (outcome?.Ok == true && outcome.Count > 0)
            _logger.Debug(Loc.T("log.actionRemove", outcome.Count, "consent"), EngineCategory);
    }

    private async Task EnsureRuntimeAsync(bool logInjection, CancellationToken ct)
    {
        try
        {
            await _browser.EnsureRuntimeAsync(ct).ConfigureAwait(false);
            if (logInjection) _logger.Debug(Loc.T("log.runtimeInjected"), BrowserCategory);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // The runtime is re-asserted before every pass; a momentary failure here is not fatal on its own.
            _logger.Warn(Loc.T("error.unexpected", exception.Message), BrowserCategory);
        }
    }

    private async Task<ExtractResult?> ExtractAsync(ExtractionDefinition extraction, int skipFirst, int pageNumber, int startIndex, CancellationToken ct)
    {
        var script = DomRuntime.Extract(extraction, Math.Max(0, skipFirst), pageNumber, Math.Max(0, startIndex));
        return await RunDomAsync<ExtractResult>(script, ct).ConfigureAwait(false);
    }

    private Task<PageInfoResult?> PageInfoAsync(string rowSelector, CancellationToken ct)
        => RunDomAsync<PageInfoResult>(DomRuntime.PageInfo(rowSelector), ct);

    private async Task<bool> ExistsAsync(string? selector, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(selector)) return false;
        var raw = await ExecuteScriptAsync(DomRuntime.Exists(selector!), ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw)) return false;

        var parsed = DomRuntime.Parse<ActionResult>(raw);
        if (parsed is not null) return parsed.Ok && (parsed.Found || parsed.Count > 0);
        // Replies that are not structured are read as a plain, possibly quoted, boolean; anything
        // else counts as absent.
        return bool.TryParse(raw.Trim().Trim('"'), out var flag) && flag;
    }

    private async Task<bool> WaitForSelectorAsync(string selector, int timeoutMs, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMs));
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (await ExistsAsync(selector, ct).ConfigureAwait(false)) return true;
            if (DateTime.UtcNow >= deadline) return false;
            await DelayAsync(PollIntervalMs, ct).ConfigureAwait(false);
        }
    }

    /// <summary>True when the template says the session is active, false when it says it is not, null when no selectors are configured.</summary>
    private async Task<bool?> IsSignedInAsync(LoginDefinition login, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(login.SignedInSelector))
        {
            return await ExistsAsync(login.SignedInSelector, ct).ConfigureAwait(false);
        }
        if (!string.IsNullOrWhiteSpace(login.SignedOutSelector))
        {
            return !await ExistsAsync(login.SignedOutSelector, ct).ConfigureAwait(false);
        }
        return null;
    }

    private async Task<T?> RunDomAsync<T>(string script, CancellationToken ct) where T : DomResult
    {
        // An empty script yields null without calling the browser, and callers treat that like a
        // failed reply.
        if (string.IsNullOrEmpty(script)) return null;

        var raw = await ExecuteScriptAsync(script, ct).ConfigureAwait(false);
        if (raw is null) return null;

        var parsed = DomRuntime.Parse<T>(raw);
        if (parsed is not null && !parsed.Ok && !string.IsNullOrEmpty(parsed.Error))
            _logger.Debug(parsed.Error!, BrowserCategory);

        return parsed;
    }

    /// <summary>Runs a script through the session and swallows transport failures (timeouts, non-serializable results) into a null reply.</summary>
    private async Task<string?> ExecuteScriptAsync(string script, CancellationToken ct)
    {
        try
        {
            return await _browser.ExecuteScriptAsync(script, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.Debug($"{exception.GetType().Name}: {exception.Message}", BrowserCategory);
            return null;
        }
    }

    // ------------------------------------------------------------------ records, de-duplication, waits

    /// <summary>Returns immediately for non-positive delays; otherwise waits, propagating cancellation.</summary>
    private static Task DelayAsync(int milliseconds, CancellationToken ct)
        => milliseconds <= 0 ? Task.CompletedTask : Task.Delay(milliseconds, ct);

    private static ScrapedRecord BuildRecord(IReadOnlyDictionary<string, object?> row, int pageNumber, int index)
    {
        var record = new ScrapedRecord { Index = index, PageNumber = pageNumber };
        if (row is not null)
        {
            foreach (var entry in row)
            {
                // JSON elements from the script are converted to CLR values so that formatting and
                // fingerprints use plain types. A repeated key overwrites the earlier value.
                record.Values[entry.Key] = entry.Value switch
                {
                    global::System.Text.Json.JsonElement element => Json.ToClr(element),
                    var other => other
                };
            }
        }
        return record;
    }

    /// <summary>Raises <see cref="RecordCollected"/> with the already-built row; a throwing subscriber must not abort the run.</summary>
    private void RaiseRecordCollected(ScrapedRecord record)
    {
        try
        {
            RecordCollected?.Invoke(this, record);
        }
        catch (Exception exception)
        {
            _logger.Debug($"{exception.GetType().Name}: {exception.Message}", EngineCategory);
        }
    }

    /// <summary>
    /// Builds the row identity used for de-duplication: a non-empty declared key column wins, otherwise a deterministic fingerprint of
    /// the whole row. A row that overlaps the previous page is therefore never counted twice.
    /// </summary>
    private static string BuildDedupeKey(ScrapedRecord record, string? dedupeField)
    {
        if (!string.IsNullOrWhiteSpace(dedupeField))
        {
            // A declared key column takes over identity only when it has text; empty key cells
            // fall back to the whole-row fingerprint, so they do not all collapse into one.
            var text = record.GetText(dedupeField!);
            // The "k:" and "h:" prefixes keep a key column's text from ever matching a fingerprint
            // string.
            if (!string.IsNullOrWhiteSpace(text)) return "k:" + text;
        }
        return "h:" + Fingerprint(record.Values);
    }

    /// <summary>Signature of the first extracted row, or null when there is none.</summary>
    private static string? FirstRowSignature(ExtractResult? extract)
        => extract is not { Rows.Count: > 0 } ? null : Fingerprint(extract.Rows[0]);

    /// <summary>Stable fingerprint of a row's keys and values, independent of key order.</summary>
    private static string Fingerprint(IDictionary<string, object?> values)
    {
        // An empty row fingerprints as an empty string, so every empty row shares one "h:" key and
        // only the first is kept when empty rows are not skipped.
        if (values is null || values.Count == 0) return string.Empty;

        var keys = new List<string>(values.Keys);
        keys.Sort(StringComparer.Ordinal); // order of the values dictionary must not change the fingerprint

        var builder = new System.Text.StringBuilder();
        foreach (var key in keys)
        {
            // Separator characters after each key and value keep different splits apart; "ab"+"c"
            // and "a"+"bc" hash differently.
            builder.Append(key).Append(KeySeparator);
            builder.Append(ValueFormatter.ToText(values[key])).Append(ValueSeparator);
        }
        return Fnv1A(builder.ToString());
    }

    /// <summary>FNV-1A over UTF-16 code units — deterministic across processes and runs, unlike string.GetHashCode.</summary>
    private static string Fnv1A(string text)
    {
        const ulong offset = 14695981039346656037UL;
        const ulong prime = 1099511628211UL;

        var hash = offset;
        foreach (var ch in text)
        {
            // Each UTF-16 code unit is hashed as two bytes, low then high, so characters that
            // share a low byte still produce different hashes. For 'A' (0x0041) the steps are XOR
            // 0x41, multiply, XOR 0x00, multiply.
            hash ^= (byte)(ch & 0xFF);
            hash *= prime;
            hash ^= (byte)(ch >> 8);
            hash *= prime;
        }
        // Formatted as exactly 16 lowercase hex digits with leading zeros, so equal rows always
        // yield identical key strings.
        return hash.ToString("x16", CultureInfo.InvariantCulture);
    }

    private static bool HasCredentials(ScrapeJob job) => !string.IsNullOrEmpty(job.Username) || !string.IsNullOrEmpty(job.Password);

    /// <summary>Credential and value placeholders substituted into login and page-action steps ("{username}", "{input:price_min}").</summary>
    private static Dictionary<string, string> BuildSubstitutions(ScrapeJob job)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["username"] = job.Username ?? string.Empty,
            ["password"] = job.Password ?? string.Empty,
            ["value"] = job.StartValue ?? string.Empty
        };
        foreach (var input in job.Inputs)
        {
            // Each input can be reached as "{input:key}" and as "{key}", but the short form never
            // overrides username, password or value.
            dict["input:" + input.Key] = input.Value ?? string.Empty;
            if (!dict.ContainsKey(input.Key)) dict[input.Key] = input.Value ?? string.Empty;
        }
        return dict;
    }

    private static string? Substitute(string? text, IDictionary<string, string>? substitutions)
    {
        if (string.IsNullOrEmpty(text) || substitutions is null || substitutions.Count == 0) return text;
        var result = text;
        // Replacement goes one key at a time, so a substituted value that contains another
        // placeholder may be expanded again by a later key.
        foreach (var pair in substitutions) result = result.Replace("{" + pair.Key + "}", pair.Value, StringComparison.Ordinal);
        return result;
    }

    private static string? ApplyInputPlaceholders(string? text, ScrapeJob job)
    {
        // A cheap check for "{input:" avoids running the regex on most URLs. The check ignores
        // case, but the regex needs exact lower case, so other casings are left as they are.
        if (string.IsNullOrEmpty(text) || text.IndexOf("{input:", StringComparison.OrdinalIgnoreCase) < 0) return text;
        return InputPlaceholder.Replace(text, match =>
        {
            var raw = match.Groups["key"].Value.Trim();
            var value = job.GetInput(raw);
            // Input values are escaped for use in a URL, so this is only suitable for URLs, not
            // for selectors or typed text.
            return Uri.EscapeDataString(value);
        });
    }

    private static string AddSchemeIfMissing(string value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0) return string.Empty;
        if (trimmed.Contains("://", StringComparison.Ordinal)) return trimmed;
        // Protocol-relative addresses ("//host/path") get an "https:" prefix.
        if (trimmed.StartsWith("//", StringComparison.Ordinal)) return "https:" + trimmed;
        return trimmed.IndexOf('.') > 0 && !trimmed.Contains(' ') ? "https://" + trimmed : trimmed;
    }

    private int SelectorTimeoutMs => _settings.SelectorTimeoutMs > 0 ? _settings.SelectorTimeoutMs : DefaultSelectorTimeoutMs;

    /// <summary>
    /// A scroll covers about two viewport heights and never less than 600 pixels. A height of 900
    /// gives 1800; an unset height gives 1600.
    /// </summary>
    private int ScrollPixels => _settings.BrowserHeight > 0 ? Math.Max(600, _settings.BrowserHeight * 2) : 1600;

    private int ScrollPauseMs(PaginationDefinition pagination)
        => pagination.ScrollPauseMs > 0 ? pagination.ScrollPauseMs : Math.Max(100, _settings.ScrollPauseMs);

    private int NextPageDelayMs(ScrapeJob job)
    {
        // A per-job override wins over all delay settings, with negative values treated as zero.
        if (job.PageDelayMsOverride is { } forced) return Math.Max(0, forced);

        var min = Math.Max(0, _settings.MinPageDelayMs);
        // A max below the min is raised to the min, so a misordered range gives a fixed delay
        // rather than an exception.
        var max = Math.Max(min, _settings.MaxPageDelayMs);
        if (!_settings.RandomizeDelays || max == min) return min;

        // Next's upper bound is exclusive, so +1 makes max reachable. A min of 500 and max of 1500
        // gives 500 to 1500 inclusive. The lock matters because Random is not thread-safe.
        lock (_random) return _random.Next(min, max + 1);
    }

    private string SafeCurrentUrl { get { try { return _browser.CurrentUrl ?? string.Empty; } catch (Exception) { return string.Empty; } } }

    private void Report(IProgress<ScrapeProgress>? progress, ScrapeJob job, int recordCount, int pageNumber, string? message)
    {
        progress?.Report(new ScrapeProgress
        {
            RecordCount = recordCount,
            TargetRecords = job.HasRecordLimit ? job.MaxRecords : null,
            PageNumber = pageNumber,
            CurrentUrl = SafeCurrentUrl,
            Message = message
        });
    }

    private static void Finish(ScrapeResult result)
    {
        result.FinishedUtc = DateTime.UtcNow;
        result.Duration = result.FinishedUtc - result.StartedUtc;
        // The clock can move backwards between start and finish, so a negative duration is clamped
        // to zero.
        if (result.Duration < TimeSpan.Zero) result.Duration = TimeSpan.Zero;
    }

    /// <summary>What a single advance achieved.</summary>
    private enum AdvanceOutcome { Advanced, Finished, Failed }

    /// <summary>Result of one advance: what happened, why there was nothing more to do, and any rows already extracted while settling.</summary>
    private sealed class AdvanceStep
    {
        public AdvanceOutcome Outcome { get; set; }
        public string? Reason { get; set; }
        public ExtractResult? Prefetched { get; set; }
        /// <summary>Rows in the document after the advance; <c>-1</c> means unknown, which callers treat as unchanged.</summary>
        public int RowCount { get; set; } = -1;
    }
}
