using System.Text;
using System.Text.RegularExpressions;
using WinScraper.Core.Utils;

namespace WinScraper.Core.Licensing;

/// <summary>Server licence keys: 20 letters and digits in four groups of five, e.g. <c>ABCDE-12345-FGHIJ-67890</c>.</summary>
public static class LicenseKeys
{
    private static readonly Regex Shape = new("^[A-Z0-9]{5}(-[A-Z0-9]{5}){3}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The key in its canonical form: upper case, spaces and dashes dropped, regrouped by five.
    /// Null when nothing is left.
    /// </summary>
    public static string? Normalize(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        var compact = new string(key!.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();
        if (compact.Length == 0) return null;

        var builder = new StringBuilder(compact.Length + compact.Length / 5);
        for (var i = 0; i < compact.Length; i++)
        {
            if (i > 0 && i % 5 == 0) builder.Append('-');
            builder.Append(compact[i]);
        }
        return builder.ToString();
    }

    /// <summary>True for a key of the canonical shape.</summary>
    public static bool IsValid(string? key) => key is not null && Shape.IsMatch(key);
}

/// <summary>
/// A licence key that unlocks the program without a server:
/// <c>WSO1.base64url(payload).base64url(signature)</c>, where the payload is the JSON
/// <c>{"Edition": "Full" | "FullWithExpiry", "Serial": n, "ExpiresUtc": date}</c> and the signature
/// is RSA-SHA256 over it, checked against <see cref="LicensePublicKey"/> exactly like a server token.
/// </summary>
public sealed class OfflineLicenseKey
{
    private const string Prefix = "WSO1.";

    private OfflineLicenseKey(string formatted, OfflineEdition edition, int serial, DateTime? expiresUtc)
    {
        Formatted = formatted;
        Edition = edition;
        Serial = serial;
        ExpiresUtc = expiresUtc;
    }

    /// <summary>The key as stored: without the white space a paste may add.</summary>
    public string Formatted { get; }

    public OfflineEdition Edition { get; }

    public int Serial { get; }

    /// <summary>End of a <see cref="OfflineEdition.FullWithExpiry"/> key; null for a lifetime key.</summary>
    public DateTime? ExpiresUtc { get; }

    public static bool TryParse(string? text, out OfflineLicenseKey? parsed, out string? error)
    {
        parsed = null;
        var formatted = new string((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        var parts = formatted.Split('.');
        if (!formatted.StartsWith(Prefix, StringComparison.Ordinal) || parts.Length != 3)
        {
            error = "malformed";
            return false;
        }

        byte[] payload;
        try
        {
            payload = LicenseToken.FromBase64Url(parts[1]);
            if (payload.Length == 0 || !LicenseToken.VerifySignature(payload, LicenseToken.FromBase64Url(parts[2])))
            {
                error = "bad_signature";
                return false;
            }
        }
        catch (FormatException)
        {
            error = "malformed";
            return false;
        }

        KeyPayload? body;
        try
        {
            body = Json.Deserialize<KeyPayload>(Encoding.UTF8.GetString(payload));
        }
        catch (Exception)
        {
            body = null;
        }

        // A lifetime key carries no date; a time-limited one must.
        if (body is null || body.Edition == OfflineEdition.None ||
            (body.Edition == OfflineEdition.FullWithExpiry) != body.ExpiresUtc.HasValue)
        {
            error = "bad_payload";
            return false;
        }

        error = null;
        var expires = body.ExpiresUtc.HasValue ? DateTime.SpecifyKind(body.ExpiresUtc.Value.ToUniversalTime(), DateTimeKind.Utc) : (DateTime?)null;
        parsed = new OfflineLicenseKey(formatted, body.Edition, body.Serial, expires);
        return true;
    }

    private sealed class KeyPayload
    {
        public OfflineEdition Edition { get; set; }

        public int Serial { get; set; }

        public DateTime? ExpiresUtc { get; set; }
    }
}

/// <summary>
/// The public half of the key that signs licence tokens and offline keys (PKCS#1 RSAPublicKey, DER,
/// base64). The private half is held by the vendor alone.
/// </summary>
public static class LicensePublicKey
{
    public const string PublicKeyDerBase64 =
        "MIIBCgKCAQEAh5RJqGW+g1KgCAuL79rJpQDmJSoXUe2WKKmMMCFeryhKkKbcahITPfRcVNa+Fobu67vmvmCYwFkYaTPYdR380LBMZ1MFS8VtPo+fN0HmP9TTrm4omMu9UZx3orYcmgvfdmLPSG4hshbCq6gz7Oq7yoJxC7w1HlHmF7p75zB5ucjnoA15SF0RvhKg4D6xD0of+WJQmx+vwHl2nvvCc/h0JSEyFVU69iXIXuq58x7y/NNDnd+5hYs2ifX1KFsdY+uzHrOsJzFpt9/zYIUbFXo6hTmoTh3SvxGfxWB7MViGRbrmhK6uLJM1KXrwNOKdN9+4OtNK2Ir1BNc/fULoS6m+NQIDAQAB";
}
