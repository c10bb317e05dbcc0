using System.Net.Http;
using System.Text;
using System.Text.Json;
using WinScraper.Core.Utils;

namespace WinScraper.Core.Licensing;

/// <summary>Outcome of one licensing command, with the licence state it left behind.</summary>
public sealed record LicenseOperationResult(bool Success, string? ErrorCode, string? Message, LicenseStatus Status);

/// <summary>
/// The licence server's answer. Every endpoint replies with this JSON object:
/// <c>{ "ok": bool, "error": code, "message": text, "token": signed token, "email": ..., "seatsUsed": n, "seatsAllowed": n }</c>.
/// </summary>
public sealed class ServerReply
{
    /// <summary>False when no answer arrived at all; <see cref="Error"/> is then "network".</summary>
    public bool Reachable { get; set; } = true;

    public bool Ok { get; set; }

    /// <summary>Machine-readable refusal code such as "invalid_key" or "trial_already_used".</summary>
    public string? Error { get; set; }

    public string? Message { get; set; }

    /// <summary>Signed <see cref="LicenseToken"/> text, on success.</summary>
    public string Token { get; set; } = string.Empty;

    public string? Email { get; set; }

    public int SeatsUsed { get; set; }

    public int SeatsAllowed { get; set; }
}

/// <summary>
/// HTTP client of the licence server: each command is a POST of a JSON body to
/// <c>{server}/api/{command}</c> carrying this computer's <see cref="MachineIdentity"/>.
/// </summary>
public sealed class LicenseClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public LicenseClient(string serverUrl)
    {
        ServerUrl = (serverUrl ?? string.Empty).Trim().TrimEnd('/');
    }

    public string ServerUrl { get; }

    public Task<ServerReply> StartTrialAsync(string email, CancellationToken ct)
        => PostAsync("trial", new { email, machineId = MachineIdentity.Current }, ct);

    public Task<ServerReply> ActivateAsync(string licenseKey, CancellationToken ct)
        => PostAsync("activate", new { licenseKey, machineId = MachineIdentity.Current }, ct);

    public Task<ServerReply> ValidateAsync(string licenseKey, CancellationToken ct)
        => PostAsync("validate", new { licenseKey, machineId = MachineIdentity.Current }, ct);

    public Task<ServerReply> DeactivateAsync(string licenseKey, CancellationToken ct)
        => PostAsync("deactivate", new { licenseKey, machineId = MachineIdentity.Current }, ct);

    private async Task<ServerReply> PostAsync(string command, object body, CancellationToken ct)
    {
        string text;
        try
        {
            using var content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(ServerUrl + "/api/" + command, content, ct).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException
                                       or UriFormatException or IOException && !ct.IsCancellationRequested)
        {
            return new ServerReply { Reachable = false, Ok = false, Error = "network", Message = ex.Message };
        }

        try
        {
            // Refusals come back with an error status and the same JSON body, so the body decides.
            return Json.Deserialize<ServerReply>(text) ?? Unreadable();
        }
        catch (JsonException)
        {
            return Unreadable();
        }
    }

    private static ServerReply Unreadable() => new() { Ok = false, Error = "server_error" };
}
