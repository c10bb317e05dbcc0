using System;
using System.Collections.Generic;
using System.Text.Json;
using WinScraper.Core.Models;

namespace WinScraper.Core.Export;

/// <summary>
/// The set of fields one export carries, and where one record's value for a field is found.
/// <para>
/// Building the column list once here gives all three exporters the same names in the same order,
/// so the CSV header row, the JSON object keys and the XML child elements can never disagree.
/// </para>
/// </summary>
internal sealed class ExportLayout
{
    /// <summary>Field names written when metadata is requested.</summary>
    internal const string IndexColumn = "Index";

    internal const string PageColumn = "PageNumber";

    internal const string SourceColumn = "SourceUrl";

    private readonly HashSet<string> _metadata;

    private ExportLayout(IReadOnlyList<string> columns, HashSet<string> metadata)
    {
        Columns = columns;
        _metadata = metadata;
    }

    /// <summary>Column order: the site's columns exactly as discovered, metadata prepended.</summary>
    internal IReadOnlyList<string> Columns { get; }

    /// <summary>
    /// Builds the layout from the given columns in their order, ignoring blanks and case-insensitive
    /// duplicates. When no column is given, the keys found in the records are used instead.
    /// </summary>
    internal static ExportLayout Create(
        IReadOnlyList<string>? columns,
        IReadOnlyList<ScrapedRecord>? records,
        bool includeMetadata)
    {
        // Column names are compared without regard to case, so "Price" and "price" become one
        // column and the first spelling is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var discovered = new List<string>();

        if (columns is not null)
        {
            foreach (var column in columns)
            {
                if (!string.IsNullOrWhiteSpace(column) && seen.Add(column))
                    discovered.Add(column);
            }
        }

        // Without named columns, the records' own keys make up the layout.
        if (discovered.Count == 0 && records is not null)
        {
            foreach (var record in records)
            {
                if (record?.Values is null)
                    continue;

                foreach (var key in record.Values.Keys)
                {
                    if (!string.IsNullOrWhiteSpace(key) && seen.Add(key))
                        discovered.Add(key);
                }
            }
        }

        var metadata = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The metadata columns come first, in the fixed order Index, PageNumber, SourceUrl.
        var ordered = new List<string>(discovered.Count + 3);

        if (includeMetadata)
        {
            foreach (var name in new[] { IndexColumn, PageColumn, SourceColumn })
            {
                // A site field with the same name keeps its own column; the scraper's value must
                // not overwrite data it never produced.
                if (!seen.Contains(name))
                {
                    metadata.Add(name);
                    ordered.Add(name);
                }
            }
        }

        ordered.AddRange(discovered);

        return new ExportLayout(ordered, metadata);
    }

    /// <summary>The value a record holds for <paramref name="column"/>, or <c>null</c> when it has none.</summary>
    internal object? GetValue(ScrapedRecord record, string column)
    {
        if (record is null)
            return null;

        // Only names recorded as metadata read the record's own properties, so a site column
        // called "Index" still reads its scraped value.
        if (_metadata.Contains(column))
        {
            if (string.Equals(column, IndexColumn, StringComparison.OrdinalIgnoreCase))
                return record.Index;
            if (string.Equals(column, PageColumn, StringComparison.OrdinalIgnoreCase))
                return record.PageNumber;
            if (string.Equals(column, SourceColumn, StringComparison.OrdinalIgnoreCase))
                return record.SourceUrl;
        }

        // A record with no Values gives null for every site column, which becomes an empty cell in
        // CSV and null in JSON.
        return record.Values is null ? null : record[column];
    }
}
