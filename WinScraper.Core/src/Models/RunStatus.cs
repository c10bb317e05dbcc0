namespace WinScraper.Core.Models;

/// <summary>Outcome state for one scraping run (partial success is valid).</summary>
public enum RunStatus
{
    /// <summary>
    /// Running is the only non-final state.
    /// </summary>
    Running,
    Completed,
    Cancelled,
    Failed,
    /// <summary>
    /// The run stopped at a configured limit; the records gathered so far still count as valid.
    /// </summary>
    PartialLimitReached
}
