namespace WinScraper.App;

/// <summary>
/// Logical-to-device scaling for Mono, whose Windows Forms lacks the .NET 4.7 members
/// (<c>Control.DeviceDpi</c>, <c>LogicalToDeviceUnits</c>). One scale, the screen's, serves every
/// control. On .NET Framework the controls' own instance methods take precedence over these.
/// </summary>
internal static class DpiUnits
{
    private static readonly Lazy<float> Scale = new(() =>
    {
        try
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            return graphics.DpiX > 0 ? graphics.DpiX / 96f : 1f;
        }
        catch (Exception)
        {
            return 1f;
        }
    });

    public static int DeviceDpi(Control control) => (int)Math.Round(96 * Scale.Value);

    public static int LogicalToDeviceUnits(this Control control, int value) => (int)Math.Round(value * Scale.Value);

    public static Size LogicalToDeviceUnits(this Control control, Size value)
        => new(control.LogicalToDeviceUnits(value.Width), control.LogicalToDeviceUnits(value.Height));
}
