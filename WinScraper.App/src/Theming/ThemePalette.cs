/*
 * Defines a fixed light palette and a fixed dark palette as ThemePalette instances whose init-only
 * colors are set once by object initializers. CreateLight and CreateDark build them from packed
 * RGB integers through Rgb. The static fields cache each result, so Light and Dark return the same
 * instance on every read. AboutForm reads Theme.Current, a ThemePalette, and applies its Window,
 * Border, TextMuted, Accent and AccentHover colors to its controls.
 */
using System.Drawing;

namespace WinScraper.App.Theming;

public sealed class ThemePalette
{
    public bool IsDark { get; init; }
    /// <summary>
    /// Light and Dark hand out the cached instances from the static fields below instead of
    /// building new palettes.
    /// </summary>
    public static ThemePalette Light => LightPalette;
    public static ThemePalette Dark => DarkPalette;

    /// <summary>
    /// These defaults apply to any instance created without setting a color, and the init accessors
    /// keep every value fixed after construction.
    /// </summary>
    public Color Window { get; init; } = Color.White;
    public Color Surface { get; init; } = Color.White;
    public Color SurfaceAlt { get; init; } = Color.WhiteSmoke;
    public Color Border { get; init; } = Color.Silver;
    public Color Text { get; init; } = Color.Black;
    public Color TextMuted { get; init; } = Color.Gray;
    public Color Accent { get; init; } = Color.RoyalBlue;
    public Color AccentText { get; init; } = Color.White;
    public Color AccentHover { get; init; } = Color.MediumBlue;
    public Color Success { get; init; } = Color.Green;
    public Color Warning { get; init; } = Color.DarkGoldenrod;
    public Color Danger { get; init; } = Color.Firebrick;
    public Color GridHeader { get; init; } = Color.Gainsboro;
    public Color GridAlt { get; init; } = Color.WhiteSmoke;
    public Color Selection { get; init; } = Color.LightSteelBlue;
    public Color SelectionText { get; init; } = Color.Black;
    public Color Shadow { get; init; } = Color.LightGray;

    private static readonly ThemePalette LightPalette = CreateLight();
    private static readonly ThemePalette DarkPalette = CreateDark();

    private static ThemePalette CreateLight() => new()
    {
        IsDark = false,
        Window = Rgb(0xF3F5F7),
        Surface = Rgb(0xFFFFFF),
        SurfaceAlt = Rgb(0xE9EDF2),
        Border = Rgb(0xD3DAE2),
        Text = Rgb(0x1B2733),
        TextMuted = Rgb(0x5A6875),
        Accent = Rgb(0x1F6FEB),
        AccentText = Rgb(0xFFFFFF),
        AccentHover = Rgb(0x1A5FCC),
        Success = Rgb(0x1A7F37),
        Warning = Rgb(0x8A6100),
        Danger = Rgb(0xCF222E),
        GridHeader = Rgb(0xEAEEF3),
        GridAlt = Rgb(0xF7F9FB),
        Selection = Rgb(0xD7E7FF),
        SelectionText = Rgb(0x10243E),
        Shadow = Rgb(0xC3CBD5)
    };

    private static ThemePalette CreateDark() => new()
    {
        IsDark = true,
        Window = Rgb(0x14181D),
        Surface = Rgb(0x1B1F24),
        SurfaceAlt = Rgb(0x22272E),
        Border = Rgb(0x2D333B),
        Text = Rgb(0xE6EDF3),
        TextMuted = Rgb(0x9BA7B4),
        Accent = Rgb(0x58A6FF),
        AccentText = Rgb(0x0A1526),
        AccentHover = Rgb(0x79B8FF),
        Success = Rgb(0x3FB950),
        Warning = Rgb(0xD29922),
        Danger = Rgb(0xF85149),
        GridHeader = Rgb(0x262C34),
        GridAlt = Rgb(0x1F242A),
        Selection = Rgb(0x1F3A5F),
        SelectionText = Rgb(0xE6EDF3),
        Shadow = Rgb(0x05070A)
    };

    /// <summary>
    /// Sets the alpha byte to 0xFF so every color is opaque, for example 0x1F6FEB becomes
    /// 0xFF1F6FEB. The cast is unchecked because 0xFF000000 exceeds int.MaxValue and wraps to a
    /// negative int.
    /// </summary>
    private static Color Rgb(int rgb) => Color.FromArgb(unchecked((int)0xFF000000) | rgb);
}
