namespace WinScraper.Core.Models;

/// <summary>Kind of value a user-supplied input accepts.</summary>
public enum InputKind
{
    /// <summary>
    /// Password inputs accept text but are meant to be masked.
    /// </summary>
    Text,
    Password,
    Number,
    Checkbox,
    Choice,
    Url
}
