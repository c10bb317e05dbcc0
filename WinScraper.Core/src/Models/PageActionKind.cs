namespace WinScraper.Core.Models;

/// <summary>Kind of browser action performed by the action engine.</summary>
public enum PageActionKind
{
    /// <summary>
    /// Wait pauses for a time; WaitForSelector waits for an element to appear.
    /// </summary>
    Wait,
    WaitForSelector,
    Click,
    Type,
    Scroll,
    ScrollIntoView,
    PressKey,
    Navigate,
    Script,
    /// <summary>Remove every element matching the selector from the page.</summary>
    Remove
}
