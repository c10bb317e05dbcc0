namespace WinScraper.Core.Updates;

/// <summary>Result of an update check.</summary>
public enum UpdateOutcome
{
    /// <summary>
    /// Failed means the check itself failed; Disabled means no check was made.
    /// </summary>
    UpToDate,
    UpdateAvailable,
    Failed,
    Disabled,
    /// <summary>The manifest was fetched but could not be read.</summary>
    Invalid
}
