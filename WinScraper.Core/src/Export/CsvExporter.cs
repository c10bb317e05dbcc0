using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WinScraper.Core.Models;

namespace WinScraper.Core.Export;

/// <summary>
/// Delimited export — one row per record, one column per field.
/// <para>
/// Comma is the default delimiter. A field is wrapped in double quotes, with interior quotes
/// doubled, only when it contains the delimiter, a quote or a line break, or has leading or
/// trailing whitespace.
/// </para>
/// <para>
/// The encoding comes from <see cref="ExportOptions.GetEncoding"/>, so the file carries a
/// byte-order mark when the options ask for one.
/// </para>
/// </summary>
public sealed class CsvExporter : IDataExporter
{
    /// <summary>
    /// CRLF is written regardless of platform, so every row ends the same way on any machine that
    /// reads the file.
    /// </summary>
    private const string LineEnding = "\r\n";

    /// <summary>Rows buffered before each write to the stream.</summary>
    private const int RowsPerWrite = 256;

    /// <summary>
    /// A CSV cell has no structure to recurse into, so a container is joined with the configured
    /// list separator and at most this many levels deep. Beyond that the value is rendered flat
    /// rather than walked forever.
    /// </summary>
    private const int MaxValueDepth = 16;

    /// <summary>Characters spreadsheets execute as a formula when they open a cell.</summary>
    private static readonly char[] FormulaStarters = { '=', '+', '-', '@', '\t', '\r' };

    /// <summary>
    /// A plain signed or unsigned number. Such a value is left as it is, so a phone number such as
    /// <c>+15551234</c> is not altered.
    /// </summary>
    private static readonly Regex PlainNumber = new(
        @"^[+-]?(?:\d+(?:\.\d+)?|\.\d+)$", RegexOptions.CultureInvariant);

    /// <inheritdoc/>
    public ExportFormat Format => ExportFormat.Csv;

    /// <inheritdoc/>
    public string FileExtension => ".csv";

    /// <inheritdoc/>
    public async Task<string> ExportAsync(
        IReadOnlyList<ScrapedRecord> records,
        IReadOnlyList<string> columns,
        string filePath,
        ExportOptions options,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("A destination path is required.", nameof(filePath));

        var rows = records ?? Array.Empty<ScrapedRecord>();
        var settings = options ?? new ExportOptions();
        var delimiter = string.IsNullOrEmpty(settings.CsvDelimiter) ? "," : settings.CsvDelimiter;
        var separator = string.IsNullOrEmpty(settings.ListSeparator) ? ValueFormatter.ListSeparator : settings.ListSeparator;
        var layout = ExportLayout.Create(columns, rows, settings.IncludeMetadata);

        var folder = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);

        using var stream = new FileStream(
            filePath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        using var writer = new StreamWriter(stream, settings.GetEncoding());

        var buffer = new StringBuilder();

        // The header goes through the same escaping as the data, so a column name containing the
        // delimiter keeps its column.
        AppendRow(buffer, layout.Columns, delimiter);

        var pending = 0;
        foreach (var record in rows)
        {
            // Cancellation is checked once per record; any rows already buffered but not yet
            // written are dropped together with the file.
            cancellationToken.ThrowIfCancellationRequested();

            var cells = new List<string>(layout.Columns.Count);
            foreach (var column in layout.Columns)
                cells.Add(Flatten(layout.GetValue(record, column), separator, 0));

            AppendRow(buffer, cells, delimiter);

            // Rows are gathered in one StringBuilder and written every 256 rows, so 1,000 records
            // take four writes instead of a thousand.
            if (++pending >= RowsPerWrite)
            {
                await writer.WriteAsync(buffer.ToString()).ConfigureAwait(false);
                buffer.Clear();
                pending = 0;
            }
        }

        // The last partial batch, for example 232 rows out of 1,000, is still pending here and
        // would be lost without this write.
        if (buffer.Length > 0)
            await writer.WriteAsync(buffer.ToString()).ConfigureAwait(false);

        // The writer is flushed before returning so the file is complete by the time the path is
        // reported as written.
        await writer.FlushAsync().ConfigureAwait(false);
        return filePath;
    }

    private static void AppendRow(StringBuilder buffer, IReadOnlyList<string> cells, string delimiter)
    {
        for (var i = 0; i < cells.Count; i++)
        {
            if (i > 0)
                buffer.Append(delimiter);
            buffer.Append(Escape(cells[i], delimiter));
        }

        buffer.Append(LineEnding);
    }

    /// <summary>Quotes a field when it needs it and doubles any embedded quote characters.</summary>
    private static string Escape(string value, string delimiter)
    {
        // Defuse runs before quoting, so the added apostrophe ends up inside the quotes when both
        // apply.
        var text = Defuse(value ?? string.Empty);
        if (!NeedsQuotes(text, delimiter))
            return text;

        var sb = new StringBuilder(text.Length + 2);
        sb.Append('"');
        foreach (var ch in text)
        {
            // An embedded quote is doubled, so a"b is written as "a""b".
            if (ch == '"') sb.Append('"');
            sb.Append(ch);
        }
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Neutralises a spreadsheet formula injection.
    /// <para>
    /// A value opening with <c>=</c>, <c>+</c>, <c>-</c>, <c>@</c>, a tab or a carriage return may be
    /// run as a formula when a spreadsheet opens the file. Prefixing an apostrophe makes it text.
    /// </para>
    /// <para>
    /// Plain numbers keep their sign, so a phone number like <c>+15551234</c> is not altered.
    /// </para>
    /// </summary>
    private static string Defuse(string text)
    {
        if (text.Length == 0)
            return text;

        if (Array.IndexOf(FormulaStarters, text[0]) < 0)
            return text;

        // A signed plain number such as -12.5 or +15551234 passes through unchanged, while -A1 or
        // =SUM(1) gets the apostrophe.
        if (PlainNumber.IsMatch(text))
            return text;

        return '\'' + text;
    }

    private static bool NeedsQuotes(string text, string delimiter)
    {
        // An empty field is written as nothing at all, with no quotes.
        if (text.Length == 0)
            return false;

        // A delimiter left unquoted would shift every column after it.
        if (!string.IsNullOrEmpty(delimiter) && text.Contains(delimiter, StringComparison.Ordinal))
            return true;

        // A quote character must always be wrapped and doubled; a line break would otherwise end
        // the record in the middle of a cell when the file is re-imported.
        if (text.IndexOf('"') >= 0) return true;
        if (text.IndexOf('\r') >= 0) return true;
        if (text.IndexOf('\n') >= 0) return true;

        // Quoting also preserves leading/trailing whitespace, which most spreadsheet imports would
        // otherwise strip.
        return char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[^1]);
    }

    /// <summary>
    /// Collapses a value into text that fits one cell.
    /// <para>
    /// A string passes through untouched; containers are joined with the list separator and
    /// anything else is rendered by <see cref="ValueFormatter"/>.
    /// </para>
    /// </summary>
    private static string Flatten(object? value, string separator, int depth)
    {
        // A null value becomes an empty cell rather than the text "null".
        if (value is null)
            return string.Empty;
        if (value is string s)
            return s;
        // Past 16 levels the value is rendered flat, which also ends the walk on a structure that
        // contains itself.
        if (depth >= MaxValueDepth)
            return ValueFormatter.ToText(value);

        switch (value)
        {
            case JsonElement element:
                return FlattenJson(element, separator, depth);

            // A dictionary is matched before IEnumerable, since a dictionary is also enumerable
            // and would otherwise lose its keys.
            case IDictionary dictionary:
            {
                var pairs = new List<string>();
                foreach (DictionaryEntry entry in dictionary)
                    pairs.Add($"{entry.Key}={Flatten(entry.Value, separator, depth + 1)}");
                return string.Join(separator, pairs);
            }

            case IEnumerable enumerable:
            {
                var items = new List<string>();
                foreach (var item in enumerable)
                {
                    var text = Flatten(item, separator, depth + 1);
                    // Empty items are left out, so ["a", null, "b"] becomes "a | b" instead of "a
                    // |  | b".
                    if (!string.IsNullOrEmpty(text))
                        items.Add(text);
                }
                return string.Join(separator, items);
            }

            default:
                return ValueFormatter.ToText(value);
        }
    }

    private static string FlattenJson(JsonElement element, string separator, int depth)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Array:
            {
                var items = new List<string>();
                foreach (var item in element.EnumerateArray())
                {
                    var text = FlattenJson(item, separator, depth + 1);
                    if (!string.IsNullOrEmpty(text))
                        items.Add(text);
                }
                return string.Join(separator, items);
            }

            case JsonValueKind.Object:
            {
                var pairs = new List<string>();
                foreach (var property in element.EnumerateObject())
                    pairs.Add($"{property.Name}={FlattenJson(property.Value, separator, depth + 1)}");
                return string.Join(separator, pairs);
            }

            default:
                // Scalar JSON values are left to ValueFormatter. Unlike Flatten, this path has no
                // depth cut-off.
                return ValueFormatter.ToText(element);
        }
    }
}
