using System.Text.Json.Serialization;

namespace WinScraper.Core.Licensing;

/// <summary>How a license key is validated.</summary>
public enum OfflineEdition
{
    /// <summary>
    /// No offline validation applies.
    /// </summary>
    None,
    /// <summary>Signed key — validated offline, no server needed.</summary>
    Full,
    /// <summary>Full key with expiry.</summary>
    FullWithExpiry
}

/// <summary>What the app is allowed to do right now.</summary>
public enum LicenseEdition
{
    /// <summary>
    /// Reached once the trial has expired and no valid license is present.
    /// </summary>
    None,   // trial expired, no valid license
    Trial,  // within the trial window
    Pro     // valid license key
}
