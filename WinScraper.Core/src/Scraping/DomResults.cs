namespace WinScraper.Core.Scraping;

// Replies of the page runtime (winscraper-runtime.js), read by DomRuntime.Parse. Property names
// match the runtime's camelCase fields without regard to case.

/// <summary>Fields every runtime reply carries.</summary>
public class DomResult
{
    public bool Ok { get; set; }

    /// <summary>What went wrong inside the page, when <see cref="Ok"/> is false.</summary>
    public string? Error { get; set; }
}

/// <summary>Rows read by <c>extract</c>.</summary>
public sealed class ExtractResult : DomResult
{
    /// <summary>One column name to value map per row returned by this call.</summary>
    public List<Dictionary<string, object?>> Rows { get; set; } = new();

    /// <summary>Rows the row selector matches in the whole document.</summary>
    public int Total { get; set; }
}

/// <summary>Reply of <c>action</c>, <c>exists</c>, <c>clickNext</c> and <c>dismiss</c>.</summary>
public sealed class ActionResult : DomResult
{
    public bool Found { get; set; }

    /// <summary>The control was there but disabled, so it was not used.</summary>
    public bool Disabled { get; set; }

    /// <summary>Elements matched (or removed).</summary>
    public int Count { get; set; }
}

/// <summary>Reply of <c>scroll</c>.</summary>
public sealed class ScrollResult : DomResult
{
    /// <summary>Rows in the document after the scroll.</summary>
    public int Rows { get; set; }

    /// <summary>Scroll height of the scrolled element, in pixels.</summary>
    public double Height { get; set; }
}

/// <summary>Reply of <c>info</c>.</summary>
public sealed class PageInfoResult : DomResult
{
    /// <summary>Rows the row selector matches.</summary>
    public int Count { get; set; }

    /// <summary>The document's readyState is "complete".</summary>
    public bool IsComplete { get; set; }
}
