using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WinScraper.Core.Models;

/// <summary>One scraping job - selects which template to run and with which inputs.</summary>
public sealed class ScrapeJob
{
    /// <summary>The template to run. Resolved from <see cref="TemplateId"/> at save/load time.</summary>
    [JsonIgnore]
    public SiteTemplate Template { get; set; } = new();

    /// <summary>Stable id of the selected extraction template (serializable).</summary>
    public int TemplateId { get; set; }

    /// <summary>The "starting number / key" the operator typed.</summary>
    public string StartValue { get; set; } = string.Empty;

    /// <summary>Every editable parameter value, keyed by <see cref="TemplateInput.Key"/>.</summary>
    public Dictionary<string, string> Inputs { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Maximum number of records to collect. 0 = no limit.</summary>
    public int MaxRecords { get; set; }

    /// <summary>Which export formats to produce.</summary>
    public ExportFormat Formats { get; set; } = ExportFormat.Csv;

    /// <summary>Folder the exported files are written to.</summary>
    public string OutputFolder { get; set; } = string.Empty;

    /// <summary>Optional custom output filename (without extension). Empty = auto-generated.</summary>
    public string OutputBaseName { get; set; } = string.Empty;

    /// <summary>Show the browser while scraping (helps when a site loads slowly or needs a login).</summary>
    public bool ShowBrowser { get; set; } = true;

    /// <summary>Login user name, supplied at runtime.</summary>
    public string? Username { get; set; }

    /// <summary>Login password, supplied at runtime - never saved to disk.</summary>
    [JsonIgnore]
    public string? Password { get; set; }

    /// <summary>Optional per-job page-load delay override (milliseconds). Null = template default.</summary>
    public int? PageDelayMsOverride { get; set; }

    /// <summary>True when a record limit should be honoured.</summary>
    [JsonIgnore]
    public bool HasRecordLimit => MaxRecords > 0;

    /// <summary>Convenience accessor for an input value by key.</summary>
    public string GetInput(string key, string fallback = "")
        => Inputs.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v) ? v : fallback;
}

/// <summary>One row of extracted data. Column values keep their real type.</summary>
public sealed class ScrapedRecord
{
    /// <summary>Column name -> value, in template column order.</summary>
    public Dictionary<string, object?> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Zero-based row index on the page it was extracted from.</summary>
    public int Index { get; set; }

    /// <summary>1-based pagination page number the row came from.</summary>
    public int PageNumber { get; set; }

    /// <summary>URL of the page the row was extracted from.</summary>
    public string? SourceUrl { get; set; }

    /// <summary>Read a value by column name; never throws on a missing column.</summary>
    public object? this[string column]
    {
        // A missing column reads as null rather than throwing, so callers can index columns a row
        // never captured.
        get => Values.TryGetValue(column, out var v) ? v : null;
        // The setter adds or overwrites; because Values ignores case, "Name" and "name" address
        // the same cell.
        set => Values[column] = value;
    }

    /// <summary>The value as display/export text. Use this when writing files or showing the grid.</summary>
    public string GetText(string column) => ValueFormatter.ToText(this[column]);

    /// <summary>True when every column is empty - such rows are dropped by default.</summary>
    public bool IsEmpty()
    {
        // Emptiness is judged on formatted text, so a row holding only empty strings, nulls, empty
        // lists or whitespace counts as empty.
        foreach (var v in Values.Values)
            if (!string.IsNullOrWhiteSpace(ValueFormatter.ToText(v))) return false;
        return true;
    }
}

/// <summary>Outcome of one scraping run.</summary>
public sealed class ScrapeResult
{
    /// <summary>
    /// Only Completed and PartialLimitReached make IsSuccess true; every other status is treated as
    /// a failed run.
    /// </summary>
    public RunStatus Status { get; set; }
    /// <summary>
    /// Records and Columns are kept separately so exports follow template column order rather than
    /// dictionary order.
    /// </summary>
    public List<ScrapedRecord> Records { get; set; } = new();

    /// <summary>Ordered column names (from the template), used for consistent exports.</summary>
    public List<string> Columns { get; set; } = new();

    /// <summary>
    /// Error carries the fatal message; expect it to be null or empty when the run succeeded.
    /// </summary>
    public string? Error { get; set; }
    public int PagesVisited { get; set; }
    /// <summary>
    /// Duration is stored alongside the UTC start and finish stamps and is not derived from them
    /// here, so it must be set explicitly.
    /// </summary>
    public TimeSpan Duration { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime FinishedUtc { get; set; }
    public List<string> ExportedFiles { get; set; } = new();
    /// <summary>
    /// Counts rows dropped by the dedupe key field; they are not included in Records.
    /// </summary>
    public int DuplicatesSkipped { get; set; }

    /// <summary>Total number of collected records.</summary>
    public int RecordCount => Records.Count;

    /// <summary>True when the run ended without a fatal error.</summary>
    public bool IsSuccess => Status is RunStatus.Completed or RunStatus.PartialLimitReached;
}

/// <summary>Live progress update reported while a run is in flight.</summary>
public sealed class ScrapeProgress
{
    public string? Message { get; set; }
    /// <summary>
    /// RecordCount and TargetRecords feed Percent; PageNumber and CurrentUrl are shown for context
    /// only.
    /// </summary>
    public int RecordCount { get; set; }
    public int PageNumber { get; set; }
    public int? TargetRecords { get; set; }

    /// <summary>URL of the page currently being processed.</summary>
    public string? CurrentUrl { get; set; }

    /// <summary>Completion percentage, or null when there is no record limit.</summary>
    public int? Percent
    {
        get
        {
            // A null, zero or negative target yields null, which also guards against division by
            // zero.
            if (TargetRecords is null or <= 0) return null;
            // The cap keeps overshoot at 100, and the cast truncates; for example 37 of 40 records
            // gives 92.5, shown as 92.
            return Math.Min(100, (int)(100.0 * RecordCount / TargetRecords.Value));
        }
    }
}

/// <summary>Shared number/text formatting so the grid, CSV, and JSON all show values the same way.</summary>
public static class ValueFormatter
{
    /// <summary>
    /// Lists, dictionaries and JSON arrays or objects all join with this separator, so a cell reads
    /// "a | b | c".
    /// </summary>
    public const string ListSeparator = " | ";

    /// <summary>Convert any value to its export/display text. Invariant culture, no truncation.</summary>
    public static string ToText(object? value)
    {
        // Null becomes an empty string, never the text "null", so empty cells stay blank in
        // exports.
        if (value is null) return string.Empty;
        switch (value)
        {
            case string s: return s;
            // Booleans are written in lowercase to match JSON, not "True"/"False" as bool.ToString
            // gives.
            case bool b: return b ? "true" : "false";
            // JsonElement is checked before IEnumerable so its value kind decides the text, not a
            // generic enumeration.
            case JsonElement je: return FromJsonElement(je);
            // Dictionaries are matched before IEnumerable, otherwise entries would render as
            // DictionaryEntry objects; empty values still appear as "key=".
            case IDictionary dict:
                var dictParts = new List<string>();
                foreach (DictionaryEntry de in dict) dictParts.Add(de.Key + "=" + ToText(de.Value));
                return string.Join(ListSeparator, dictParts);
            // The "not string" guard is belt-and-braces, since strings already returned above.
            case IEnumerable enumerable and not string:
                var parts = new List<string>();
                foreach (var item in enumerable)
                {
                    var t = ToText(item);
                    // Empty items are skipped so a list such as [null, "x"] reads "x" rather than
                    // " | x".
                    if (!string.IsNullOrEmpty(t)) parts.Add(t);
                }
                return string.Join(ListSeparator, parts);
            // Invariant culture keeps numbers and dates identical on every machine, for example
            // 1234.5 never turns into "1234,5".
            case IFormattable f:
                return f.ToString(null, CultureInfo.InvariantCulture);
            default:
                return value.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// Numbers use the raw JSON text, so precision and notation come through exactly as received,
    /// for example 1.50 stays "1.50".
    /// </summary>
    private static string FromJsonElement(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString() ?? string.Empty,
        JsonValueKind.Number => element.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
        JsonValueKind.Array => Join(element.EnumerateArray().Select(FromJsonElement)),
        JsonValueKind.Object => Join(element.EnumerateObject().Select(p => p.Name + "=" + FromJsonElement(p.Value))),
        _ => element.GetRawText(),
    };

    /// <summary>True when the value itself holds structured (nested) data rather than scalar data.
    /// This is how extracted JSON objects/arrays are recognised and kept intact.</summary>
    public static bool IsComplex(object? value) => value switch
    {
        null or string or bool => false,        // null = no value; string/bool are scalars
        JsonElement je => je.ValueKind is JsonValueKind.Object or JsonValueKind.Array,
        IDictionary => true,
        IEnumerable => true,
        _ => false,
    };

    /// <summary>
    /// Drops empty parts so null or empty JSON members leave no stray separators.
    /// </summary>
    private static string Join(IEnumerable<string> parts)
        => string.Join(ListSeparator, parts.Where(p => !string.IsNullOrEmpty(p)));

    /// <summary>Collapse whitespace runs and trim - the default for scraped text.</summary>
    public static string Normalize(string? text)
    {
        // Null and empty input both return an empty string, never null.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new System.Text.StringBuilder(text.Length);
        var lastWasSpace = false;
        foreach (var c in text)
        {
            // Non-breaking, zero-width and narrow no-break spaces are included explicitly, since
            // char.IsWhiteSpace does not cover the zero-width space.
            if (char.IsWhiteSpace(c) || c == '\u00A0' || c == '\u200B' || c == '\u202F')
            {
                // Each run of whitespace collapses to a single space, for example "a \n\t b"
                // becomes "a b".
                if (!lastWasSpace) { sb.Append(' '); lastWasSpace = true; }
            }
            else { sb.Append(c); lastWasSpace = false; }
        }
        // The final trim removes the single leading or trailing space that the loop may leave.
        return sb.ToString().Trim();
    }
}
