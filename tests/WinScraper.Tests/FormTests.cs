/*
 * Drives the WinForms windows on a UI thread through Ui.Run. Tests click buttons, then use
 * Ui.Until to wait for text that Ui.Shows finds. They cover the first-start activation screen,
 * launched through the program's real entry point, the About box, the log view's filtering,
 * following and clearing, theme switching across every open form, and an SVG path parse that must
 * finish. Licence state and SettingsStore.Current are shared statics, so licence-dependent tests
 * first reset with LicensingTests.FreshLicence.
 */
using System.Diagnostics;
using System.Windows.Forms;
using WinScraper.App.Controls;
using WinScraper.App.Forms;
using WinScraper.App.Theming;
using WinScraper.Core.Licensing;
using WinScraper.Core.Localization;
using WinScraper.Core.Logging;
using WinScraper.Core.Models;
using WinScraper.Core.Settings;
using WinScraper.Core.Templates;
using WinScraper.Core.Updates;
using WinScraper.Core.Utils;
using Xunit;

namespace WinScraper.Tests;

public class FormTests
{
    [Fact]
    public void First_start_activation_screen()
    {
        LicensingTests.FreshLicence();
        Ui.Run(async () =>
        {
            // The real start: the activation window comes first, and Quit ends the program.
            var entry = typeof(MainForm).Assembly.EntryPoint!;
            // This task is queued on the UI scheduler before the entry point is invoked, so it
            // runs inside the message loop the program starts. Clicking Quit there is what lets
            // Invoke return.
            var main = Task.Factory.StartNew(async () =>
            {
                await Ui.Until(() => Application.OpenForms.OfType<ActivationForm>().Any(f => f.Visible));
                Ui.Showing<Button>(Application.OpenForms.OfType<ActivationForm>().Single(), Loc.T("activation.quit")).PerformClick();
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
            entry.Invoke(null, null);
            await main;
            // Quitting from the activation window never opens the main window.
            Assert.Empty(Application.OpenForms.OfType<MainForm>());

            var form = new ActivationForm(trialExpired: false);
            form.Show();
            // The trial body text is formatted with 20, the same figure as the trial record cap
            // asserted in LicensingTests.
            Assert.True(Ui.Shows(form, Loc.T("activation.trialBody", 20)));

            var activate = Ui.Showing<Button>(form, Loc.T("activation.activate"));
            activate.PerformClick();
            // The first click, with the key box still empty, only brings up the key-required
            // message.
            await Ui.Until(() => Ui.Shows(form, Loc.T("activation.keyRequired")));
            Ui.All(form).OfType<TextBox>().Single(t => t.Visible).Text = "ABCDE-12345-FGHIJ-67890";
            activate.PerformClick();
            // A key of the right shape that does not verify shows the licence error text.
            await Ui.Until(() => Ui.Shows(form, Loc.T("license.error.invalidKey")));

            var languages = Ui.All(form).OfType<ComboBox>().Single();
            languages.SelectedItem = languages.Items.Cast<LanguageInfo>().Single(l => l.Code == "fr");
            // Picking a language relabels the open form and stores the choice in the shared
            // settings.
            await Ui.Until(() => Ui.Shows(form, "Démarrer l'essai"));
            Assert.Equal("fr", SettingsStore.Current.Language);
            languages.SelectedItem = languages.Items.Cast<LanguageInfo>().Single(l => l.Code == "en");
            await Ui.Until(() => Ui.Shows(form, Loc.T("activation.startTrial")));

            // The closer is started before the click because starting the trial opens a message
            // box.
            var closing = Ui.CloseMessageBox();
            Ui.Showing<Button>(form, Loc.T("activation.startTrial")).PerformClick();
            await closing;
            await Ui.Until(() => !form.Visible);
            Assert.True(form.LicenceWasActivated);
            Assert.True(LicenseService.Current.IsTrial);
        });
    }

    [Fact]
    public void About_shows_version_templates_and_data_folder()
    {
        Ui.Run(async () =>
        {
            var about = new AboutForm();
            about.Show();
            await Ui.Until(() => about.Visible);

            // The version label must show exactly three numeric parts.
            Assert.Contains(Ui.All(about), c => System.Text.RegularExpressions.Regex.IsMatch(c.Text, @"^Version \d+\.\d+\.\d+$"));
            Assert.True(Ui.Shows(about, Loc.T("about.templates", TemplateRepository.Instance.Templates.Count)));
            Assert.True(Ui.Shows(about, AppPaths.Root));
        });
    }

    [Fact]
    public void Log_view_filters_follows_and_clears()
    {
        Ui.Run(async () =>
        {
            // The logger is set to Trace so it keeps the Debug entry; the view's MinimumLevel
            // filters only what the view displays.
            var logger = new ScrapeLogger(LogLevel.Trace);
            var view = new LogListView { Dock = DockStyle.Fill };
            var host = new Form();
            host.Controls.Add(view);
            host.Show();
            view.Attach(logger);
            logger.Debug("detail");
            logger.Warn("careful", "Engine");
            await Ui.Until(() => view.RenderText().Contains("careful"));

            Assert.Contains("DEBUG", view.RenderText());
            view.MinimumLevel = LogLevel.Warning;
            // Raising the view's level hides existing Debug lines at once, without any new
            // entries.
            Assert.DoesNotContain("detail", view.RenderText());
            Assert.Contains("WARNING  [Engine] careful", view.RenderText());

            view.FollowTail = false;
            // The FollowTail property and the view's single checkbox stay in step.
            Assert.False(Ui.All(view).OfType<CheckBox>().Single().Checked);

            view.ClearEntries();
            Assert.Equal(string.Empty, view.RenderText());
            // Clearing the view leaves the logger's own two entries untouched.
            Assert.Equal(2, logger.Entries.Count);
        });
    }

    [Fact]
    public void Theme_recolours_the_open_forms()
    {
        LicensingTests.FreshLicence();
        // An offline trial is started so the main form opens with an active licence.
        LicenseService.StartTrialOffline();
        Ui.Run(async () =>
        {
            var settings = SettingsStore.Current;
            settings.DarkTheme = false;
            Theme.Apply(false);
            var main = new MainForm(settings);
            var about = new AboutForm();
            main.Show();
            about.Show();
            var light = about.BackColor;

            // The first item under the second top-level menu toggles the theme, and each click
            // flips it.
            var dark = main.MainMenuStrip!.Items.Cast<ToolStripMenuItem>().ElementAt(1).DropDownItems[0];
            dark.PerformClick();
            // Only the main form's menu was used, yet the About form is recoloured too.
            await Ui.Until(() => about.BackColor == Theme.Current.Window);

            Assert.True(Theme.IsDark);
            Assert.NotEqual(light, about.BackColor);
            Assert.Equal(Theme.Current.Window, main.BackColor);
            // The dark choice is also written to the settings file on disk.
            Assert.True(Json.Deserialize<AppSettings>(File.ReadAllText(SettingsStore.FilePath))!.DarkTheme);

            dark.PerformClick();
            await Ui.Until(() => about.BackColor == light);
            // The second click restores the light colours and clears the flag on the same settings
            // object.
            Assert.False(settings.DarkTheme);
        });
    }

    [Fact]
    public void Svg_path_data_with_numbers_after_a_close_reads_as_null()
    {
        // SvgPath is not public, so its static Parse method is found by reflection.
        var parse = typeof(Theme).Assembly.GetType("WinScraper.App.Theming.SvgPath")!.GetMethod("Parse")!;
        // Parsing runs off-thread and is waited on with a timeout, so a parse that never ends
        // fails the test instead of hanging it.
        var parsing = Task.Run(() => parse.Invoke(null, new object[] { "M0 0 L10 0 L10 10 Z 5 5" }));

        Assert.True(parsing.Wait(TimeSpan.FromSeconds(10)), "The parse did not end.");
        // Numbers after the Z close with no command of their own give null; the same path without
        // them parses.
        Assert.Null(parsing.Result);
        Assert.NotNull(parse.Invoke(null, new object[] { "M0 0 L10 0 L10 10 Z" }));
    }
}
