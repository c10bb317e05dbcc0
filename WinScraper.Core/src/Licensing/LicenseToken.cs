using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WinScraper.Core.Licensing;

/// <summary>
/// A signed entitlement issued by the licensing server.
///
/// Wire format:
///     base64url(payloadJson) + "." + base64url(signature)
/// where the signature is RSA-SHA256 over the exact UTF-8 payload bytes.
///
/// The payload is a flat JSON object:
///     v    : int    – token format version (currently 1)
///     ed   : string – "trial" | "pro"
///     lic  : string – licence key
///     email: string – licence e-mail address
///     mid  : string – machine id the token is locked to
///     iat  : string – issued-at, UTC, ISO-8601
///     exp  : string – expiry, UTC, ISO-8601 (omitted/empty = never expires)
///     max  : int    – record cap per run
///     seat : int    – this computer's seat number
///     seats: int    – total seats for this licence
/// </summary>
public sealed class LicenseToken
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// LicenseKey is left null here; Populate sets it, and it can stay null on a trial.
    /// </summary>
    private LicenseToken(string raw)
    {
        Raw = raw;
        Email = string.Empty;
        MachineId = string.Empty;
    }

    public int Version { get; private set; }

    public LicenseEdition Edition { get; private set; }

    public string LicenseKey { get; private set; }

    public string Email { get; private set; }

    public string MachineId { get; private set; }

    public DateTime IssuedUtc { get; private set; }

    public DateTime? ExpiresUtc { get; private set; }

    public int MaxRecords { get; private set; }

    public int Seat { get; private set; }

    public int Seats { get; private set; }

    /// <summary>The original, compact token string exactly as it came off the wire.</summary>
    public string Raw { get; }

    /// <summary>
    /// Parses a token and verifies its RSA signature against the embedded public key.
    /// </summary>
    /// <param name="token">Compact token string.</param>
    /// <param name="parsed">The parsed token, only valid when <c>true</c> is returned.</param>
    /// <param name="error">A short machine-readable reason when parsing/verification fails.</param>
    /// <returns><c>true</c> when the signature verifies and the payload is well-formed.</returns>
    public static bool TryParse(string token, out LicenseToken? parsed, out string? error)
    {
        parsed = null;
        error = null;

        if (string.IsNullOrWhiteSpace(token))
        {
            error = "empty";
            return false;
        }

        var trimmed = token.Trim();
        var dot = trimmed.IndexOf('.');
        // Exactly one '.' is required, with a non-empty part on each side.
        if (dot <= 0 || dot != trimmed.LastIndexOf('.') || dot == trimmed.Length - 1)
        {
            error = "malformed";
            return false;
        }

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            payloadBytes = FromBase64Url(trimmed.Substring(0, dot));
            signatureBytes = FromBase64Url(trimmed.Substring(dot + 1));
        }
        catch (Exception)
        {
            error = "malformed";
            return false;
        }

        if (payloadBytes.Length == 0 || signatureBytes.Length == 0)
        {
            error = "malformed";
            return false;
        }

        // The signature is checked over the decoded bytes before any JSON parsing, so unsigned
        // content never reaches the parser.
        if (!VerifySignature(payloadBytes, signatureBytes))
        {
            error = "bad_signature";
            return false;
        }

        // Raw keeps the trimmed string, which is what the vault later saves.
        var token2 = new LicenseToken(trimmed);
        try
        {
            using var document = JsonDocument.Parse(payloadBytes);
            if (!Populate(document.RootElement, token2, out var fieldError))
            {
                error = fieldError;
                return false;
            }
        }
        catch (Exception)
        {
            error = "bad_payload";
            return false;
        }

        parsed = token2;
        return true;
    }

    /// <summary>True when the token has an expiry date that has already passed relative to <paramref name="utcNow"/>.</summary>
    public bool IsExpiredAt(DateTime utcNow)
        => ExpiresUtc.HasValue && utcNow >= ExpiresUtc.Value;

    // ------------------------------------------------------------------ internals

    internal static bool VerifySignature(byte[] payloadBytes, byte[] signatureBytes)
    {
        try
        {
            // The key is imported on every call; any import or verify exception counts as an
            // invalid signature.
            var der = Convert.FromBase64String(LicensePublicKey.PublicKeyDerBase64);
            using var rsa = RSA.Create();
            rsa.ImportRSAPublicKey(der, out _);
            // The padding and hash must match how the server signs; PKCS#1 v1.5 with SHA-256.
            return rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool Populate(JsonElement root, LicenseToken target, out string? error)
    {
        error = null;

        if (root.ValueKind != JsonValueKind.Object)
        {
            error = "bad_payload";
            return false;
        }

        target.Version = ReadInt(root, "v", 0);
        if (target.Version != CurrentVersion)
        {
            error = "unsupported_version";
            return false;
        }

        var edition = ReadString(root, "ed");
        if (string.Equals(edition, "trial", StringComparison.OrdinalIgnoreCase))
            target.Edition = LicenseEdition.Trial;
        else if (string.Equals(edition, "pro", StringComparison.OrdinalIgnoreCase))
            target.Edition = LicenseEdition.Pro;
        else
        {
            error = "bad_edition";
            return false;
        }

        target.Email = ReadString(root, "email") ?? string.Empty;
        target.MachineId = ReadString(root, "mid") ?? string.Empty;
        if (target.Email.Length == 0 || target.MachineId.Length == 0)
        {
            error = "missing_field";
            return false;
        }

        var key = ReadString(root, "lic");
        // A blank key is stored as null, so Pro can be required to have one.
        target.LicenseKey = string.IsNullOrWhiteSpace(key) ? null : key!.Trim();

        // A Pro token must carry a licence key.
        if (target.Edition == LicenseEdition.Pro && target.LicenseKey is null)
        {
            error = "missing_field";
            return false;
        }

        if (!TryReadDate(root, "iat", out var issued) || issued is null)
        {
            error = "bad_date";
            return false;
        }

        target.IssuedUtc = issued.Value;

        if (!TryReadDate(root, "exp", out var expires))
        {
            error = "bad_date";
            return false;
        }

        target.ExpiresUtc = expires;
        // A trial must expire; only Pro may have a null expiry, meaning lifetime.
        if (target.Edition == LicenseEdition.Trial && target.ExpiresUtc is null)
        {
            error = "missing_field";
            return false;
        }

        var max = ReadInt(root, "max", 0);
        // Negative caps and seat numbers are clamped to 0. For a trial, LicenseService then
        // substitutes the default cap.
        target.MaxRecords = max < 0 ? 0 : max;
        target.Seat = Math.Max(0, ReadInt(root, "seat", 0));
        target.Seats = Math.Max(0, ReadInt(root, "seats", 0));
        return true;
    }

    private static string? ReadString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element))
            return null;

        return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
    }

    private static int ReadInt(JsonElement root, string name, int fallback)
    {
        if (!root.TryGetProperty(name, out var element))
            return fallback;

        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var asNumber))
            return asNumber;

        // Numbers sent as strings, for example "20", are accepted too.
        if (element.ValueKind == JsonValueKind.String &&
            int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var asText))
            return asText;

        return fallback;
    }

    private static bool TryReadDate(JsonElement root, string name, out DateTime? value)
    {
        value = null;

        if (!root.TryGetProperty(name, out var element) ||
            element.ValueKind == JsonValueKind.Null ||
            element.ValueKind == JsonValueKind.Undefined)
        {
            // Absent and null are both valid here; callers decide whether the field is required.
            return true; // missing/null date = treat as absent (e.g. exp = null on a Pro token)
        }

        if (element.ValueKind != JsonValueKind.String)
            return false;

        var text = element.GetString();
        if (string.IsNullOrWhiteSpace(text))
            return true;

        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            return false;

        value = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        return true;
    }

    internal static byte[] FromBase64Url(string text)
    {
        var builder = new StringBuilder(text.Length + 3);
        foreach (var c in text)
        {
            builder.Append(c switch
            {
                '-' => '+',
                '_' => '/',
                _ => c,
            });
        }

        // Restores stripped padding. A remainder of 1 is left as is, so FromBase64String throws
        // and the token is treated as malformed.
        switch (builder.Length % 4)
        {
            case 2:
                builder.Append("==");
                break;
            case 3:
                builder.Append('=');
                break;
            default:
                break;
        }

        return Convert.FromBase64String(builder.ToString());
    }
}
