/*
 * Exercises LicenseService and LicenseVault against license.json under AppPaths.Root. Tests cover
 * offline trials and their record cap, expiry, a clock set back, an edited vault file, keys that
 * do not verify, and a licence server run locally from the repo. FreshLicence deletes the vault
 * and re-initialises the service, and other test classes call it to reset the shared static
 * licence state. After each direct edit to the vault, Initialize is called again so the service
 * rereads it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using WinScraper.Core.Licensing;
using WinScraper.Core.Settings;
using WinScraper.Core.Utils;
using Xunit;

namespace WinScraper.Tests;

public class LicensingTests
{
    /// <summary>Starts from a computer that never held a licence, offline unless a server is given.</summary>
    internal static void FreshLicence(string serverUrl = "")
    {
        var vault = Path.Combine(AppPaths.Root, "license.json");
        if (File.Exists(vault)) File.Delete(vault);
        LicenseService.Initialize(new AppSettings { LicenseServerUrl = serverUrl });
    }

    /// <summary>
    /// Moves the saved entitlement's expiry back one day, then reloads so the service sees an
    /// expired trial.
    /// </summary>
    private static void ExpireTrial()
    {
        var entitlement = LicenseVault.LoadEntitlement()!;
        entitlement.ExpiresUtc = DateTime.UtcNow.AddDays(-1);
        LicenseVault.SaveEntitlement(entitlement);
        LicenseService.Initialize(new AppSettings());
    }

    [Fact]
    public void Offline_trial_starts_with_the_record_cap()
    {
        FreshLicence();
        Assert.True(LicenseService.NeedsActivation);

        var result = LicenseService.StartTrialOffline();

        Assert.True(result.Success);
        Assert.True(result.Status.IsTrial);
        Assert.Equal(20, result.Status.MaxRecordsPerRun);
        Assert.Equal(14, result.Status.DaysRemaining);
        Assert.False(LicenseService.NeedsActivation);
        // Both 0 and 50 become 20 while 7 stays 7: zero and values above the cap are clamped to
        // the cap.
        Assert.Equal(new[] { 20, 20, 7 }, new[] { 0, 50, 7 }.Select(LicenseService.ClampRecordLimit));

        // Restarting keeps the same trial.
        LicenseService.Initialize(new AppSettings());
        Assert.True(LicenseService.Current.IsTrial);
        // Starting while the trial is still live succeeds instead of reporting an error.
        Assert.True(LicenseService.StartTrialOffline().Success);
    }

    [Fact]
    public async Task Expired_trial_needs_activation_and_cannot_start_again()
    {
        FreshLicence();
        LicenseService.StartTrialOffline();
        ExpireTrial();

        Assert.True(LicenseService.Current.IsExpired);
        Assert.True(LicenseService.NeedsActivation);
        // The cap still applies after the trial has expired.
        Assert.Equal(20, LicenseService.ClampRecordLimit(0));
        Assert.Equal("trial_already_used", LicenseService.StartTrialOffline().ErrorCode);

        // Deactivating does not hand out a fresh trial.
        Assert.True((await LicenseService.DeactivateAsync(CancellationToken.None)).Success);
        Assert.Equal("trial_already_used", LicenseService.StartTrialOffline().ErrorCode);
    }

    [Fact]
    public void A_clock_set_back_ends_the_trial_and_is_remembered()
    {
        FreshLicence();
        LicenseService.StartTrialOffline();
        // A last-seen time three days ahead makes the present clock look set back.
        LicenseVault.LastSeenClockUtc = DateTime.UtcNow.AddDays(3);

        LicenseService.Initialize(new AppSettings());
        Assert.True(LicenseService.Current.ClockTampered);
        Assert.True(LicenseService.NeedsActivation);

        // A second reload with no further edit still flags tampering, so the flag is remembered
        // between starts.
        LicenseService.Initialize(new AppSettings());
        Assert.True(LicenseService.Current.ClockTampered);
    }

    [Theory]
    [InlineData("")]
    [InlineData("ABCDE-12345-FGHIJ-67890")]
    [InlineData("WSO1.eyJFZGl0aW9uIjoiRnVsbCIsIlNlcmlhbCI6MX0.AAAA")]
    public async Task Offline_keys_that_do_not_verify_are_refused(string key)
    {
        FreshLicence();
        var result = await LicenseService.ActivateAsync(key, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal("invalid_key", result.ErrorCode);
        Assert.False(LicenseService.Current.IsPro);
        Assert.Null(LicenseVault.LoadEntitlement());
    }

    [Fact]
    public void An_edited_entitlement_reads_as_none()
    {
        FreshLicence();
        LicenseService.StartTrialOffline();
        var vault = Path.Combine(AppPaths.Root, "license.json");
        // Changing the edition text inside the saved file makes the reload treat the vault as
        // holding no entitlement.
        File.WriteAllText(vault, File.ReadAllText(vault).Replace("\"Trial\"", "\"Pro\""));

        LicenseService.Initialize(new AppSettings());

        Assert.True(LicenseService.NeedsActivation);
        Assert.False(LicenseService.Current.IsPro);
    }

    [Fact]
    public async Task The_stand_in_server_refuses_trial_and_activation()
    {
        var port = FreePort();
        // Runs the repo's Python licence server on the chosen port; finally kills the process
        // whatever the outcome.
        using var server = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(TestEnv.Repo, "stubs", "license-server", "license_server.py")}\" {port}") { UseShellExecute = false })!;
        try
        {
            FreshLicence($"http://127.0.0.1:{port}/");
            Assert.False(LicenseService.IsOfflineMode);

            // This call is not retried, and the code it returns is invalid_email rather than
            // network.
            var badEmail = await LicenseService.StartTrialAsync("not-an-address", CancellationToken.None);
            Assert.Equal("invalid_email", badEmail.ErrorCode);

            // The server may not be listening yet, so calls are repeated while they fail with
            // network.
            var trial = await RetryWhileStarting(() => LicenseService.StartTrialAsync("me@example.com", CancellationToken.None));
            Assert.Equal("refused", trial.ErrorCode);
            Assert.Contains("refuses every request", trial.Message);

            // The key is given in lower case with spaces; after the refusal, activation is still
            // needed.
            var activation = await LicenseService.ActivateAsync("abcde 12345 fghij 67890", CancellationToken.None);
            Assert.Equal("refused", activation.ErrorCode);
            Assert.True(LicenseService.NeedsActivation);
        }
        finally
        {
            server.Kill();
        }
    }

    [Fact]
    public async Task An_unreachable_server_is_reported_as_network()
    {
        // Nothing listens on a port that was just freed, so the call cannot connect.
        FreshLicence($"http://127.0.0.1:{FreePort()}");

        var result = await LicenseService.StartTrialAsync("me@example.com", CancellationToken.None);

        Assert.Equal("network", result.ErrorCode);
        Assert.True(result.Status.LastCheckFailed);
    }

    internal static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free loopback port, which is read back and then
        // released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The stand-in takes a moment to listen; "network" until then.</summary>
    private static async Task<LicenseOperationResult> RetryWhileStarting(Func<Task<LicenseOperationResult>> call)
    {
        for (var attempt = 0; ; attempt++)
        {
            var result = await call();
            // At most 51 calls with 200 ms between them, about ten seconds. Any code other than
            // network is returned at once.
            if (result.ErrorCode != "network" || attempt == 50) return result;
            await Task.Delay(200);
        }
    }
}
