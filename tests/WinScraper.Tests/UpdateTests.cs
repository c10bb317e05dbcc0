/*
 * Tests the update dialog against Python's http.server, which serves copies of the repository's
 * update files on a free local port. The constructor also writes two more manifests. One reports
 * an old version, and the other has its checksum zeroed. It then polls until the server answers.
 * Check opens an UpdateForm on a given manifest address and waits for the check to finish. The
 * tests then drive buttons and read labels through Ui. Settings are process-wide, so each test
 * sets the fields it relies on, and Dispose stops the server and clears the address.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;
using WinScraper.App.Forms;
using WinScraper.Core.Localization;
using WinScraper.Core.Settings;
using WinScraper.Core.Updates;
using WinScraper.Core.Utils;
using Xunit;

namespace WinScraper.Tests;

/// <summary>The update dialog against the update-server stand-in (static files on 127.0.0.1).</summary>
public sealed class UpdateTests : IDisposable
{
    private readonly Process _server;
    private readonly string _folder = TestEnv.NewFolder();
    private readonly int _port = LicensingTests.FreePort();

    public UpdateTests()
    {
        foreach (var file in new[] { "manifest.json", "WinScraper-Setup.sh" })
            File.Copy(Path.Combine(TestEnv.Repo, "stubs", "update", file), Path.Combine(_folder, file));
        // Reads the manifest's checksum: the first quote-delimited piece that is exactly 64
        // characters long.
        var sha = File.ReadAllText(Path.Combine(_folder, "manifest.json")).Split('"').First(p => p.Length == 64);
        // A manifest with an old version, so checking against it should give the up-to-date
        // result.
        File.WriteAllText(Path.Combine(_folder, "current.json"), "{ \"version\": \"0.0.1\" }");
        // The same manifest with the checksum replaced by zeros. The download then succeeds but
        // verification fails.
        File.WriteAllText(Path.Combine(_folder, "damaged.json"), File.ReadAllText(Path.Combine(_folder, "manifest.json")).Replace(sha, new string('0', 64)));
        // Needs python3 on the path. The output is redirected so the server's request log stays
        // out of the test run.
        _server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {_port} --bind 127.0.0.1 --directory \"{_folder}\"")
        {
            UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
        })!;
        Settings.UpdateUrl = Url("current.json");
        // The server starts asynchronously. Checks are retried up to 50 times, 100 ms apart, about
        // five seconds in all, until one stops failing.
        for (var i = 0; i < 50 && UpdateService.CheckAsync(true, default).Result.Outcome == UpdateOutcome.Failed; i++) Thread.Sleep(100);
    }

    private static AppSettings Settings => SettingsStore.Current;

    private string Url(string file) => $"http://127.0.0.1:{_port}/{file}";

    /// <summary>Opens the dialog on <paramref name="manifest"/> and waits for the check to end.</summary>
    private static async Task<UpdateForm> Check(string manifest)
    {
        Settings.UpdateUrl = manifest;
        var form = new UpdateForm(Settings);
        form.Show();
        // The check is over once neither the checking text nor the bare title is shown.
        await Ui.Until(() => !Ui.Shows(form, Loc.T("update.checking")) && !Ui.Shows(form, Loc.T("update.title")));
        return form;
    }

    [Fact]
    public void Up_to_date_and_no_address()
    {
        Ui.Run(async () =>
        {
            // Cleared first, so the NotNull below proves this check recorded its time.
            Settings.LastUpdateCheckUtc = null;
            var current = await Check(Url("current.json"));
            Assert.True(Ui.Shows(current, Loc.T("update.upToDate.title")));
            Assert.NotNull(Settings.LastUpdateCheckUtc);

            // An empty address should disable checking instead of attempting a request.
            var disabled = await Check(string.Empty);
            Assert.True(Ui.Shows(disabled, Loc.T("update.failed.disabled")));
        });
    }

    [Fact]
    public void Available_update_downloads_and_is_verified()
    {
        Ui.Run(async () =>
        {
            var form = await Check(Url("manifest.json"));
            Assert.True(Ui.Shows(form, Loc.T("update.available.title", "99.0.0")));

            Ui.Showing<Button>(form, Loc.T("update.download")).PerformClick();
            // The 100% report moves the status to Verifying; dropped reports never get there.
            var status = Ui.Showing<Label>(form, Loc.T("update.downloading", 0));
            // Verifying shows only briefly between download and ready, so every status text is
            // recorded as it changes.
            var shown = new List<string>();
            status.TextChanged += (_, _) => shown.Add(status.Text);
            await Ui.Until(() => Ui.Shows(form, Loc.T("update.ready")));

            Assert.Contains(Loc.T("update.verifying"), shown);
            Assert.True(Ui.Shows(form, Loc.T("update.install")));
            var installer = Path.Combine(Path.GetTempPath(), "WinScraper-Update", "WinScraper-Setup.sh");
            // The file written to the temp update folder must match the served installer byte for
            // byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, "WinScraper-Setup.sh")), File.ReadAllBytes(installer));
            // Install now starts the downloaded file, which off Windows must be made executable first.
            Assert.True(UpdateService.LaunchInstaller(installer));
        });
    }

    [Fact]
    public void A_wrong_checksum_fails_with_its_message()
    {
        Ui.Run(async () =>
        {
            var form = await Check(Url("damaged.json"));
            Ui.Showing<Button>(form, Loc.T("update.download")).PerformClick();
            await Ui.Until(() => Ui.Shows(form, Loc.T("update.failed.checksum")));
            // A checksum failure must never offer installation.
            Assert.False(Ui.Shows(form, Loc.T("update.install")));
        });
    }

    [Fact]
    public async Task Skip_saves_the_version_and_quiet_checks_pass_over_it()
    {
        Ui.Run(async () =>
        {
            Settings.SkippedUpdateVersion = string.Empty;
            var form = await Check(Url("manifest.json"));
            Ui.Showing<Button>(form, Loc.T("update.skip")).PerformClick();
            await Ui.Until(() => !form.Visible);
        });

        // Reads the settings file from disk to show that Skip saved the version, not only in
        // memory.
        Assert.Equal("99.0.0", Json.Deserialize<AppSettings>(File.ReadAllText(SettingsStore.FilePath))!.SkippedUpdateVersion);
        // A quiet check passes over the skipped version, but a forced check still reports it.
        Assert.Equal(UpdateOutcome.UpToDate, (await UpdateService.CheckAsync(false, default)).Outcome);
        Assert.True((await UpdateService.CheckAsync(true, default)).HasUpdate);
    }

    public void Dispose()
    {
        // Killing the server frees the port for the next test's instance.
        _server.Kill();
        // Reset so later tests do not query a server that is no longer running.
        Settings.UpdateUrl = string.Empty;
    }
}
