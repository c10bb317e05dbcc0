using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WinScraper.Core.Models;

namespace WinScraper.Core.Export;

/// <summary>
/// JSON export – an array of one object per record, written with <c>System.Text.Json</c>.
/// </summary>
/// <remarks>
/// <para>
/// The writer is driven directly rather than building an intermediate tree per record, so the
/// whole array is never held in memory at once.
/// </para>
/// <para>
/// Values keep their scraped type – a number stays a number and <c>null</c> stays <c>null</c>.
/// </para>
/// </remarks>
public sealed class JsonExporter : IDataExporter
{
    /// <summary>Records written between flushes of the buffered writer.</summary>
    private const int RecordsPerFlush = 256;

    /// <summary>
    /// Anything nested deeper than this is rendered as text rather than recursed into, so a
    /// pathological value cannot blow the stack or loop forever on a cyclic structure.
    /// </summary>
    private const int MaxValueDepth = 32;

    /// <inheritdoc/>
    public ExportFormat Format => ExportFormat.Json;

    /// <inheritdoc/>
    public string FileExtension => ".json";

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
        var layout = ExportLayout.Create(columns, rows, settings.IncludeMetadata);

        var folder = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);

        var jsonOptions = new JsonWriterOptions
        {
            Indented = settings.Indented,

            // Site text is written without escaping non-ASCII characters.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        using var stream = new FileStream(
            filePath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);

        // Utf8JsonWriter writes UTF-8 with no byte-order mark, so WriteBom has no effect on the
        // JSON file.
        using var writer = new Utf8JsonWriter(stream, jsonOptions);

        writer.WriteStartArray();

        var pending = 0;
        foreach (var record in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();

            writer.WriteStartObject();

            foreach (var column in layout.Columns)
            {
                // Property names come from the layout, so each object has the same keys in the
                // same order as the CSV header.
                writer.WritePropertyName(column);
                WriteValue(writer, layout.GetValue(record, column), 0);
            }

            writer.WriteEndObject();

            if (++pending >= RecordsPerFlush)
            {
                // A flush every 256 records pushes the buffered writer out to the stream, which
                // caps the memory it holds.
                await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
                pending = 0;
            }
        }

        writer.WriteEndArray();
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        // The writer has already been flushed; this call makes sure the file stream's own 64 KB
        // buffer reaches the disk too.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

        return filePath;
    }

    private static void WriteValue(Utf8JsonWriter writer, object? value, int depth)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        if (value is string s)
        {
            writer.WriteStringValue(s);
            return;
        }

        // A string is checked before the depth limit, so it is always written as itself no matter
        // how deep it sits.
        if (depth >= MaxValueDepth)
        {
            writer.WriteStringValue(ValueFormatter.ToText(value));
            return;
        }

        switch (value)
        {
            case bool b:
                writer.WriteBooleanValue(b);
                return;

            case int i:
                writer.WriteNumberValue(i);
                return;

            case long l:
                writer.WriteNumberValue(l);
                return;

            case double d:
                WriteNumber(writer, d);
                return;

            // The float is widened to double, so the NaN and infinity handling in WriteNumber
            // covers it as well.
            case float f:
                WriteNumber(writer, f);
                return;

            case decimal m:
                writer.WriteNumberValue(m);
                return;

            case DateTime dt:
                // A DateTime is written as ISO 8601 text, since JSON has no date type.
                writer.WriteStringValue(dt);
                return;

            case JsonElement element:
                // A JsonElement is copied as-is and is not subject to MaxValueDepth.
                element.WriteTo(writer);
                return;
        }

        switch (value)
        {
            case IDictionary dictionary:
                writer.WriteStartObject();
                foreach (DictionaryEntry entry in dictionary)
                {
                    // A null key is written as an empty property name; duplicate key strings are
                    // not checked.
                    writer.WritePropertyName(entry.Key?.ToString() ?? string.Empty);
                    WriteValue(writer, entry.Value, depth + 1);
                }
                writer.WriteEndObject();
                return;

            case IEnumerable enumerable:
                writer.WriteStartArray();
                foreach (var item in enumerable)
                    WriteValue(writer, item, depth + 1);
                writer.WriteEndArray();
                return;
        }

        // A value of a type JSON has no native form for is written as its text.
        writer.WriteStringValue(ValueFormatter.ToText(value));
    }

    /// <summary>
    /// Writes a double, substituting <c>null</c> for the values JSON cannot represent at all.
    /// <para>
    /// <c>Utf8JsonWriter.WriteNumberValue</c> throws on <see cref="double.NaN"/> and the infinities
    /// rather than producing invalid output.
    /// </para>
    /// </summary>
    private static void WriteNumber(Utf8JsonWriter writer, double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteNumberValue(value);
    }
}
