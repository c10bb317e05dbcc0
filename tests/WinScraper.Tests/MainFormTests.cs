/*
 * Drives MainForm end to end with a demo template imported from the repo's stub site. It runs once
 * to CSV, JSON and XML, once stopped with the Stop button, and once failing on an empty address.
 * Controls are found by name through Ui.Named. Each run is judged finished when Run is enabled
 * again and the status line is filled.
 */
using System.Windows.Forms;
using WinScraper.App.Forms;
using WinScraper.Core.Licensing;
using WinScraper.Core.Localization;
using WinScraper.Core.Models;
using WinScraper.Core.Settings;
using WinScraper.Core.Templates;
using Xunit;

namespace WinScraper.Tests;

public class MainFormTests
{
    [Fact]
    public void Runs_the_demo_template_and_stops_on_request()
    {
        LicensingTests.FreshLicence();
        LicenseService.StartTrialOffline();
        var settings = SettingsStore.Current;
        // With no delay between pages, the run stays short.
        settings.MinPageDelayMs = settings.MaxPageDelayMs = 0;
        var template = TemplateRepository.Instance.ImportTemplates(Path.Combine(TestEnv.Repo, "stubs", "site", "demo-products.json")).Single();
        var folder = TestEnv.NewFolder();

        Ui.Run(async () =>
        {
            var form = new MainForm(settings);
            form.Show();
            var templates = Ui.Named<ComboBox>(form, "templateBox");
            templates.SelectedItem = templates.Items.Cast<SiteTemplate>().Single(t => t.Id == template.Id);
            Assert.True(Ui.Shows(form, "Address of products.html"));
            Ui.Named<TextBox>(form, "startBox").Text = BrowserFixture.Site("products.html");
            Ui.Named<CheckBox>(form, "jsonBox").Checked = Ui.Named<CheckBox>(form, "xmlBox").Checked = true;
            Ui.Named<CheckBox>(form, "showBrowserBox").Checked = false;
            Ui.Named<TextBox>(form, "folderBox").Text = folder;
            var run = Ui.Named<Button>(form, "runButton");
            var status = Ui.Named<Label>(form, "statusLabel");

            run.PerformClick();
            // A run counts as done only when Run is back on, Stop is off and a status has been
            // written.
            await Ui.Until(() => run.Enabled && status.Text.Length > 0 && !Ui.Named<Button>(form, "stopButton").Enabled);

            Assert.Equal(Loc.T("main.finished", RunStatus.Completed, 15, 3), status.Text);
            Assert.Equal(new[] { ".csv", ".json", ".xml" }, Directory.GetFiles(folder).Select(Path.GetExtension).OrderBy(e => e));
            var log = Ui.Named<App.Controls.LogListView>(form, "log");
            await Ui.Until(() => log.RenderText().Contains(Loc.T("log.runFinished", RunStatus.Completed)));

            Ui.Named<TextBox>(form, "startBox").Text = BrowserFixture.Site("lazy.html?max=12");
            var stop = Ui.Named<Button>(form, "stopButton");
            run.PerformClick();
            // Waits until the second run has actually started before stopping it, so Stop acts on
            // a live run.
            await Ui.Until(() => stop.Enabled && log.RenderText().Contains(Loc.T("log.runStarted", "")));
            stop.PerformClick();
            await Ui.Until(() => run.Enabled);

            // Only the text before the colon is compared, because the counts at the moment of
            // stopping vary.
            Assert.StartsWith(Loc.T("main.finished", RunStatus.Cancelled, 0, 0).Split(':')[0], status.Text);

            // The engine's own reason for a failed run reaches the status line.
            Ui.Named<TextBox>(form, "startBox").Text = string.Empty;
            run.PerformClick();
            await Ui.Until(() => run.Enabled && status.Text.StartsWith(RunStatus.Failed.ToString()));
            // The failed status ends with the engine's own text for a missing address.
            Assert.EndsWith(" " + Loc.T("job.urlRequired"), status.Text);
        });
    }
}
