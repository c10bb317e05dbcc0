using System.Security.Cryptography;
using System.Text;
using WinScraper.Core.Utils;

namespace WinScraper.Core.Licensing;

/// <summary>The locally held licence of an offline computer: a trial or a key-activated purchase.</summary>
public sealed class OfflineEntitlement
{
    public int Version { get; set; }

    public LicenseEdition Edition { get; set; }

    public string? LicenseKey { get; set; }

    public int Serial { get; set; }

    public string MachineId { get; set; } = string.Empty;

    public DateTime IssuedUtc { get; set; }

    public DateTime? ExpiresUtc { get; set; }

    /// <summary>Record cap per run; 0 = none.</summary>
    public int MaxRecords { get; set; }
}

/// <summary>
/// This computer's licence store, one JSON file in the data folder: the server token, the offline
/// entitlement (sealed to this computer, so an edited or copied entitlement reads as none), the time
/// of the last server check, and the clock ledger that notices a clock set back.
/// </summary>
public static class LicenseVault
{
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(AppPaths.Root, "license.json");

    public static string? Load()
    {
        lock (Gate) return Read().Token;
    }

    public static void Save(string rawToken) => Change(s => s.Token = rawToken);

    public static OfflineEntitlement? LoadEntitlement()
    {
        lock (Gate)
        {
            var state = Read();
            return state.Entitlement is not null && state.Seal == Seal(state.Entitlement) ? state.Entitlement : null;
        }
    }

    public static void SaveEntitlement(OfflineEntitlement entitlement) => Change(s =>
    {
        s.Entitlement = entitlement;
        s.Seal = Seal(entitlement);
    });

    /// <summary>
    /// Forgets the token and a purchased entitlement. A trial entitlement stays: it is this
    /// computer's record that its trial was used.
    /// </summary>
    public static void Clear() => Change(s =>
    {
        s.Token = null;
        s.LastCheckUtc = null;
        if (s.Entitlement?.Edition != LicenseEdition.Trial)
        {
            s.Entitlement = null;
            s.Seal = null;
        }
    });

    /// <summary>Time of the last successful server check.</summary>
    public static DateTime? LastCheckUtc
    {
        get { lock (Gate) return Read().LastCheckUtc; }
        set => Change(s => s.LastCheckUtc = value);
    }

    /// <summary>
    /// The latest clock reading seen. Setting it re-anchors the ledger (after a server-confirmed
    /// time) and forgets an earlier rollback.
    /// </summary>
    public static DateTime? LastSeenClockUtc
    {
        get { lock (Gate) return Read().LastSeenClockUtc; }
        set => Change(s =>
        {
            s.LastSeenClockUtc = value;
            s.ClockRolledBack = false;
        });
    }

    /// <summary>
    /// Compares the clock with the latest reading seen. A clock more than <paramref name="tolerance"/>
    /// behind it is a rollback, remembered from then on; otherwise the reading moves forward.
    /// Returns true once a rollback has been seen.
    /// </summary>
    public static bool ObserveClock(TimeSpan tolerance)
    {
        var rolledBack = false;
        Change(s =>
        {
            var now = DateTime.UtcNow;
            if (s.LastSeenClockUtc is { } seen && now + tolerance < seen)
                s.ClockRolledBack = true;
            else if (s.LastSeenClockUtc is null || now > s.LastSeenClockUtc)
                s.LastSeenClockUtc = now;
            rolledBack = s.ClockRolledBack;
        });
        return rolledBack;
    }

    private static void Change(Action<VaultState> change)
    {
        lock (Gate)
        {
            var state = Read();
            change(state);
            Json.WriteFile(FilePath, state, true);
        }
    }

    private static VaultState Read()
    {
        try
        {
            return File.Exists(FilePath) ? Json.Deserialize<VaultState>(File.ReadAllText(FilePath)) ?? new VaultState() : new VaultState();
        }
        catch (Exception)
        {
            // A corrupt store counts as empty.
            return new VaultState();
        }
    }

    /// <summary>HMAC of the entitlement, keyed to this computer's identity.</summary>
    private static string Seal(OfflineEntitlement entitlement)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("WinScraper.Vault|" + MachineIdentity.Current));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(Json.Serialize(entitlement))));
    }

    private sealed class VaultState
    {
        public string? Token { get; set; }

        public OfflineEntitlement? Entitlement { get; set; }

        public string? Seal { get; set; }

        public DateTime? LastCheckUtc { get; set; }

        public DateTime? LastSeenClockUtc { get; set; }

        public bool ClockRolledBack { get; set; }
    }
}

/// <summary>A stable identifier of this computer, the same on every start.</summary>
public static class MachineIdentity
{
    private static readonly Lazy<string> Id = new(Compute);

    public static string Current => Id.Value;

    private static string Compute()
    {
        var source = Environment.MachineName;
        // Linux keeps a per-installation id here; elsewhere the machine name stands alone.
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.Exists(path)) { source += "|" + File.ReadAllText(path).Trim(); break; }
            }
            catch (Exception)
            {
                // Unreadable: try the next source.
            }
        }

        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
        return BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty);
    }
}
