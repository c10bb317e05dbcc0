namespace WinScraper.Core.Models;

/// <summary>What a field extracts from the page or the run.</summary>
public enum FieldValueKind
{
    /// <summary>
    /// Text and Html read element content; Attribute reads one named attribute.
    /// </summary>
    Text,
    Html,
    Attribute,
    /// <summary>
    /// Exists and Count describe matches, not content.
    /// </summary>
    Exists,
    Count,
    RowIndex,
    PageNumber,
    PageUrl,
    Constant
}
