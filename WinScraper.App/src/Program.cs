using WinScraper.App.Forms;
using WinScraper.App.Theming;
using WinScraper.Core.Licensing;
using WinScraper.Core.Localization;
using WinScraper.Core.Settings;

namespace WinScraper.App;

internal static class Program
{
    /// <summary>
    /// Settings, language and theme first; then the licence: the activation window stays until a
    /// licence exists, and Quit ends the program. Then the main window.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var settings = SettingsStore.Current;
        Loc.SetLanguage(settings.Language);
        Theme.Apply(settings.DarkTheme);
        LicenseService.Initialize(settings);

        while (LicenseService.NeedsActivation)
        {
            var status = LicenseService.Current;
            using var activation = new ActivationForm(trialExpired: status.IsTrial && status.IsExpired);
            if (activation.ShowDialog() != DialogResult.OK)
                return;
        }

        Application.Run(new MainForm(settings));
    }
}
