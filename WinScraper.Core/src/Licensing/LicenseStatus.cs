using System;

namespace WinScraper.Core.Licensing;

/// <summary>
/// A snapshot of the licence state of this computer at the moment it was produced.
/// </summary>
public sealed class LicenseStatus
{
    /// <summary>
    /// Hard ceiling shown for a trial licence even when the server omits or zeroes the value,
    /// so the trial is always visibly record-limited.
    /// </summary>
    public const int DefaultTrialRecordCap = 20;

    public LicenseEdition Edition { get; set; } = LicenseEdition.None;

    public string MachineId { get; set; } = string.Empty;

    public string? LicenseKey { get; set; }

    public string? Email { get; set; }

    public DateTime? ExpiresUtc { get; set; }

    /// <summary>
    /// Defaults to the trial cap, so a status built without setting it stays limited.
    /// </summary>
    public int MaxRecordsPerRun { get; set; } = DefaultTrialRecordCap;

    public int SeatsUsed { get; set; }

    public int SeatsAllowed { get; set; }

    public DateTime? LastCheckedUtc { get; set; }

    /// <summary>True when the most recent contact with the licence server failed.</summary>
    public bool LastCheckFailed { get; set; }

    /// <summary>True when the server explicitly reported this licence as revoked.</summary>
    public bool IsRevoked { get; set; }

    /// <summary>True when the local clock was rolled back – trial days no longer count down.</summary>
    public bool ClockTampered { get; set; }

    public bool IsTrial => Edition == LicenseEdition.Trial;

    public bool IsPro => Edition == LicenseEdition.Pro;

    /// <summary>True when the licence period (trial or paid term) has run out, or the clock was tampered with.</summary>
    public bool IsExpired
        => ExpiresUtc.HasValue && (ClockTampered || DateTime.UtcNow >= ExpiresUtc.Value);

    /// <summary>
    /// False when the application must already be locked into degraded mode: the
    /// licence is revoked, or the trial has run out.
    /// </summary>
    public bool CanRun
        => !IsRevoked && (!IsTrial || !IsExpired);

    /// <summary>Whole days until expiry (0 when already expired or non-expiring).</summary>
    public int DaysRemaining
    {
        get
        {
            if (!ExpiresUtc.HasValue || IsExpired)
                return 0;

            // Ceiling counts a partial day as a whole one; for example, 1.2 days left shows as 2.
            var days = Math.Ceiling((ExpiresUtc.Value - DateTime.UtcNow).TotalDays);
            return days <= 0 ? 0 : (int)Math.Min(days, int.MaxValue);
        }
    }

    public static LicenseStatus NotActivated(string machineId) => new LicenseStatus
    {
        Edition = LicenseEdition.None,
        MachineId = machineId ?? string.Empty,
        MaxRecordsPerRun = DefaultTrialRecordCap,
    };

    /// <summary>
    /// A shallow copy is enough, because all fields are values or immutable strings.
    /// </summary>
    public LicenseStatus Clone() => (LicenseStatus)MemberwiseClone();
}
