using System.Text.Json;
using System.Text.Json.Serialization;
using WinScraper.Core.Models;
using WinScraper.Core.Utils;

namespace WinScraper.Core.Scraping;

/// <summary>
/// The single source of truth for anything that makes the browser engine look at the page.
///
/// Every page-touching operation builds a tiny invocation of <c>window.__ws</c>, the runtime script
/// loaded from the resources folder, and hands it to the browser back-end's transport.
/// </summary>
public static class DomRuntime
{
    /// <summary>The runtime version the page script must report before it is used.</summary>
    public const string RuntimeVersion = "1.1";

    private const string RuntimeFileName = "winscraper-runtime.js";

    private const string Namespace = "window.__ws";

    private static string? _source;

    private const int DefaultPreviewSamples = 5;
    private const int MaxPreviewSamples = 100;
    private const int DefaultHighlightMs = 1500;
    private const int MaxFieldDepth = 4;

    /// <summary>The runtime JavaScript, loaded once from the resources folder.</summary>
    public static string Source
    {
        get
        {
            // Double-checked lock: the field is read once into a local so a concurrent first load
            // can't be seen half-done; later reads skip the lock.
            var cached = _source;
            if (cached is not null) return cached;

            lock (SourceGate)
            {
                // Re-check inside the lock, since another thread may have loaded the script while
                // this one waited.
                if (_source is not null) return _source;

                var path = Path.Combine(AppPaths.ResourcesFolder, RuntimeFileName);
                if (!File.Exists(path))
                {
                    throw new InvalidOperationException(
                        "The scraping runtime script is missing. Expected it at: " + path);
                }

                try
                {
                    // The script is cached only after a successful read, so a missing or
                    // unreadable file throws again on the next access rather than caching a
                    // failure.
                    _source = File.ReadAllText(path, System.Text.Encoding.UTF8);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    throw new InvalidOperationException(
                        "The scraping runtime script could not be read from: " + path, ex);
                }

                return _source;
            }
        }
    }

    /// <summary>
    /// A JS expression that is <c>true</c> once the runtime of the expected version has been declared
    /// on the page.
    /// </summary>
    public static string IsLoadedExpression => $"(typeof {Namespace} !== 'undefined' && {Namespace}.version === '{RuntimeVersion}')";

    #region Operations

    /// <param name="skipFirst">Rows already read before this call; negative values count as 0.</param>
    /// <param name="pageNumber">Passed to the runtime as the page number.</param>
    /// <param name="startIndex">Passed to the runtime as the first row index; negative values count as 0.</param>
    public static string Extract(ExtractionDefinition definition, int skipFirst, int pageNumber, int startIndex)
    {
        // A null definition is treated as an empty one, giving an empty row selector and no fields
        // rather than an exception.
        var def = definition ?? new ExtractionDefinition();

        var payload = new ExtractPayload
        {
            RowSelector = Clean(def.RowSelector) ?? string.Empty,
            ExcludeRowSelectors = ToOptionalList(def.ExcludeRowSelectors),
            Fields = ToFieldPayloads(def.Fields, depth: 0),
            SkipFirst = skipFirst < 0 ? 0 : skipFirst,
            PageNumber = pageNumber,
            StartIndex = startIndex < 0 ? 0 : startIndex,
            PageUrl = null,
            SkipEmptyRows = def.SkipEmptyRows,
        };

        return Call("extract", Json.Serialize(payload));
    }

    /// <param name="substitutions">
    /// Named variables whose <c>{name}</c> tokens are replaced in the action's selector and value.
    /// </param>
    public static string RunAction(PageActionDefinition action, IDictionary<string, string>? substitutions)
    {
        // A null action is replaced by a default one so the payload can still be built.
        var act = action ?? new PageActionDefinition();

        var payload = new ActionPayload
        {
            Kind = EnumName(act.Kind),
            Selector = Substitute(Clean(act.Selector), substitutions),
            Value = Substitute(act.Value, substitutions),
            DelayMs = act.DelayMs,
            TimeoutMs = act.TimeoutMs,
        };

        return Call("action", Json.Serialize(payload));
    }

    public static string CountRows(string rowSelector) => Call("count", Json.ToJsLiteral(Clean(rowSelector)));

    public static string Exists(string selector) => Call("exists", Json.ToJsLiteral(Clean(selector)));

    /// <summary>Scrolls the container (or window) down by <paramref name="pixels"/>.</summary>
    public static string ScrollStep(string? containerSelector, string rowSelector, int pixels)
    {
        var payload = new ScrollPayload
        {
            ContainerSelector = Clean(containerSelector),
            RowSelector = Clean(rowSelector),
            Pixels = pixels,
        };

        return Call("scroll", Json.Serialize(payload));
    }

    public static string PageInfo(string rowSelector) => Call("info", Json.ToJsLiteral(Clean(rowSelector)));

    public static string ClickNext(string selector) => Call("clickNext", Json.ToJsLiteral(Clean(selector)));

    public static string DismissBanners() => $"{Namespace}.dismiss()";

    #region Live picker

    /// <summary>
    /// Installs a picker in the embedded browser that lets the operator click rows or fields.
    /// </summary>
    public static string PickStart(string mode, string rowSelector)
    {
        var payload = new PickStartPayload
        {
            Mode = string.Equals(Clean(mode), "field", StringComparison.OrdinalIgnoreCase) ? "field" : "row",
            RowSelector = Clean(rowSelector),
        };
        return Call("pickStart", Json.Serialize(payload));
    }

    /// <summary>Removes the picker from the page.</summary>
    public static string PickStop() => $"{Namespace}.pickStop()";

    /// <summary>Reads the picker's pending clicks.</summary>
    public static string PickPoll() => $"{Namespace}.pickPoll()";

    /// <summary>Clears the picker's selections.</summary>
    public static string PickClear() => $"{Namespace}.pickClear()";

    #endregion

    #region Preview / highlight

    /// <summary>
    /// Reports what a selector would extract, limited to <paramref name="limit"/> samples
    /// (default <see cref="DefaultPreviewSamples"/>, at most <see cref="MaxPreviewSamples"/>).
    /// </summary>
    public static string PreviewSelector(
        string selector,
        string? rowSelector,
        FieldValueKind kind,
        string? attribute,
        int limit)
    {
        var payload = new PreviewPayload
        {
            Selector = Clean(selector),
            RowSelector = Clean(rowSelector),
            Kind = EnumName(kind),
            Attribute = Clean(attribute),
            Limit = limit <= 0 ? DefaultPreviewSamples : (limit > MaxPreviewSamples ? MaxPreviewSamples : limit),
        };
        return Call("previewSelector", Json.Serialize(payload));
    }

    /// <summary>
    /// Highlights elements matching <paramref name="selector"/> for <paramref name="durationMs"/>
    /// (default <see cref="DefaultHighlightMs"/>ms).
    /// </summary>
    public static string HighlightSelector(string selector, string? rowSelector, int durationMs)
    {
        var payload = new HighlightPayload
        {
            Selector = Clean(selector),
            RowSelector = Clean(rowSelector),
            DurationMs = durationMs <= 0 ? DefaultHighlightMs : durationMs,
        };
        return Call("highlightSelector", Json.Serialize(payload));
    }

    #endregion

    #region Result parsing

    /// <summary>
    /// Parses the envelope the runtime returns. If the transport wrapped the result in a JSON string
    /// literal, that string is unwrapped first, then the payload is deserialized.
    /// <para>Tolerant of <c>null</c>, empty and malformed input: those yield <c>null</c>.</para>
    /// </summary>
    public static T? Parse<T>(string? json) where T : DomResult
    {
        if (string.IsNullOrWhiteSpace(json)) return null;

        var raw = json.Trim();
        // Trimmed "null" or "undefined" is what a transport yields when the call returned nothing,
        // so it is treated as no result.
        if (raw.Length == 0 || raw is "null" or "undefined") return null;

        try
        {
            // A transport may return the serialized result as a JSON string literal; unwrap it first.
            if (raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"')
            {
                var unwrapped = JsonSerializer.Deserialize<string>(raw, Json.ReadOptions);
                if (string.IsNullOrWhiteSpace(unwrapped)) return null;
                raw = unwrapped.Trim();
            }

            // Anything that isn't a JSON object after unwrapping, such as an array, number or bare
            // string, yields null rather than throwing.
            return raw.Length == 0 || raw[0] != '{' ? null : Json.Deserialize<T>(raw);
        }
        catch (Exception)
        {
            // Any exception, including a failed unwrap or deserialize, maps to null; callers get
            // no distinction between malformed and absent results.
            return null; // not JSON at all; the caller treats this as a read failure
        }
    }

    #endregion

    #endregion

    #region Internals

    private static readonly object SourceGate = new();

    /// <summary>
    /// Builds a statement that invokes <c>window.__ws.&lt;method&gt;</c> with the argument JSON passed
    /// as a JS string literal.
    /// </summary>
    private static string Call(string method, string argumentJson) => $"{Namespace}.{method}({Json.ToJsLiteral(argumentJson)})";

    /// <summary>
    /// Enum members are sent lower-cased, e.g. a member named Attribute becomes "attribute"; the
    /// runtime matches on these names, so renaming a member changes the wire value.
    /// </summary>
    private static string EnumName<TEnum>(TEnum value) where TEnum : struct, Enum =>
        value.ToString().ToLowerInvariant();

    /// <summary>
    /// Blank or whitespace-only text becomes null, so the payload carries null rather than an empty
    /// selector.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static List<string>? ToOptionalList(List<string>? values)
    {
        // An empty list and a list of only blanks both become null, so the runtime never sees an
        // empty array.
        if (values is null || values.Count == 0) return null;
        var list = new List<string>(values.Count);
        foreach (var value in values)
        {
            var text = Clean(value);
            if (text is not null) list.Add(text);
        }
        return list.Count == 0 ? null : list;
    }

    private static List<FieldPayload>? ToFieldPayloads(List<FieldDefinition>? fields, int depth)
    {
        // Nesting stops at MaxFieldDepth: children at depth 4 and below are dropped silently, not
        // reported.
        if (fields is null || fields.Count == 0 || depth >= MaxFieldDepth) return null;

        var list = new List<FieldPayload>(fields.Count);
        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            // Null entries are skipped, but the index still counts, so an unnamed field keeps its
            // position-based name, e.g. the third entry is "field2" even if the first is null.
            if (field is null) continue;

            list.Add(new FieldPayload
            {
                Name = string.IsNullOrWhiteSpace(field.Name) ? "field" + i : field.Name.Trim(),
                Selector = Clean(field.Selector),
                FallbackSelectors = ToOptionalList(field.FallbackSelectors),
                Value = EnumName(field.Value),
                Attribute = Clean(field.Attribute),
                Constant = field.Constant,
                Multiple = field.Multiple,
                Index = field.Index,
                JoinWith = field.JoinWith,
                Regex = field.Regex,
                RegexGroup = field.RegexGroup,
                Strip = field.Strip,
                UrlBase = Clean(field.UrlBase),
                Normalize = field.Normalize,
                ChildSelector = Clean(field.ChildSelector),
                Children = ToFieldPayloads(field.Children, depth + 1),
            });
        }

        // If every entry was null the whole list becomes null, like an empty list.
        return list.Count == 0 ? null : list;
    }

    /// <summary>
    /// Replaces each <c>{name}</c> token (case-insensitive) in the text with its variable's value.
    /// </summary>
    private static string? Substitute(string? text, IDictionary<string, string>? substitutions)
    {
        // With no text or no variables the input is returned unchanged, null included.
        if (string.IsNullOrEmpty(text) || substitutions is null || substitutions.Count == 0) return text;

        var result = text;
        foreach (var pair in substitutions)
        {
            if (string.IsNullOrEmpty(pair.Key)) continue;
            // Tokens are replaced one variable at a time in dictionary order, so a value that
            // itself contains "{other}" may be replaced again by a later variable.
            result = result.Replace("{" + pair.Key + "}", pair.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        return result;
    }

    #region Wire payloads

    // These are the JSON contract `winscraper-runtime.js` reads. Property names are explicit so the
    // serializer can never drift from what the script expects.

    private sealed class ExtractPayload
    {
        [JsonPropertyName("rowSelector")]
        public string RowSelector { get; set; } = string.Empty;

        [JsonPropertyName("excludeRowSelectors")]
        public List<string>? ExcludeRowSelectors { get; set; }

        [JsonPropertyName("fields")]
        public List<FieldPayload>? Fields { get; set; }

        [JsonPropertyName("skipFirst")]
        public int SkipFirst { get; set; }

        [JsonPropertyName("pageNumber")]
        public int PageNumber { get; set; }

        [JsonPropertyName("startIndex")]
        public int StartIndex { get; set; }

        [JsonPropertyName("pageUrl")]
        public string? PageUrl { get; set; }

        [JsonPropertyName("skipEmptyRows")]
        public bool SkipEmptyRows { get; set; }
    }

    private sealed class FieldPayload
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("selector")]
        public string? Selector { get; set; }

        [JsonPropertyName("fallbackSelectors")]
        public List<string>? FallbackSelectors { get; set; }

        [JsonPropertyName("value")]
        public string Value { get; set; } = "text";

        [JsonPropertyName("attribute")]
        public string? Attribute { get; set; }

        [JsonPropertyName("constant")]
        public string? Constant { get; set; }

        [JsonPropertyName("multiple")]
        public bool Multiple { get; set; }

        [JsonPropertyName("index")]
        public int Index { get; set; }

        [JsonPropertyName("joinWith")]
        public string? JoinWith { get; set; }

        [JsonPropertyName("regex")]
        public string? Regex { get; set; }

        [JsonPropertyName("regexGroup")]
        public int RegexGroup { get; set; }

        [JsonPropertyName("strip")]
        public string? Strip { get; set; }

        [JsonPropertyName("urlBase")]
        public string? UrlBase { get; set; }

        [JsonPropertyName("normalize")]
        public bool Normalize { get; set; }

        [JsonPropertyName("children")]
        public List<FieldPayload>? Children { get; set; }

        [JsonPropertyName("childSelector")]
        public string? ChildSelector { get; set; }
    }

    private sealed class ActionPayload
    {
        [JsonPropertyName("kind")]
        public string Kind { get; set; } = "wait";

        [JsonPropertyName("selector")]
        public string? Selector { get; set; }

        [JsonPropertyName("value")]
        public string? Value { get; set; }

        [JsonPropertyName("delayMs")]
        public int DelayMs { get; set; }

        [JsonPropertyName("timeoutMs")]
        public int TimeoutMs { get; set; }
    }

    private sealed class ScrollPayload
    {
        [JsonPropertyName("containerSelector")]
        public string? ContainerSelector { get; set; }

        [JsonPropertyName("rowSelector")]
        public string? RowSelector { get; set; }

        [JsonPropertyName("pixels")]
        public int Pixels { get; set; }
    }

    private sealed class PickStartPayload
    {
        [JsonPropertyName("mode")]
        public string Mode { get; set; } = "row";

        [JsonPropertyName("rowSelector")]
        public string? RowSelector { get; set; }
    }

    private sealed class PreviewPayload
    {
        [JsonPropertyName("selector")]
        public string? Selector { get; set; }

        [JsonPropertyName("rowSelector")]
        public string? RowSelector { get; set; }

        [JsonPropertyName("kind")]
        public string Kind { get; set; } = "text";

        [JsonPropertyName("attribute")]
        public string? Attribute { get; set; }

        [JsonPropertyName("limit")]
        public int Limit { get; set; }
    }

    private sealed class HighlightPayload
    {
        [JsonPropertyName("selector")]
        public string? Selector { get; set; }

        [JsonPropertyName("rowSelector")]
        public string? RowSelector { get; set; }

        [JsonPropertyName("durationMs")]
        public int DurationMs { get; set; }
    }

    #endregion
    #endregion
}
