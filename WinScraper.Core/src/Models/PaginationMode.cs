namespace WinScraper.Core.Models;

/// <summary>How the scraper moves from one page of results to the next.</summary>
public enum PaginationMode
{
    /// <summary>
    /// None scrapes only the first page.
    /// </summary>
    None,
    /// <summary>
    /// ClickNext and LoadMoreButton both click a control, but LoadMoreButton stays on the same
    /// page.
    /// </summary>
    ClickNext,
    InfiniteScroll,
    ScrollContainer,
    UrlPattern,
    LoadMoreButton
}
