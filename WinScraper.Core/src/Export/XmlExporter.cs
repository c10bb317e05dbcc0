using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using WinScraper.Core.Models;

namespace WinScraper.Core.Export;

/// <summary>
/// Writes the scraped records as a self-describing XML document:
/// <code>
/// &lt;Records&gt;
///   &lt;Record&gt;
///     &lt;Title&gt;…&lt;/Title&gt;
///     &lt;Tags&gt;
///       &lt;Item&gt;…&lt;/Item&gt;
///     &lt;/Tags&gt;
///   &lt;/Record&gt;
/// &lt;/Records&gt;
/// </code>
/// Nested values (a list held in one cell, a JSON blob) keep their real structure instead of being
/// flattened into one delimited string, and column names that are not valid XML element names gain a
/// safe element name plus a <c>name</c> attribute holding the original.
/// </summary>
public sealed class XmlExporter : IDataExporter
{
    private const string ItemElementName = "Item";
    private const string OriginalNameAttribute = "name";
    private const string DefaultRootName = "Records";
    private const string DefaultRecordName = "Record";
    private const string DefaultFieldName = "Field";

    // Cut-off for a cell whose nested value is unreasonably deep; the text of the rest is kept.
    private const int MaxValueDepth = 32;

    /// <inheritdoc />
    public ExportFormat Format => ExportFormat.Xml;

    /// <inheritdoc />
    public string FileExtension => ".xml";

    /// <inheritdoc />
    public async Task<string> ExportAsync(IReadOnlyList<ScrapedRecord> records, IReadOnlyList<string> columns, string filePath, ExportOptions options, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("A destination path is required.", nameof(filePath));
        }

        // A null record list exports as an empty root element rather than failing; null options
        // fall back to defaults.
        var rows = records ?? Array.Empty<ScrapedRecord>();
        var exportOptions = options ?? new ExportOptions();
        var layout = ExportLayout.Create(columns, rows, exportOptions.IncludeMetadata);

        // Root and record names from options are sanitized too, but the changed flag is discarded
        // because there is no attribute to hold the original.
        var rootName = SanitizeName(exportOptions.XmlRootName, DefaultRootName, out _);
        var recordName = SanitizeName(exportOptions.XmlRecordName, DefaultRecordName, out _);

        var root = new XElement(rootName);
        foreach (var record in rows)
        {
            // Cancellation is checked once per record, so a huge single cell still runs to
            // completion before the check fires.
            cancellationToken.ThrowIfCancellationRequested();

            var recordElement = new XElement(recordName);
            foreach (var column in layout.Columns)
            {
                recordElement.Add(BuildField(column, layout.GetValue(record, column)));
            }

            root.Add(recordElement);
        }

        // The whole document is rendered to a string before the file is opened, so a cancelled or
        // failed build never truncates an existing file.
        var text = Render(new XDocument(new XDeclaration("1.0", "utf-8", null), root));

        var directory = Path.GetDirectoryName(filePath);
        // A bare file name has no directory part, and CreateDirectory would throw on an empty
        // string.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        // The writer emits no byte-order mark, matching the utf-8 declaration without a BOM in
        // front of it.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        await writer.WriteAsync(text).ConfigureAwait(false);
        await writer.FlushAsync().ConfigureAwait(false);
        return filePath;
    }

    /// <summary>Serialize the document. Indented for readability but with no indentation in mixed content,
    /// so a cell holding "a\nb" round-trips to exactly that value.</summary>
    private static string Render(XDocument document)
    {
        var settings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            NewLineChars = "\r\n",
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            CheckCharacters = false
        };

        using var buffer = new Utf8StringWriter();
        using (var writer = XmlWriter.Create(buffer, settings))
        {
            document.Save(writer);
        }

        return buffer.ToString();
    }

    private static XElement BuildField(string column, object? value)
    {
        // A column such as "2nd price" becomes element _2nd_price with name="2nd price" so the
        // original header survives.
        var element = new XElement(SanitizeName(column, DefaultFieldName, out var changed));
        if (changed)
        {
            element.SetAttributeValue(OriginalNameAttribute, CleanText(column));
        }

        Fill(element, value, 0);
        return element;
    }

    private static void Fill(XElement element, object? value, int depth)
    {
        if (value is null)
        {
            return;
        }

        // Strings are matched before the IEnumerable case, otherwise a string would export as one
        // Item per character.
        if (value is string text)
        {
            element.Value = CleanText(text);
            return;
        }

        // At depth 32 the remaining value is flattened to text instead of recursing, which bounds
        // recursion on cyclic or pathological collections.
        if (depth >= MaxValueDepth)
        {
            element.Value = CleanText(ValueFormatter.ToText(value));
            return;
        }

        switch (value)
        {
            case JsonElement json:
                // JSON recursion has no depth cut-off of its own; depth is still incremented but
                // FillFromJson never checks it.
                FillFromJson(element, json, depth);
                break;
            // Dictionaries must be matched before IEnumerable, since they also enumerate, and
            // would otherwise export as Items of DictionaryEntry.
            case System.Collections.IDictionary dictionary:
                foreach (System.Collections.DictionaryEntry entry in dictionary)
                {
                    // A null key falls back to Field; keys are sanitized and keep their original
                    // in the name attribute like columns.
                    element.Add(BuildField(entry.Key?.ToString() ?? DefaultFieldName, entry.Value));
                }
                break;
            case System.Collections.IEnumerable enumerable:
                foreach (var item in enumerable)
                {
                    var itemElement = new XElement(ItemElementName);
                    Fill(itemElement, item, depth + 1);
                    element.Add(itemElement);
                }
                break;
            default:
                element.Value = CleanText(ValueFormatter.ToText(value));
                break;
        }
    }

    /// <summary>The JSON cells are the ones most likely to have come back nested; restoring the actual
    /// arrays and objects is what makes the XML version useful.</summary>
    private static void FillFromJson(XElement element, JsonElement json, int depth)
    {
        switch (json.ValueKind)
        {
            case JsonValueKind.Array:
                foreach (var item in json.EnumerateArray())
                {
                    var itemElement = new XElement(ItemElementName);
                    FillFromJson(itemElement, item, depth + 1);
                    element.Add(itemElement);
                }
                break;
            case JsonValueKind.Object:
                foreach (var property in json.EnumerateObject())
                {
                    var propertyElement = new XElement(SanitizeName(property.Name, DefaultFieldName, out var changed));
                    if (changed)
                    {
                        propertyElement.SetAttributeValue(OriginalNameAttribute, CleanText(property.Name));
                    }

                    FillFromJson(propertyElement, property.Value, depth + 1);
                    element.Add(propertyElement);
                }
                break;
            case JsonValueKind.Undefined:
            // JSON null leaves an empty element, the same as a C# null, so both read back
            // identically.
            case JsonValueKind.Null:
                break;
            default:
                element.Value = CleanText(ValueFormatter.ToText(json));
                break;
        }
    }

    /// <summary>Make a string legal as an XML element name, reporting whether the result differs from the
    /// input apart from surrounding whitespace (which the caller records via a <c>name</c> attribute).</summary>
    private static string SanitizeName(string? name, string fallback, out bool changed)
    {
        changed = false;
        if (string.IsNullOrWhiteSpace(name))
        {
            return fallback;
        }

        var trimmed = name.Trim();
        // Trimming alone counts as a change so that " Title " keeps its exact spelling in the name
        // attribute.
        if (trimmed.Length != name.Length)
        {
            changed = true;
        }

        var builder = new StringBuilder(trimmed.Length + 1);
        var first = trimmed[0];
        // A valid name character that cannot start a name, e.g. a digit or '-', gets a leading
        // underscore: "9lives" becomes "_9lives".
        if (XmlConvert.IsNCNameChar(first) && !XmlConvert.IsStartNCNameChar(first))
        {
            builder.Append('_');
            changed = true;
        }

        foreach (var ch in trimmed)
        {
            if (XmlConvert.IsNCNameChar(ch))
            {
                builder.Append(ch);
            }
            else
            {
                builder.Append('_');
                changed = true;
            }
        }

        var result = builder.ToString();
        // Reachable only if trimming left nothing, which the whitespace check above already rules
        // out; kept as a guard.
        if (result.Length == 0)
        {
            changed = true;
            return fallback;
        }

        // Catches a first character replaced by '_' that still fails, or any other non-start
        // result after the loop.
        if (!XmlConvert.IsStartNCNameChar(result[0]))
        {
            changed = true;
            result = "_" + result;
        }

        return result;
    }

    /// <summary>
    /// Embed any text as an XML character value. XmlWriter already escapes the characters markup needs
    /// (<c>&lt;</c>, <c>&gt;</c>, <c>&amp;</c>), but characters that are not legal in XML 1.0 at all
    /// show up in scraped page data too: NUL from binary-ish payloads, the other C0 control characters,
    /// and lone UTF-16 surrogates. Those are dropped; valid surrogate pairs are kept.
    /// </summary>
    private static string CleanText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // A high surrogate is kept only with a following low surrogate; a lone one of either
            // kind fails IsLegalXmlChar and is dropped.
            if (char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                builder.Append(ch).Append(text[i + 1]);
                i++;
            }
            else if (IsLegalXmlChar(ch))
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }

    /// <remarks>
    /// The XML 1.0 <c>Char</c> production for a single UTF-16 unit: #x9 | #xA | #xD | #x20–#xD7FF | #xE000–#xFFFD.
    /// Surrogates fall outside it, so pairs are recognised by the caller before this check.
    /// </remarks>
    private static bool IsLegalXmlChar(char ch)
    {
        if (ch is '\t' or '\n' or '\r')
        {
            return true;
        }

        // U+FFFE and U+FFFF are excluded by the upper bound, as XML 1.0 requires.
        return (ch >= 0x20 && ch <= 0xD7FF) || (ch >= 0xE000 && ch <= 0xFFFD);
    }

    /// <summary>
    /// A <see cref="StringWriter"/> that reports UTF-8 as its encoding. XmlWriter consults that to declare
    /// the encoding, so without this override the document would claim UTF-16 regardless of what
    /// <c>XmlWriterSettings.Encoding</c> asks for.
    /// </summary>
    private sealed class Utf8StringWriter : StringWriter
    {
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
    }
}
