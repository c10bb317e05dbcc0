using System.Text.Json.Serialization;

namespace WinScraper.Core.Models;

/// <summary>
/// How to authenticate with a site, driven entirely by the template.
/// The operator supplies credentials at run time; none are stored in the template or on disk.
/// </summary>
public sealed class LoginDefinition
{
    /// <summary>URL of the login page.</summary>
    public string LoginUrl { get; set; } = string.Empty;

    /// <summary>Steps executed on the login page: Type into fields, Click the buttons.</summary>
    public List<PageActionDefinition> Steps { get; set; } = new();

    /// <summary>Element that is present only while <b>signed out</b> - the login form.</summary>
    public string? SignedOutSelector { get; set; }

    /// <summary>Element that is present only while <b>signed in</b>. This is the positive indicator;
    /// absence of the login form alone is not proof of success.</summary>
    public string? SignedInSelector { get; set; }

    /// <summary>Settle delay after login (milliseconds).</summary>
    public int SettleMs { get; set; } = 4000;

    /// <summary>When true, the browser stays visible so the operator may complete an OTP/captcha
    /// step manually, after which the run resumes automatically.</summary>
    public bool AllowManualCompletion { get; set; } = true;
}

/// <summary>
/// What to read from the page. One definition, used identically for every template.
/// </summary>
public sealed class ExtractionDefinition
{
    /// <summary>Row selector. Empty = the whole document is one row.</summary>
    public string RowSelector { get; set; } = string.Empty;

    /// <summary>Rows matching any of these are skipped (e.g. page footers that sit in the same markup).</summary>
    public List<string> ExcludeRowSelectors { get; set; } = new();

    /// <summary>One entry per output column, in output order.</summary>
    public List<FieldDefinition> Fields { get; set; } = new();

    /// <summary>Steps executed once, after the first page has loaded. A URL parameter covers the common case; these are for the rest (choosing the record type, or clicking through to a record).</summary>
    public List<PageActionDefinition> PreActions { get; set; } = new();

    /// <summary>Steps executed after <b>every</b> page loads, before anything is read - dismissing a
    /// cookie banner, for instance.</summary>
    public List<PageActionDefinition> PerPageActions { get; set; } = new();

    /// <summary>Rows where every column is empty are dropped.</summary>
    public bool SkipEmptyRows { get; set; } = true;

    /// <summary>How pagination is configured - see <see cref="PaginationDefinition"/>.</summary>
    public PaginationDefinition Pagination { get; set; } = new();

    /// <summary>Milliseconds to wait for <see cref="WaitForSelector"/> before reading anyway.</summary>
    public int WaitForTimeoutMs { get; set; } = 20000;

    /// <summary>URL of the first results page. May contain {start} and {limit}.</summary>
    public string? UrlTemplate { get; set; }

    /// <summary>CSS selector the browser waits for. Defaults to the row selector.</summary>
    public string? WaitForSelector { get; set; }

    /// <summary>A column whose value is unique per record, for skipping duplicates that appear on consecutive pages. Empty = no de-duplication.</summary>
    public string? DedupeKeyField { get; set; }
}

/// <summary>
/// One output column and exactly where its value comes from.
/// Every value is an extracted capture; static values come from user input.
/// </summary>
public sealed class FieldDefinition
{
    /// <summary>Output column name. Every cell is either an extraction/user value or an explicit manual entry. No hidden defaults.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>CSS selector, first match wins. Empty = the row element itself.</summary>
    public string? Selector { get; set; }

    /// <summary>Extra selectors tried in order if <see cref="Selector"/> misses - covers sites that wrap a value in an optional link or drop an element out of another element.</summary>
    public List<string> FallbackSelectors { get; set; } = new();

    /// <summary>What to take from the matched element. Text means what a reader sees, not the markup.</summary>
    public FieldValueKind Value { get; set; }

    /// <summary>For <see cref="FieldValueKind.Attribute"/> - e.g. "title" on an <abbr>.</summary>
    public string? Attribute { get; set; }

    /// <summary>For <see cref="FieldValueKind.Constant"/> - the fixed text.</summary>
    public string? Constant { get; set; }

    /// <summary>Capture every match instead of the first.</summary>
    public bool Multiple { get; set; }

    /// <summary>For multiple matches - take only the Nth element.</summary>
    public int Index { get; set; } = 0;

    /// <summary>Join separator for multiple matches (ASCII only - templates must stay encoding-safe).</summary>
    public string? JoinWith { get; set; }

    /// <summary>Regex run over the text. First capture group is used when present.</summary>
    public string? Regex { get; set; }

    /// <summary>Which capture group to use when <see cref="Regex"/> has several.</summary>
    public int RegexGroup { get; set; } = 1;

    /// <summary>Collapse whitespace and trim. On by default; turn off only to preserve formatting.</summary>
    public bool Normalize { get; set; } = true;

    /// <summary>Comma-separated CSS selectors of child elements to remove first (e.g. "script,style").</summary>
    public string? Strip { get; set; }

    /// <summary>Base URL used to absolutize relative links.</summary>
    public string? UrlBase { get; set; }

    /// <summary>Sub-fields of an object-shaped field. <b>Each child is one column the grid and CSV
    /// show</b>; the JSON export nests them. A child is reached with the object's
    /// <see cref="Selector"/> as context - see <see cref="ChildSelector"/>.</summary>
    public List<FieldDefinition> Children { get; set; } = new();

    /// <summary>Selector for a child capture, evaluated inside the element the parent already matched
    /// rather than from the document root.</summary>
    public string? ChildSelector { get; set; }

    /// <summary>Display text of this field - the column it yields.</summary>
    public override string ToString() => Name;
}

/// <summary>How the next page is reached - or that the whole table is already on one page.</summary>
public sealed class PaginationDefinition
{
    /// <summary>
    /// Mode defaults to the first enum member when the JSON omits it.
    /// </summary>
    public PaginationMode Mode { get; set; }

    /// <summary>For <see cref="PaginationMode.UrlParameter"/> - the page parameter name (omit for "no pages").</summary>
    public string? PageParameter { get; set; }

    /// <summary>First page number (default 1).</summary>
    public int StartPage { get; set; } = 1;

    /// <summary>Step between pages (default 1).</summary>
    public int PageStep { get; set; } = 1;

    /// <summary>Hard cap on pages visited, so a template can never loop forever.</summary>
    public int MaxPages { get; set; } = 200;

    /// <summary>CSS selector of the NEXT page link/button.</summary>
    public string? NextSelector { get; set; }

    /// <summary>Element that appears after the last page - visiting it stops the run.</summary>
    public string? EndSelector { get; set; }

    /// <summary>Milliseconds to wait after scrolling before reading again.</summary>
    public int ScrollPauseMs { get; set; } = 800;

    /// <summary>Consecutive rounds with no new record before an infinite-scroll run gives up.</summary>
    public int StableRounds { get; set; } = 3;

    /// <summary>Element that scrolls (empty = the window). For <see cref="PaginationMode.ScrollContainer"/>.</summary>
    public string? ContainerSelector { get; set; }

    /// <summary>
    /// UrlPattern has no documented use here and is carried through serialization as is.
    /// </summary>
    public string? UrlPattern { get; set; }

    /// <summary>
    /// True when new records arrive by scrolling the same page rather than by navigating to another URL.
    /// </summary>
    [JsonIgnore]
    public bool IsScrollMode => Mode is PaginationMode.InfiniteScroll
        or PaginationMode.ScrollContainer or PaginationMode.LoadMoreButton;
}

/// <summary>A single step run inside the browser, in order.</summary>
public sealed class PageActionDefinition
{
    /// <summary>
    /// Steps run in list order; Kind decides how Selector and Value are interpreted.
    /// </summary>
    public PageActionKind Kind { get; set; }
    public string? Selector { get; set; }

    /// <summary>
    /// Value is the text to type or an argument for the step, depending on Kind.
    /// </summary>
    public string? Value { get; set; }
    /// <summary>
    /// DelayMs is the pause after the step, and TimeoutMs is how long to wait for its selector;
    /// both are in milliseconds.
    /// </summary>
    public int DelayMs { get; set; } = 500;
    public int TimeoutMs { get; set; } = 10000;

    /// <summary>When true a missing selector is skipped rather than failing the run - the right default for UI the operator may not be using.</summary>
    public bool Optional { get; set; } = true;
    /// <summary>
    /// Description is free text for logs and the editor and has no effect on how the step runs.
    /// </summary>
    public string? Description { get; set; }
}
