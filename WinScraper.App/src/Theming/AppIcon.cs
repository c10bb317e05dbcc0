using WinScraper.Core.Utils;

namespace WinScraper.App.Theming;

/// <summary>The program's icon, <c>Resources/app.ico</c> beside the program.</summary>
internal static class AppIcon
{
    /// <summary>A new copy of the icon, or null when the file is missing or unreadable.</summary>
    public static Icon? Load()
    {
        try
        {
            var path = Path.Combine(AppPaths.ResourcesFolder, "app.ico");
            return File.Exists(path) ? new Icon(path) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
