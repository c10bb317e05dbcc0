using System.Collections.Concurrent;

namespace WinScraper.Core.Localization;

/// <summary>One supported display language.</summary>
public sealed class LanguageInfo
{
    /// <summary>Invariant language code ("en", "fr", ...).</summary>
    public string Code { get; set; } = "en";

    /// <summary>English name, useful in logs and diagnostics regardless of the active language.</summary>
    public string EnglishName { get; set; } = "English";

    /// <summary>Endonym - the language's own name, suitable for a picker shown while another language is active.</summary>
    public string NativeName { get; set; } = "English";

    /// <summary>
    /// The endonym is what pickers show, so each language appears under its own name whatever
    /// language is active.
    /// </summary>
    public override string ToString() => NativeName;
}
