using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using WinScraper.Core.Localization;
using WinScraper.Core.Settings;

namespace WinScraper.Core.Licensing;

/// <summary>
/// Single entry point for every licensing question the rest of the application asks:
/// "what is the current licence?", "start a trial", "activate this key", "refresh…".
///
/// Threading model
/// ---------------
/// • <see cref="Initialize"/> and <see cref="Current"/> are safe to call from anywhere; the
///   shared state is guarded by a lock and published as a <see cref="LicenseStatus"/> snapshot.
/// • Every public method that talks to the server is asynchronous.
/// </summary>
public static class LicenseService
{
    /// <summary>
    /// Trial length in days; the offline trial's expiry is the issue time plus this, and the
    /// user-facing "14-day" texts assume the same figure.
    /// </summary>
    private const int TrialDays = 14;

    /// <summary>
    /// Slack passed to the clock ledger so small clock corrections are not reported as a rollback.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromDays(1);

    private static readonly object Gate = new();
    private static LicenseClient? _client;
    private static LicenseToken? _token;
    /// <summary>
    /// Starts as "not activated" with an empty machine id, so Current never returns null even
    /// before Initialize runs.
    /// </summary>
    private static LicenseStatus _status = LicenseStatus.NotActivated(string.Empty);
    /// <summary>
    /// Offline until Initialize has read a configured endpoint, so nothing reaches the server
    /// before that.
    /// </summary>
    private static bool _offlineMode = true;
    private static bool _initialized;

    /// <summary>Raised whenever <see cref="Current"/> changes.</summary>
    public static event EventHandler? Changed;

    /// <summary>A snapshot of the current licence state. Never null, never blocks.</summary>
    public static LicenseStatus Current
    {
        // The lock returns a reference to the snapshot. Writers replace _status rather than
        // mutating it (see UpdateStatus), so the caller's copy stays consistent.
        get { lock (Gate) return _status; }
    }

    /// <summary>
    /// True while the application has no usable licence at all (never activated, revoked or
    /// trial over) and therefore must already be in degraded mode.
    /// </summary>
    public static bool NeedsActivation
    {
        get
        {
            // Read the snapshot once so Edition and CanRun are evaluated against the same status.
            var status = Current;
            return status.Edition == LicenseEdition.None || !status.CanRun;
        }
    }

    /// <summary>
    /// True while running detached from the license server. Offline the ordinary trial and
    /// purchase flows operate against the local entitlement and the server is never contacted.
    /// </summary>
    public static bool IsOfflineMode
    {
        get { lock (Gate) return _offlineMode; }
    }

    /// <summary>Current server endpoint, or an empty string while offline.</summary>
    public static string ServerUrl
    {
        get
        {
            lock (Gate)
            {
                if (_offlineMode) return string.Empty;
                // A client is created on demand by the Client property, so this fallback only
                // shows before one exists.
                return _client?.ServerUrl ?? "https://license-server.example";
            }
        }
    }

    /// <summary>
    /// Restores the locally cached licence (if any) and prepares the server endpoint from
    /// <paramref name="settings"/>. Call once from the start-up window before anything asks for
    /// the licence state. Performs no network I/O.
    /// </summary>
    /// <remarks>
    /// With no server endpoint configured this enters the <em>offline</em> mode: the licence
    /// state comes from the device-bound local entitlement and no network request is ever made.
    /// </remarks>
    public static void Initialize(AppSettings? settings)
    {
        // Read the machine id and the clock ledger before branching, so online and offline
        // start-ups agree on both.
        var machineId = MachineIdentity.Current;
        // Always read the ledger so a detected clock rollback survives a restart instead of
        // silently handing back a fresh trial start.
        var clockTampered = LicenseVault.ObserveClock(ClockTolerance);

        // A blank endpoint means offline mode, so any stored server token is deliberately
        // ignored and the device runs straight off its own entitlement.
        if (string.IsNullOrWhiteSpace(ReadConfiguredServerUrl(settings)))
        {
            // Build the offline status outside the lock, so vault reads do not hold Gate.
            var offline = BuildOfflineStatus(ReadOwnEntitlement(machineId), machineId, clockTampered);
            lock (Gate)
            {
                _offlineMode = true;
                _client = null;
                _token = null;
                _status = offline;
                _initialized = true;
            }
            RaiseChanged();
            return;
        }

        // A token on disk is only used when it parses, its signature verifies, and it was issued
        // for this computer; otherwise the state starts as not activated.
        var raw = LicenseVault.Load();
        LicenseToken? token = null;
        if (!string.IsNullOrEmpty(raw) && LicenseToken.TryParse(raw, out var parsed, out _) &&
            parsed is not null &&
            string.Equals(parsed.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
        {
            token = parsed;
        }

        // All fields are published in one locked step, so no reader can see the new client paired
        // with the old token.
        lock (Gate)
        {
            _offlineMode = false;
            _client = new LicenseClient(ResolveServerUrl(settings));
            _token = token;
            // LastCheckUtc comes from the vault, so the time of the last successful check survives
            // restarts.
            _status = token is null
                ? LicenseStatus.NotActivated(machineId)
                : BuildStatus(token, clockTampered, reply: null, lastChecked: LicenseVault.LastCheckUtc,
                              lastCheckFailed: false);
            _initialized = true;
        }

        RaiseChanged();
    }

    /// <summary>
    /// Starts a 14-day trial for <paramref name="email"/>.
    /// Returns <c>trial_already_used</c> when the e-mail address (or this computer) already
    /// had one.
    /// </summary>
    public static async Task<LicenseOperationResult> StartTrialAsync(string email, CancellationToken ct)
    {
        EnsureInitialized();
        // Offline, the e-mail address is ignored and the local trial is granted instead.
        if (IsOfflineMode)
            return StartTrialOffline();
        if (!IsProbablyEmail(email))
            return Failure("invalid_email");

        // The address is trimmed here as well, because IsProbablyEmail only trims its own copy.
        var reply = await Client.StartTrialAsync(email.Trim(), ct).ConfigureAwait(false);
        return ApplyReply(reply);
    }

    /// <summary>Activates a purchased licence key on this computer.</summary>
    public static async Task<LicenseOperationResult> ActivateAsync(string licenseKey, CancellationToken ct)
    {
        EnsureInitialized();
        if (IsOfflineMode)
            return ActivateOffline(licenseKey);
        // Normalize may return null for unusable input; both that case and a malformed key are
        // refused before any network call.
        var key = LicenseKeys.Normalize(licenseKey);
        if (key is null || !LicenseKeys.IsValid(key))
            return Failure("invalid_key");

        var reply = await Client.ActivateAsync(key, ct).ConfigureAwait(false);
        return ApplyReply(reply);
    }

    /// <summary>
    /// Grants the 14-day record-limited trial while running offline. No network request is made
    /// and no e-mail address is asked for. An existing trial on this computer is kept; once it
    /// has run out, the command fails.
    /// </summary>
    public static LicenseOperationResult StartTrialOffline()
    {
        EnsureInitialized();

        var machineId = MachineIdentity.Current;
        // Observe the clock again rather than trusting the flag from start-up, because a rollback
        // may have happened while the application was running.
        var clockTampered = LicenseVault.ObserveClock(ClockTolerance);
        var existing = ReadOwnEntitlement(machineId);

        if (existing is not null)
        {
            if (existing.Edition == LicenseEdition.Pro)
            {
                // Already owns the product here – not a failure, the caller only reports it.
                Publish(existing, machineId, clockTampered);
                return Success();
            }

            // An existing entitlement can only be the trial (a purchase replaces it outright).
            // Once it has run out, report that instead of starting the trial clock running again.
            var recordConsumed = existing.ExpiresUtc.HasValue &&
                (clockTampered || DateTime.UtcNow >= existing.ExpiresUtc.Value);
            // Publish even when failing, so the UI shows the expired trial rather than stale
            // state.
            Publish(existing, machineId, clockTampered);
            return recordConsumed ? Failure("trial_already_used") : Success();
        }

        var now = DateTime.UtcNow;
        var entitlement = new OfflineEntitlement
        {
            Version = 1,
            Edition = LicenseEdition.Trial,
            LicenseKey = null,
            Serial = 0,
            MachineId = machineId,
            IssuedUtc = now,
            ExpiresUtc = now.AddDays(TrialDays),
            MaxRecords = LicenseStatus.DefaultTrialRecordCap,
        };
        LicenseVault.SaveEntitlement(entitlement);
        // A freshly created entitlement is published without the tamper flag; the rollback only
        // counts against an existing trial.
        Publish(entitlement, machineId, clockTampered: false);
        return Success();
    }

    /// <summary>
    /// Unlocks the application locally, without the server, from an offline licence key.
    /// A lifetime key unlocks forever; a key with an expiry grants the full product until that
    /// date. Bound to this device, exactly like a server licence.
    /// </summary>
    public static LicenseOperationResult ActivateOffline(string licenseKey)
    {
        EnsureInitialized();

        if (!OfflineLicenseKey.TryParse(licenseKey, out var parsed, out _) || parsed is null)
            return Failure("invalid_key");

        var now = DateTime.UtcNow;
        // A key produced with a date that has already passed is refused: this is exactly how a
        // time-limited key expires.
        if (parsed.ExpiresUtc.HasValue && now >= parsed.ExpiresUtc.Value)
            return Failure("expired_key");

        var machineId = MachineIdentity.Current;
        var entitlement = new OfflineEntitlement
        {
            Version = 1,
            Edition = LicenseEdition.Pro,
            LicenseKey = parsed.Formatted,
            Serial = parsed.Serial,
            MachineId = machineId,
            IssuedUtc = now,
            ExpiresUtc = parsed.ExpiresUtc,
            MaxRecords = 0,
        };
        // Saving replaces any stored trial entitlement, which is why an existing entitlement can
        // be assumed to be a trial or a purchase.
        LicenseVault.SaveEntitlement(entitlement);
        Publish(entitlement, machineId, clockTampered: false);
        return Success();
    }

    /// <summary>
    /// Contacts the server (or the offline vault) to confirm that the licence is still valid.
    /// An unreachable server or a non-decisive rejection keeps the locally cached status, so
    /// "check periodically" never locks anyone out.
    /// </summary>
    public static async Task<LicenseOperationResult> RefreshAsync(CancellationToken ct)
    {
        EnsureInitialized();

        if (IsOfflineMode)
        {
            // Re-read from the device-bound store: picks up an expiry and a clock rollback
            // detected while the application stays open. Never touches the network.
            var offlineMachine = MachineIdentity.Current;
            // The tamper flag is re-evaluated on every refresh.
            var offlineClock = LicenseVault.ObserveClock(ClockTolerance);
            var entitlement = ReadOwnEntitlement(offlineMachine);
            Publish(entitlement, offlineMachine, offlineClock);
            return entitlement is null ? Failure("not_activated") : Success();
        }

        LicenseToken? token;
        // Copy the token under the lock, then await without holding it.
        lock (Gate) { token = _token; }

        if (token is null)
            return Failure("not_activated");

        var reply = await Client.ValidateAsync(token.LicenseKey, ct).ConfigureAwait(false);
        if (!reply.Reachable)
        {
            // Server unreachable – keep the cached status usable for now.
            UpdateStatus(status => status.LastCheckFailed = true);
            return Failure(reply.Error ?? "network", reply);
        }

        if (reply.Ok)
            return ApplyReply(reply);

        // A genuine rejection of the cached token is only carried out for decisive reasons;
        // everything else keeps the cached status so the user can retry.
        if (string.Equals(reply.Error, "revoked", StringComparison.OrdinalIgnoreCase))
        {
            Revoke(token);
            return Failure("revoked", reply);
        }

        UpdateStatus(status =>
        {
            status.LastCheckFailed = false;
            // A zero or negative seat count in a rejection leaves the known values unchanged.
            status.SeatsUsed = reply.SeatsUsed > 0 ? reply.SeatsUsed : status.SeatsUsed;
            status.SeatsAllowed = reply.SeatsAllowed > 0 ? reply.SeatsAllowed : status.SeatsAllowed;
        });
        return Failure(reply.Error ?? "server_error", reply);
    }

    /// <summary>
    /// Releases this computer's seat on the licence server and forgets the local licence.
    /// The only way to return a licence to "not activated" on a still-working computer.
    /// </summary>
    public static async Task<LicenseOperationResult> DeactivateAsync(CancellationToken ct)
    {
        EnsureInitialized();

        if (IsOfflineMode)
        {
            // There is no seat to release offline; the local licence is simply removed.
            ClearLocal();
            return Success();
        }

        LicenseToken? token;
        lock (Gate) { token = _token; }

        // With no token or no key, the server is not contacted and only the local state is
        // cleared.
        if (token is null || string.IsNullOrEmpty(token.LicenseKey))
        {
            ClearLocal();
            return Success();
        }

        var reply = await Client.DeactivateAsync(token.LicenseKey, ct).ConfigureAwait(false);
        if (!reply.Reachable)
        {
            // On network failure the local licence is kept, so the seat is not left held on the
            // server while the device thinks it is free.
            UpdateStatus(status => status.LastCheckFailed = true);
            return Failure(reply.Error ?? "network", reply);
        }

        // An invalid/revoked key means there is nothing left to release – the local licence is
        // gone either way, so count that as a successful deactivation.
        var gone = string.Equals(reply.Error, "invalid_key", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(reply.Error, "revoked", StringComparison.OrdinalIgnoreCase);
        if (!reply.Ok && !gone)
            return Failure(reply.Error ?? "server_error", reply);

        ClearLocal();
        return Success();
    }

    /// <summary>
    /// Clamps an operator-requested record count to what this computer is entitled to.
    /// Anything but an active Pro licence is capped at the status ceiling so the application
    /// keeps running in degraded mode and the user can be pushed to start a trial or buy.
    /// </summary>
    public static int ClampRecordLimit(int requestedMaxRecords)
    {
        var status = Current;
        // A negative request is treated as 0, which means "unlimited" before any cap is applied.
        var requested = requestedMaxRecords < 0 ? 0 : requestedMaxRecords;

        // A revoked Pro status is still capped.
        if (status.IsPro && !status.IsRevoked)
            return requested; // 0 = unlimited, kept as is

        var cap = status.MaxRecordsPerRun;
        if (cap <= 0)
            cap = LicenseStatus.DefaultTrialRecordCap; // never trust a zero ceiling

        // Example: cap 20 → a request of 0 (unlimited) or 50 gives 20, and a request of 7 gives 7.
        if (requested == 0 || requested > cap)
            return cap;

        return requested;
    }

    // ------------------------------------------------------------------ internals

    private static LicenseClient Client
    {
        // Lazily creates a client for the default endpoint if Initialize left it null, for example
        // after offline start-up.
        get { lock (Gate) return _client ?? (_client = new LicenseClient("https://license-server.example")); }
    }

    private static void EnsureInitialized()
    {
        lock (Gate)
        {
            // The check is released before calling Initialize, so two racing callers may both
            // initialize; the later one simply republishes the same state.
            if (_initialized)
                return;
        }

        // Without settings the endpoint is blank, so a lazy start always lands in offline mode.
        Initialize(settings: null);
    }

    private static LicenseOperationResult ApplyReply(ServerReply reply)
    {
        if (!reply.Reachable)
        {
            UpdateStatus(status => status.LastCheckFailed = true);
            return Failure(reply.Error ?? "network", reply);
        }

        if (!reply.Ok)
            return Failure(reply.Error ?? "server_error", reply);

        // The reply token is verified just like a stored one; an OK reply with an unsigned or
        // corrupt token is rejected.
        if (!LicenseToken.TryParse(reply.Token, out var token, out var tokenError) || token is null)
            return Failure("invalid_token", reply);

        // Never accept a token that was issued for a different computer.
        if (!string.Equals(token.MachineId, MachineIdentity.Current, StringComparison.OrdinalIgnoreCase))
            return Failure("wrong_machine", reply);

        var now = DateTime.UtcNow;
        // Persist the token and timestamps before publishing, so a crash after publishing cannot
        // leave the UI ahead of the vault.
        LicenseVault.Save(token.Raw);
        LicenseVault.LastCheckUtc = now;
        // Re-anchors the clock ledger to now after a successful server check.
        LicenseVault.LastSeenClockUtc = now;

        lock (Gate)
        {
            _token = token;
            // A server-confirmed token clears any earlier tamper flag.
            _status = BuildStatus(token, clockTampered: false, reply, now, lastCheckFailed: false);
            _initialized = true;
        }

        RaiseChanged();
        return Success();
    }

    private static void Revoke(LicenseToken? token)
    {
        // Clear the vault first, so a restart cannot restore the revoked token.
        LicenseVault.Clear();
        var revoked = LicenseStatus.NotActivated(MachineIdentity.Current);
        revoked.IsRevoked = true;
        // The key and e-mail are kept on the revoked status so the UI can still show which licence
        // was cancelled.
        revoked.LicenseKey = token?.LicenseKey;
        revoked.Email = token?.Email;
        revoked.LastCheckedUtc = DateTime.UtcNow;

        lock (Gate)
        {
            _token = null;
            _status = revoked;
        }

        RaiseChanged();
    }

    private static void ClearLocal()
    {
        LicenseVault.Clear();
        var unlicensed = LicenseStatus.NotActivated(MachineIdentity.Current);

        lock (Gate)
        {
            _token = null;
            _status = unlicensed;
        }

        RaiseChanged();
    }

    /// <summary>
    /// The local entitlement, but only when it was issued for this exact computer. Anything
    /// carried over from another device is ignored; corrupt or stale entries are dropped.
    /// </summary>
    private static OfflineEntitlement? ReadOwnEntitlement(string machineId)
    {
        var entitlement = LicenseVault.LoadEntitlement();
        // Only version 1 is understood; any other version reads as no entitlement.
        if (entitlement is null || entitlement.Version != 1)
            return null;
        if (!string.Equals(entitlement.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
            return null;
        // Editions other than Trial and Pro, for example None, are discarded.
        if (entitlement.Edition != LicenseEdition.Trial && entitlement.Edition != LicenseEdition.Pro)
            return null;
        return entitlement;
    }

    private static void Publish(OfflineEntitlement? entitlement, string machineId, bool clockTampered)
    {
        var status = BuildOfflineStatus(entitlement, machineId, clockTampered);

        lock (Gate)
        {
            // Offline state never carries a server token.
            _token = null;
            _status = status;
            _initialized = true;
        }

        RaiseChanged();
    }

    private static LicenseStatus BuildOfflineStatus(OfflineEntitlement? entitlement, string machineId,
        bool clockTampered)
    {
        if (entitlement is null)
            return LicenseStatus.NotActivated(machineId);

        var isTrial = entitlement.Edition == LicenseEdition.Trial;
        var expired = entitlement.ExpiresUtc.HasValue &&
                      (clockTampered || DateTime.UtcNow >= entitlement.ExpiresUtc.Value);

        // A time-limited key that has run out falls back to the unlicensed state; an expired
        // trial stays a trial so it is reported as expired.
        if (!isTrial && expired)
        {
            var lapsed = LicenseStatus.NotActivated(machineId);
            lapsed.LicenseKey = entitlement.LicenseKey;
            lapsed.ExpiresUtc = entitlement.ExpiresUtc;
            lapsed.ClockTampered = clockTampered;
            return lapsed;
        }

        var maxRecords = entitlement.MaxRecords;
        if (isTrial && maxRecords <= 0)
            maxRecords = LicenseStatus.DefaultTrialRecordCap;

        return new LicenseStatus
        {
            Edition = entitlement.Edition,
            LicenseKey = entitlement.LicenseKey,
            Email = null,
            MachineId = machineId,
            ExpiresUtc = entitlement.ExpiresUtc,
            MaxRecordsPerRun = isTrial ? maxRecords : entitlement.MaxRecords,
            SeatsUsed = 0,
            SeatsAllowed = 0,
            LastCheckedUtc = null,
            LastCheckFailed = false,
            ClockTampered = isTrial && clockTampered,
        };
    }

    private static LicenseStatus BuildStatus(LicenseToken token, bool clockTampered, ServerReply? reply,
        DateTime? lastChecked, bool lastCheckFailed)
    {
        var isTrial = token.Edition == LicenseEdition.Trial;
        var maxRecords = token.MaxRecords;
        if (isTrial && maxRecords <= 0)
            maxRecords = LicenseStatus.DefaultTrialRecordCap;

        // Positive server figures override the token's own; zero or missing values fall back to
        // the token.
        var seatsAllowed = reply is not null && reply.SeatsAllowed > 0 ? reply.SeatsAllowed : token.Seats;
        var seatsUsed = reply is not null && reply.SeatsUsed > 0 ? reply.SeatsUsed : token.Seat;

        return new LicenseStatus
        {
            Edition = token.Edition,
            LicenseKey = token.LicenseKey,
            Email = string.IsNullOrWhiteSpace(reply?.Email) ? token.Email : reply!.Email,
            MachineId = MachineIdentity.Current,
            ExpiresUtc = token.ExpiresUtc,
            MaxRecordsPerRun = isTrial ? maxRecords : token.MaxRecords,
            SeatsUsed = seatsUsed < 0 ? 0 : seatsUsed,
            SeatsAllowed = seatsAllowed < 0 ? 0 : seatsAllowed,
            LastCheckedUtc = lastChecked,
            LastCheckFailed = lastCheckFailed,
            ClockTampered = isTrial && clockTampered,
        };
    }

    private static void UpdateStatus(Action<LicenseStatus> change)
    {
        lock (Gate)
        {
            // Copy-on-write: readers holding the old snapshot never see a half-applied change.
            var copy = _status.Clone();
            change(copy);
            _status = copy;
        }

        // Raised outside the lock, so subscribers that read Current cannot deadlock.
        RaiseChanged();
    }

    private static void RaiseChanged()
    {
        try
        {
            Changed?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception)
        {
            // A misbehaving UI subscriber must never take the licence logic down with it.
        }
    }

    private static LicenseOperationResult Success()
        => new(true, null, null, Current);

    private static LicenseOperationResult Failure(string code, ServerReply? reply = null)
        => new(false, code, Describe(code, reply), Current);

    private static string Describe(string code, ServerReply? reply) => code switch
    {
        "network" => Text("license.error.network",
            "The licence server could not be reached. Check your internet connection and try again."),
        "not_configured" => Text("license.error.notConfigured",
            "No licence server address is configured. Set it under Tools then Settings."),
        "invalid_key" => Text("license.error.invalidKey",
            "That licence key was not recognised."),
        "expired_key" => Text("license.error.expiredKey",
            "That licence key has expired. Please contact support for a new one."),
        "seats_full" => Text("license.error.seatsFull",
            string.Format(
                CultureInfo.CurrentCulture,
                "This licence is already in use on {0} computers. Release one of them first.",
                reply is not null && reply.SeatsAllowed > 0 ? reply.SeatsAllowed : 5),
            reply is not null && reply.SeatsAllowed > 0 ? reply.SeatsAllowed : 5),
        "trial_already_used" => IsOfflineMode
            ? Text("license.error.trialUsedHere",
                "The free trial has already been used on this computer.")
            : Text("license.error.trialUsed",
                "A trial has already been used for this e-mail address or this computer."),
        "revoked" => Text("license.error.revoked",
            "This licence has been cancelled. Please contact support."),
        "trial_expired" => Text("trial.expiredMessage",
            "Your 14-day trial has finished. Buy the full version to keep using WinScraper Pro."),
        "invalid_email" => Text("activation.emailInvalid", "That does not look like an e-mail address."),
        "not_activated" => Text("license.status.none", "Not activated"),
        _ => Text("license.error.server",
            string.Format(
                CultureInfo.CurrentCulture,
                "The licence server reported a problem: {0}",
                string.IsNullOrWhiteSpace(reply?.Message) ? code : reply!.Message),
            string.IsNullOrWhiteSpace(reply?.Message) ? code : reply!.Message),
    };

    /// <summary>
    /// Reads a translation and falls back to English when the key is missing, so a half-finished
    /// language file can never surface as raw key text.
    /// </summary>
    private static string Text(string key, string fallback, params object?[] args)
    {
        try
        {
            var text = args.Length == 0 ? Loc.T(key) : Loc.T(key, args);
            // Loc.T is treated as missing when it returns empty text or echoes the key.
            return string.IsNullOrEmpty(text) || string.Equals(text, key, StringComparison.Ordinal) ? fallback : text;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    private static bool IsProbablyEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        var value = email.Trim();
        // 254 is the overall length limit; the check only ensures a single '@' with a dotted
        // domain after it.
        if (value.Length > 254 || value.IndexOf(' ') >= 0)
            return false;

        var at = value.IndexOf('@');
        // Rejects a leading '@', more than one '@', and a trailing '@'.
        if (at <= 0 || at != value.LastIndexOf('@') || at == value.Length - 1)
            return false;

        var domain = value.Substring(at + 1);
        var dot = domain.IndexOf('.');
        return dot > 0 && dot < domain.Length - 1;
    }

    private static string ResolveServerUrl(AppSettings? settings)
    {
        var configured = ReadConfiguredServerUrl(settings);
        // A trailing slash is removed, so joining paths later does not produce "//".
        return (string.IsNullOrWhiteSpace(configured) ? "https://license-server.example" : configured!)
            .Trim()
            .TrimEnd('/');
    }

    /// <summary>
    /// Reads the licence server address from the application settings using reflection.
    /// Recognised property names are tried in order; null is returned when none is set.
    /// </summary>
    private static string? ReadConfiguredServerUrl(AppSettings? settings)
    {
        if (settings is null)
            return null;

        // The first name that is a readable string property with a non-blank value wins.
        foreach (var name in new[] { "LicenseServerUrl", "LicenseServer", "LicenseServerAddress" })
        {
            try
            {
                // Reflection lets settings types without any of these properties compile and run
                // as offline.
                var property = settings.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (property is null || !property.CanRead || property.PropertyType != typeof(string))
                    continue;

                if (property.GetValue(settings) is string value && !string.IsNullOrWhiteSpace(value))
                    return value;
            }
            catch (Exception)
            {
                // An unreadable or missing setting just means "not configured".
            }
        }

        return null;
    }
}
