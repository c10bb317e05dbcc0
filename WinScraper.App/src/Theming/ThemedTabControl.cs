namespace WinScraper.App.Theming;

/// <summary>A tab control that paints itself with the palette; <see cref="Theme"/> leaves its drawing alone.</summary>
public class ThemedTabControl : TabControl
{
}
