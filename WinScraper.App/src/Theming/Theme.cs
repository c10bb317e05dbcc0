/*
 * Holds the app's active light or dark palette and pushes it onto Windows Forms controls. Apply
 * only swaps the palette and raises Changed; controls are recolored when ApplyTo or ApplyToForm
 * walks a control tree through ApplyRecursive. That walk picks colors by control type and by
 * string Tag markers, and hands tool strips, grids, combo boxes, tab controls and progress bars to
 * their own stylers. Controls that need native recoloring get a one-time HandleCreated hook,
 * recorded in weak tables so it is never attached twice. Those hooks and the owner-paint handlers
 * for tabs and combo lists read the palette that is current when they run.
 */
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using WinScraper.App.Controls;
using WinScraper.Core.Models;

namespace WinScraper.App.Theming;

/// <summary>
/// Central theme source: exposes the active <see cref="ThemePalette"/>,
/// shared fonts and helpers that recolor any Win Forms control. Panes call
/// <see cref="ApplyTo"/> once built; choosing a different theme then recolors
/// every pane in one pass.
/// </summary>
public static class Theme
{
    /// <summary>Tag value a pane placeholder (or child) sets to be left untouched.</summary>
    public const string TagSkip = "no-theme";

    /// <summary>Tag value marking a pane's root container for the theme window color.</summary>
    public const string TagWindow = "theme-window";

    /// <summary>Tag value marking a pane container as a 'card' (theme surface color).</summary>
    public const string TagSurface = "theme-surface";

    /// <summary>Tag value marking an alternate 'card header' strip color.</summary>
    public const string TagSurfaceAlt = "theme-surface-alt";

    /// <summary>Tag value for secondary label text (captions, tips).</summary>
    public const string TagMuted = "theme-muted";

    /// <summary>Tag value for a primary (filled) button.</summary>
    public const string TagAccent = "theme-accent";

    /// <summary>Tag value for a destructive (filled) button.</summary>
    public const string TagDanger = "theme-danger";

    /// <summary>
    /// Shared value stored in the Hooked tables; only whether a key is present matters, never the
    /// value.
    /// </summary>
    private static readonly object Marker = new object();

    /// <summary>
    /// Starts as the light palette and is replaced only by Apply.
    /// </summary>
    private static ThemePalette _current = ThemePalette.Light;

    /// <summary>Shared Segoe UI fonts, created once and reused by every pane.</summary>
    public static Font UiFont { get; } = CreateFont(9f, FontStyle.Regular, "Segoe UI");
    /// <summary>
    /// Semibold faces go through CreateSemibold, which falls back to bold Segoe UI and then to the
    /// system font family.
    /// </summary>
    public static Font HeadingFont { get; } = CreateSemibold(13.5f);
    public static Font SubheadingFont { get; } = CreateFont(10f, FontStyle.Regular, "Segoe UI");
    public static Font CardTitleFont { get; } = CreateSemibold(10f);
    public static Font SmallFont { get; } = CreateFont(8.25f, FontStyle.Regular, "Segoe UI");
    /// <summary>
    /// Tries Consolas, then Courier New, then the system font family, in that order.
    /// </summary>
    public static Font MonoFont { get; } = CreateFont(9f, FontStyle.Regular, "Consolas", "Courier New");

    /// <summary>
    /// Weak tables keyed by control record which controls already carry an event hook, so repeated
    /// theme passes never add a second handler; a ConditionalWeakTable does not keep its keys
    /// alive, so entries go away with the control.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> HookedCombos = new ConditionalWeakTable<Control, object>();
    private static readonly ConditionalWeakTable<Control, object> HookedTabs = new ConditionalWeakTable<Control, object>();
    /// <summary>
    /// Forms that already have the HandleCreated handler that reapplies the title-bar color.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, object> HookedForms = new ConditionalWeakTable<Form, object>();
    /// <summary>
    /// Used by both StyleProgressBar and ApplyExplorerTheme to hook HandleCreated once per control.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> HookedNative = new ConditionalWeakTable<Control, object>();

    private const int WmUser = 0x0400;
    /// <summary>
    /// Message that sets a progress bar's fill color, counted from the WM_USER base.
    /// </summary>
    private const int PbmSetBarColor = WmUser + 9;
    /// <summary>
    /// Message that sets a progress bar's background color.
    /// </summary>
    private const int PbmSetBkColor = 0x2001;
    /// <summary>
    /// DWM attribute ids for the dark title bar; the legacy id is tried only when the first call
    /// returns a failure code.
    /// </summary>
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaUseImmersiveDarkModeLegacy = 19;

    /// <summary>
    /// Returns an HRESULT in which zero means success; ApplyTitleBar relies on that to decide
    /// whether to retry.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll", SetLastError = true)]
    private static extern int DwmSetWindowAttribute(System.IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Sets the visual style class for a native window; ApplyExplorerTheme passes a class name, and
    /// PaintProgressBarNative passes empty strings.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetWindowTheme(System.IntPtr hwnd, string subAppName, string? subIdList);

    /// <summary>
    /// Sends a message to a native window and waits for it to be handled; used here only for the
    /// progress-bar color messages.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern System.IntPtr SendMessage(System.IntPtr hwnd, int message, System.IntPtr wParam, System.IntPtr lParam);

    /// <summary>Raised after <see cref="Apply"/> switches the active palette.</summary>
    public static event System.EventHandler? Changed;

    /// <summary>The active palette. Read fresh wherever colors are needed.</summary>
    public static ThemePalette Current => _current;

    /// <summary>True when the active palette is the dark one.</summary>
    public static bool IsDark => _current.IsDark;

    /// <summary>Switches the active palette and notifies listeners.</summary>
    public static void Apply(bool dark)
    {
        // Only the palette reference changes here and no control is touched. Already-built panes
        // keep their old colors until ApplyTo runs on them again. Owner-painted tabs and combo
        // lists read _current on each paint, so they switch at their next repaint.
        _current = dark ? ThemePalette.Dark : ThemePalette.Light;
        // The event is static, so the sender is null.
        Changed?.Invoke(null, System.EventArgs.Empty);
    }

    /// <summary>
    /// Recolors a control, its descendants and any attached context menus with
    /// the current palette. Walks the visual tree only (never lazy properties).
    /// </summary>
    public static void ApplyTo(Control root)
    {
        // Null or disposed roots are ignored instead of throwing.
        if (root == null || root.IsDisposed)
        {
            return;
        }

        // The palette is read once and passed down, so every control in this walk gets the same
        // palette.
        ThemePalette p = _current;
        // Seeds the inherited background from the parent's current BackColor, so a pane placed
        // inside an already-themed container blends with it. A root without a parent starts from
        // the window color.
        Color inherited = root.Parent != null ? root.Parent.BackColor : p.Window;
        ApplyRecursive(root, p, inherited);
    }

    /// <summary>
    /// Themes the form's controls, then sets the native title bar to match, and makes sure the
    /// title bar is set again whenever the form's handle is created.
    /// </summary>
    public static void ApplyToForm(Form form)
    {
        if (form == null || form.IsDisposed)
        {
            return;
        }

        ApplyTo(form);
        // ApplyTitleBar does nothing until the window handle exists; the HandleCreated hook below
        // covers forms that are themed before they are shown.
        ApplyTitleBar(form);
        // The weak table makes this hook one per form, so calling ApplyToForm again on every theme
        // switch does not stack handlers.
        if (!HookedForms.TryGetValue(form, out _))
        {
            HookedForms.Add(form, Marker);
            form.HandleCreated += delegate(object? sender, System.EventArgs e)
            {
                if (sender is Form f)
                {
                    // Uses the palette current at handle creation, not the one that was active
                    // when the hook was attached.
                    ApplyTitleBar(f);
                }
            };
        }
    }

    /// <summary>Log-row foreground color for a severity level.</summary>
    public static Color LevelColor(LogLevel level)
    {
        // Trace and Debug share the muted color; any level not listed falls through to the normal
        // text color.
        ThemePalette p = _current;
        switch (level)
        {
            case LogLevel.Trace:
            case LogLevel.Debug:
                return p.TextMuted;
            case LogLevel.Success:
                return p.Success;
            case LogLevel.Warning:
                return p.Warning;
            case LogLevel.Error:
                return p.Danger;
            default:
                return p.Text;
        }
    }

    /// <summary>
    /// Parses an accent color (CSS hex like #6C5CE7 or AARRGGBB), falling
    /// back when the input is empty or malformed.
    /// </summary>
    public static Color ParseAccent(string? hex, Color fallback)
    {
        // Null, empty and whitespace-only input all return the fallback.
        if (string.IsNullOrWhiteSpace(hex))
        {
            return fallback;
        }

        // hex is known to be non-null here, and the leading # is optional.
        string value = hex!.Trim();
        if (value.Length > 0 && value[0] == '#')
        {
            value = value.Substring(1);
        }

        // Only six (RRGGBB) or eight (AARRGGBB) hex digits are accepted; shorthand such as #FFF
        // returns the fallback.
        if (value.Length != 6 && value.Length != 8)
        {
            return fallback;
        }

        uint argb;
        // HexNumber allows no 0x prefix or sign, so input such as "0x1234" or "GG0000" fails here
        // and returns the fallback.
        if (!uint.TryParse(value, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb))
        {
            return fallback;
        }

        // Six digits carry no alpha, so full opacity is ORed in: #6C5CE7 parses to 0x6C5CE7 and
        // becomes 0xFF6C5CE7.
        if (value.Length == 6)
        {
            argb |= 0xFF000000;
        }

        // unchecked reinterprets the uint bits as the signed int that FromArgb takes; any alpha
        // above 0x7F gives a negative int but still the same color.
        return Color.FromArgb(unchecked((int)argb));
    }

    /// <summary>
    /// Flat linear blend of two colors; used for computed button states
    /// (hover/pressed) that the palette does not define explicitly.
    /// </summary>
    public static Color Blend(Color from, Color to, double amount)
    {
        // amount is clamped to 0..1, so out-of-range values return one of the two endpoints.
        double t = amount < 0 ? 0 : (amount > 1 ? 1 : amount);
        // Each channel moves linearly: from R=100 to R=200 at 0.25 gives 100 + 100*0.25 = 125.
        // Because both endpoints lie in 0..255, the rounded result does too.
        int red = (int)System.Math.Round(from.R + (to.R - from.R) * t);
        int green = (int)System.Math.Round(from.G + (to.G - from.G) * t);
        int blue = (int)System.Math.Round(from.B + (to.B - from.B) * t);
        // Alpha is always forced to 255, so translucent inputs blend to an opaque color.
        return Color.FromArgb(255, red, green, blue);
    }

    /// <summary>Styles a button as a filled primary action in the accent color.</summary>
    public static void StyleAccentButton(Button button)
    {
        if (button == null)
        {
            return;
        }

        // Writing the tag keeps the accent look on later ApplyTo passes, because StyleButton
        // chooses its colors from the Tag. Any earlier Tag value is overwritten.
        button.Tag = TagAccent;
        StyleButton(button, _current);
    }

    /// <summary>
    /// Colors one control by its type and, for containers, recurses into children with the
    /// background they should inherit. The first matching type wins, so order matters: LinkLabel
    /// derives from Label and TabPage from Panel, so each must be tested before its base class and
    /// before the generic fallback.
    /// </summary>
    private static void ApplyRecursive(Control control, ThemePalette p, Color inherited)
    {
        // A control tagged TagSkip is left as is, together with its whole subtree and its context
        // menu.
        if (control.IsDisposed || IsTagged(control, TagSkip))
        {
            return;
        }

        // Containers that do not set their own color pass the incoming background on to their
        // children unchanged.
        Color childInherited = inherited;

        if (control is Form form)
        {
            // A form uses its tag color if it has one, otherwise the window color, and hands that
            // color to its children.
            childInherited = ContainerBack(form, p, p.Window);
            form.BackColor = childInherited;
            form.ForeColor = p.Text;
        }
        else if (control is ToolStrip strip)
        {
            // StyleStrip also walks the strip's items and hosted controls, so returning here skips
            // the child loop below.
            StyleStrip(strip, p);
            return;
        }
        else if (control is DataGridView grid)
        {
            // Grid colors live in its cell styles; the grid's child controls are not walked.
            StyleGrid(grid, p);
            return;
        }
        else if (control is TabControl tabs)
        {
            tabs.BackColor = p.Window;
            tabs.ForeColor = p.Text;
            // ThemedTabControl is left out of the owner-paint hook; only other TabControls get
            // TabControlPaint.
            if (!(tabs is ThemedTabControl))
            {
                HookTabControl(tabs);
            }
            // Tab pages default to the surface color.
            childInherited = p.Surface;
        }
        else if (control is TabPage tabPage)
        {
            // A tab page takes its tag color, or the surface color if it has none.
            childInherited = ContainerBack(tabPage, p, p.Surface);
            tabPage.BackColor = childInherited;
            tabPage.ForeColor = p.Text;
        }
        else if (control is SplitContainer split)
        {
            // Only the splitter gap shows the split container's own background, so it gets the
            // border color; its panels are reached as children and inherit the incoming
            // background, not the border color.
            split.BackColor = p.Border;
            split.ForeColor = p.Text;
        }
        else if (control is TreeView tree)
        {
            // Tree and list views are leaves here: besides the managed colors, their native look
            // comes from the Explorer visual style class, and their children are not walked.
            tree.BackColor = p.Surface;
            tree.ForeColor = p.Text;
            tree.LineColor = p.Border;
            tree.BorderStyle = BorderStyle.FixedSingle;
            ApplyExplorerTheme(tree, p);
            return;
        }
        else if (control is ListView list)
        {
            list.BackColor = p.Surface;
            list.ForeColor = p.Text;
            list.BorderStyle = BorderStyle.FixedSingle;
            ApplyExplorerTheme(list, p);
            return;
        }
        else if (control is ListBox listBox)
        {
            // List boxes are styled in place and are not descended into.
            listBox.BackColor = p.Surface;
            listBox.ForeColor = p.Text;
            listBox.BorderStyle = BorderStyle.FixedSingle;
            return;
        }
        else if (control is ProgressBar bar)
        {
            // Progress bars need native messages as well, so StyleProgressBar handles them fully.
            StyleProgressBar(bar, p);
            return;
        }
        else if (control is LinkLabel link)
        {
            // A transparent background lets the parent's color show through behind the link.
            link.BackColor = Color.Transparent;
            link.ForeColor = p.Text;
            link.LinkColor = p.Accent;
            link.ActiveLinkColor = p.AccentHover;
            link.VisitedLinkColor = p.Accent;
            link.DisabledLinkColor = p.TextMuted;
            return;
        }
        else if (control is Label label)
        {
            label.BackColor = Color.Transparent;
            // Labels tagged TagMuted get the secondary text color; the tag comparison ignores
            // case.
            label.ForeColor = IsTagged(label, TagMuted) ? p.TextMuted : p.Text;
            return;
        }
        else if (control is CheckBox check)
        {
            check.BackColor = Color.Transparent;
            check.ForeColor = p.Text;
            return;
        }
        else if (control is RadioButton radio)
        {
            radio.BackColor = Color.Transparent;
            radio.ForeColor = p.Text;
            return;
        }
        else if (control is Button button)
        {
            // The button's look depends on its Tag: accent, danger, or the default surface style.
            StyleButton(button, p);
            return;
        }
        else if (control is TextBoxBase text)
        {
            // TextBoxBase covers both TextBox and RichTextBox.
            text.BackColor = p.Surface;
            text.ForeColor = p.Text;
            text.BorderStyle = BorderStyle.FixedSingle;
            return;
        }
        else if (control is ComboBox combo)
        {
            // Combo boxes may need owner drawing, which StyleCombo sets up.
            StyleCombo(combo, p);
            return;
        }
        else if (control is NumericUpDown number)
        {
            number.BackColor = p.Surface;
            number.ForeColor = p.Text;
            number.BorderStyle = BorderStyle.FixedSingle;
            return;
        }
        else if (control is DateTimePicker picker)
        {
            // Only the drop-down calendar colors are set; the picker's edit area is not recolored.
            picker.CalendarMonthBackground = p.Surface;
            picker.CalendarForeColor = p.Text;
            picker.CalendarTitleBackColor = p.SurfaceAlt;
            picker.CalendarTitleForeColor = p.Text;
            return;
        }
        else if (control is GroupBox group)
        {
            // A group box is transparent, so its children inherit the same background it received.
            group.BackColor = Color.Transparent;
            group.ForeColor = p.Text;
            childInherited = inherited;
        }
        else if (control is Panel panel)
        {
            // Panels take their tag color, or the inherited one if they have none.
            childInherited = ContainerBack(panel, p, inherited);
            panel.BackColor = childInherited;
            panel.ForeColor = p.Text;
        }
        else
        {
            // UserControl and other generic containers inherit their parent.
            childInherited = ContainerBack(control, p, inherited);
            control.BackColor = childInherited;
            control.ForeColor = p.Text;
        }

        // Each child receives childInherited as its fallback background.
        for (int i = 0; i < control.Controls.Count; i++)
        {
            ApplyRecursive(control.Controls[i], p, childInherited);
        }

        // A context menu is not a child control, so it is styled separately. Branches that
        // returned early above skip this step.
        if (control.ContextMenuStrip != null)
        {
            StyleStrip(control.ContextMenuStrip, p);
        }
    }

    /// <summary>
    /// Tag markers win over the fallback and are checked in the order window, surface, surface-alt.
    /// A tag that matches none of them, or no tag at all, yields the fallback.
    /// </summary>
    private static Color ContainerBack(Control control, ThemePalette p, Color fallback)
    {
        if (IsTagged(control, TagWindow))
        {
            return p.Window;
        }

        if (IsTagged(control, TagSurface))
        {
            return p.Surface;
        }

        if (IsTagged(control, TagSurfaceAlt))
        {
            return p.SurfaceAlt;
        }

        return fallback;
    }

    private static bool IsTagged(Control control, string tag)
    {
        // Only string tags are compared, ignoring case; a Tag holding any other kind of object
        // never matches.
        return control.Tag is string text &&
               string.Equals(text, tag, System.StringComparison.OrdinalIgnoreCase);
    }

    private static void StyleButton(Button button, ThemePalette p)
    {
        // Flat style with UseVisualStyleBackColor turned off is needed for BackColor and the
        // FlatAppearance colors to be drawn instead of the system button look.
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderSize = 1;

        if (IsTagged(button, TagAccent))
        {
            button.BackColor = p.Accent;
            button.ForeColor = p.AccentText;
            button.FlatAppearance.BorderColor = p.Accent;
            button.FlatAppearance.MouseOverBackColor = p.AccentHover;
            // The palette has no pressed color, so one is derived by moving 20% of the way from
            // the accent color toward the text color.
            button.FlatAppearance.MouseDownBackColor = Blend(p.Accent, p.Text, 0.20);
        }
        else if (IsTagged(button, TagDanger))
        {
            button.BackColor = p.Danger;
            // Danger buttons use the window color for their text in dark mode and white in light
            // mode.
            button.ForeColor = p.IsDark ? p.Window : Color.White;
            button.FlatAppearance.BorderColor = p.Danger;
            // Hover moves 15% toward white and pressed moves 15% toward black. For example, a red
            // channel of 200 becomes 200 + 55*0.15 ≈ 208 on hover and 200 - 200*0.15 = 170 when
            // pressed.
            button.FlatAppearance.MouseOverBackColor = Blend(p.Danger, Color.White, 0.15);
            button.FlatAppearance.MouseDownBackColor = Blend(p.Danger, Color.Black, 0.15);
        }
        else
        {
            button.BackColor = p.Surface;
            button.ForeColor = p.Text;
            button.FlatAppearance.BorderColor = p.Border;
            // Default buttons tint toward the accent color: 14% on hover and 24% when pressed.
            button.FlatAppearance.MouseOverBackColor = Blend(p.Surface, p.Accent, 0.14);
            button.FlatAppearance.MouseDownBackColor = Blend(p.Surface, p.Accent, 0.24);
        }
    }

    private static void StyleGrid(DataGridView grid, ThemePalette p)
    {
        // Header cell-style colors are ignored while header visual styles are enabled, so those
        // styles are turned off first.
        grid.EnableHeadersVisualStyles = false;
        grid.BackgroundColor = p.Surface;
        grid.ForeColor = p.Text;
        grid.GridColor = p.Border;
        grid.BorderStyle = BorderStyle.None;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        grid.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;

        DataGridViewCellStyle header = grid.ColumnHeadersDefaultCellStyle;
        header.BackColor = p.GridHeader;
        header.ForeColor = p.Text;
        // The header selection colors equal the normal ones, so selecting does not recolor column
        // headers.
        header.SelectionBackColor = p.GridHeader;
        header.SelectionForeColor = p.Text;

        DataGridViewCellStyle rowHeader = grid.RowHeadersDefaultCellStyle;
        rowHeader.BackColor = p.GridHeader;
        rowHeader.ForeColor = p.TextMuted;
        rowHeader.SelectionBackColor = p.Selection;
        rowHeader.SelectionForeColor = p.SelectionText;

        DataGridViewCellStyle cell = grid.DefaultCellStyle;
        cell.BackColor = p.Surface;
        cell.ForeColor = p.Text;
        cell.SelectionBackColor = p.Selection;
        cell.SelectionForeColor = p.SelectionText;

        // Alternating rows differ only in background; their selection colors match the default
        // cells.
        DataGridViewCellStyle alt = grid.AlternatingRowsDefaultCellStyle;
        alt.BackColor = p.GridAlt;
        alt.ForeColor = p.Text;
        alt.SelectionBackColor = p.Selection;
        alt.SelectionForeColor = p.SelectionText;
    }

    private static void StyleProgressBar(ProgressBar bar, ThemePalette p)
    {
        // The managed colors are set first. The native window is then repainted now if its handle
        // exists, and again whenever the handle is created.
        bar.BackColor = p.SurfaceAlt;
        bar.ForeColor = p.Accent;
        if (!HookedNative.TryGetValue(bar, out _))
        {
            HookedNative.Add(bar, Marker);
            // The hook reads _current rather than p, so a handle created after a theme switch gets
            // the new colors.
            bar.HandleCreated += delegate(object? sender, System.EventArgs e)
            {
                if (sender is ProgressBar b)
                {
                    PaintProgressBarNative(b, _current);
                }
            };
        }

        PaintProgressBarNative(bar, p);
    }

    private static void PaintProgressBarNative(ProgressBar bar, ThemePalette p)
    {
        try
        {
            // Reading Handle would create the handle early, so a control without one is skipped;
            // the HandleCreated hook covers that case.
            if (!bar.IsHandleCreated)
            {
                return;
            }

            // Empty theme strings turn off the visual style, which the bar-color and
            // background-color messages need in order to take effect.
            SetWindowTheme(bar.Handle, string.Empty, string.Empty);
            // Colors are passed in lParam as COLORREF values built by ToColorRef.
            SendMessage(bar.Handle, PbmSetBarColor, System.IntPtr.Zero, (System.IntPtr)ToColorRef(p.Accent));
            SendMessage(bar.Handle, PbmSetBkColor, System.IntPtr.Zero, (System.IntPtr)ToColorRef(p.SurfaceAlt));
            bar.Invalidate();
        }
        catch (System.Exception)
        {
            // Native progress-bar recolor is cosmetic only.
        }
    }

    /// <summary>
    /// Follows the same hook-once pattern as StyleProgressBar: apply now if possible, then again
    /// with the palette current at that time whenever the handle is created.
    /// </summary>
    private static void ApplyExplorerTheme(Control control, ThemePalette p)
    {
        if (!HookedNative.TryGetValue(control, out _))
        {
            HookedNative.Add(control, Marker);
            control.HandleCreated += delegate(object? sender, System.EventArgs e)
            {
                if (sender is Control c)
                {
                    SetExplorerTheme(c, _current);
                }
            };
        }

        SetExplorerTheme(control, p);
    }

    private static void SetExplorerTheme(Control control, ThemePalette p)
    {
        try
        {
            if (control.IsHandleCreated)
            {
                // Chooses the dark or normal Explorer visual style class for the native control
                // according to the palette.
                SetWindowTheme(control.Handle, p.IsDark ? "DarkMode_Explorer" : "Explorer", null);
            }
        }
        catch (System.Exception)
        {
            // Theme API can be unavailable in unusual host environments.
        }
    }

    private static void StyleCombo(ComboBox combo, ThemePalette p)
    {
        combo.FlatStyle = FlatStyle.System;
        combo.BackColor = p.Surface;
        combo.ForeColor = p.Text;
        // Only DropDownList combos are owner-drawn; other combos keep system drawing with the
        // colors set above.
        if (combo.DropDownStyle != ComboBoxStyle.DropDownList)
        {
            return;
        }

        // Owner-draw mode is set on every pass, but the draw handler is attached only once.
        combo.DrawMode = DrawMode.OwnerDrawFixed;
        if (HookedCombos.TryGetValue(combo, out _))
        {
            return;
        }

        HookedCombos.Add(combo, Marker);
        combo.DrawItem += ComboDrawItem;
    }

    /// <summary>
    /// Paints one combo item with the palette current at paint time: the background first, then the
    /// item text if the index is valid.
    /// </summary>
    private static void ComboDrawItem(object? sender, DrawItemEventArgs e)
    {
        ComboBox? combo = sender as ComboBox;
        if (combo == null || combo.IsDisposed)
        {
            return;
        }

        ThemePalette p = _current;
        // A focused closed combo also reports Selected for its edit portion. Excluding
        // ComboBoxEdit keeps the closed box on the surface color and highlights only items in the
        // open list.
        bool selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
        using (SolidBrush back = new SolidBrush(selected ? p.Selection : p.Surface))
        {
            e.Graphics.FillRectangle(back, e.Bounds);
        }

        // Index is -1 when nothing is selected; in that case only the background is painted.
        if (e.Index >= 0 && e.Index < combo.Items.Count)
        {
            string text = combo.GetItemText(combo.Items[e.Index]);
            // NoPrefix keeps & in item text literal, EndEllipsis trims long items, and the text
            // rectangle is inset 2 pixels on each side.
            TextRenderer.DrawText(
                e.Graphics,
                text,
                e.Font ?? combo.Font,
                Rectangle.Inflate(e.Bounds, -2, 0),
                selected ? p.SelectionText : p.Text,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// Owner-paints a plain TabControl with Paint, SelectedIndexChanged and Resize handlers,
    /// attached once per control.
    /// </summary>
    private static void HookTabControl(TabControl tabs)
    {
        if (HookedTabs.TryGetValue(tabs, out _))
        {
            return;
        }

        HookedTabs.Add(tabs, Marker);
        tabs.Paint += TabControlPaint;
        // The tab strip is repainted on selection change and on resize, so the accent bar follows
        // the selected tab and header sizes stay current.
        tabs.SelectedIndexChanged += InvalidateSender;
        tabs.Resize += InvalidateSender;
    }

    private static void InvalidateSender(object? sender, System.EventArgs e)
    {
        if (sender is Control c && !c.IsDisposed)
        {
            c.Invalidate();
        }
    }

    /// <summary>
    /// Paints over the area outside the page display rectangle. It draws the window color behind
    /// the tab strip, a one-pixel frame around the pages, and then each tab header with its fill,
    /// border, accent bar and caption.
    /// </summary>
    private static void TabControlPaint(object? sender, PaintEventArgs e)
    {
        TabControl? tabs = sender as TabControl;
        if (tabs == null || tabs.IsDisposed)
        {
            return;
        }

        ThemePalette p = _current;
        Graphics g = e.Graphics;
        Rectangle client = tabs.ClientRectangle;
        Rectangle display = tabs.DisplayRectangle;

        // Clipping to everything except the page area keeps the background fill from covering the
        // selected page.
        g.SetClip(client);
        g.ExcludeClip(display);
        using (SolidBrush back = new SolidBrush(p.Window))
        {
            g.FillRectangle(back, client);
        }

        g.ResetClip();
        using (Pen border = new Pen(p.Border))
        {
            // The frame grows by one pixel around the display area and then shrinks by one in
            // size, because DrawRectangle covers width+1 by height+1 pixels.
            Rectangle frame = Rectangle.Inflate(display, 1, 1);
            frame.Width -= 1;
            frame.Height -= 1;
            g.DrawRectangle(border, frame);

            // The accent bar height scales with DeviceDpi and is at least 2 pixels: a value of 96
            // gives 96/48 = 2, and 144 gives 3.
            int activeHeight = System.Math.Max(2, DpiUnits.DeviceDpi(tabs) / 48);
            for (int i = 0; i < tabs.TabCount; i++)
            {
                Rectangle rect = tabs.GetTabRect(i);
                // The selected tab uses the surface color, matching its page; the other tabs use
                // the alternate surface color and muted text.
                bool selected = i == tabs.SelectedIndex;
                using (SolidBrush fill = new SolidBrush(selected ? p.Surface : p.SurfaceAlt))
                {
                    g.FillRectangle(fill, rect);
                }

                g.DrawRectangle(border, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                if (selected)
                {
                    using (SolidBrush accent = new SolidBrush(p.Accent))
                    {
                        // The accent bar sits inside the tab's border along its top edge.
                        g.FillRectangle(accent, rect.X + 1, rect.Y + 1, rect.Width - 2, activeHeight);
                    }
                }

                TextRenderer.DrawText(
                    g,
                    tabs.TabPages[i].Text,
                    tabs.Font,
                    rect,
                    selected ? p.Text : p.TextMuted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }
    }

    /// <summary>
    /// A new renderer bound to p is created on each pass, so a strip shows the palette passed in
    /// until it is styled again.
    /// </summary>
    private static void StyleStrip(ToolStrip strip, ThemePalette p)
    {
        ThemeToolStripRenderer renderer = new ThemeToolStripRenderer(p);
        strip.RenderMode = ToolStripRenderMode.Professional;
        strip.Renderer = renderer;
        strip.BackColor = p.Surface;
        strip.ForeColor = p.Text;
        for (int i = 0; i < strip.Items.Count; i++)
        {
            StyleStripItem(strip.Items[i], p, renderer);
        }
    }

    private static void StyleStripItem(ToolStripItem item, ThemePalette p, ToolStripRenderer renderer)
    {
        item.BackColor = p.Surface;
        item.ForeColor = p.Text;

        // Each menu drop-down gets its own colors and the same renderer as its parent strip.
        ToolStripDropDownItem? drop = item as ToolStripDropDownItem;
        // HasDropDownItems is checked before DropDown is read, so items without sub-items do not
        // get an empty drop-down created.
        if (drop != null && drop.HasDropDownItems)
        {
            drop.DropDown.BackColor = p.Surface;
            drop.DropDown.ForeColor = p.Text;
            drop.DropDown.Renderer = renderer;
            for (int i = 0; i < drop.DropDownItems.Count; i++)
            {
                StyleStripItem(drop.DropDownItems[i], p, renderer);
            }
        }

        ToolStripControlHost? host = item as ToolStripControlHost;
        if (host != null && host.Control != null)
        {
            // A control hosted in a strip goes through the normal tree walk, with the strip's
            // surface color as its inherited background.
            ApplyRecursive(host.Control, p, p.Surface);
        }
    }

    private static int ToColorRef(Color color)
    {
        // Win32 COLORREF stores blue in the high byte and red in the low byte (0x00BBGGRR). For
        // example, R=0x6C, G=0x5C, B=0xE7 gives 0xE75C6C.
        return color.R | (color.G << 8) | (color.B << 16);
    }

    private static void ApplyTitleBar(Form form)
    {
        try
        {
            if (!form.IsHandleCreated)
            {
                return;
            }

            // The DWM attribute takes a 4-byte BOOL, passed by reference.
            int dark = _current.IsDark ? 1 : 0;
            // A nonzero HRESULT for the current attribute id triggers one retry with the legacy
            // id; the retry's result is ignored.
            if (DwmSetWindowAttribute(form.Handle, DwmwaUseImmersiveDarkMode, ref dark, 4) != 0)
            {
                DwmSetWindowAttribute(form.Handle, DwmwaUseImmersiveDarkModeLegacy, ref dark, 4);
            }
        }
        catch (System.Exception)
        {
            // Title-bar theming is unavailable on some Windows builds and never fatal.
        }
    }

    /// <summary>
    /// Returns the first family that GDI+ creates under its own name. If none match, builds the
    /// font from the system message-box font family, or from the default font's family if that is
    /// null.
    /// </summary>
    private static Font CreateFont(float size, FontStyle style, params string[] families)
    {
        foreach (string family in families)
        {
            try
            {
                Font font = new Font(family, size, style, GraphicsUnit.Point);
                // Font substitutes silently; an unexpected family name means
                // the family was missing.
                if (string.Equals(font.Name, family, System.StringComparison.OrdinalIgnoreCase))
                {
                    return font;
                }
                // A substituted font is disposed before the next family is tried.
                font.Dispose();
            }
            catch (System.Exception)
            {
                // Try the next family in the fallback chain.
            }
        }

        FontFamily fallback = (SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont).FontFamily;
        return new Font(fallback, size, style, GraphicsUnit.Point);
    }

    /// <summary>
    /// Semibold is requested as a separate family in Regular style. If it is missing, bold Segoe UI
    /// is used, then CreateFont's system fallback.
    /// </summary>
    private static Font CreateSemibold(float size)
    {
        try
        {
            Font font = new Font("Segoe UI Semibold", size, FontStyle.Regular, GraphicsUnit.Point);
            if (string.Equals(font.Name, "Segoe UI Semibold", System.StringComparison.OrdinalIgnoreCase))
            {
                return font;
            }
            font.Dispose();
        }
        catch (System.Exception)
        {
            // Fall through to the bold synthesis below.
        }

        return CreateFont(size, FontStyle.Bold, "Segoe UI");
    }

    /// <summary>
    /// Draws tool strips and menus in one fixed palette: fill colors come from ThemeColorTable,
    /// while text, arrows, separators and the strip border are drawn here in palette colors.
    /// </summary>
    private sealed class ThemeToolStripRenderer : ToolStripProfessionalRenderer
    {
        private readonly ThemePalette _palette;

        internal ThemeToolStripRenderer(ThemePalette palette)
            : base(new ThemeColorTable(palette))
        {
            _palette = palette;
            // Draws square corners instead of the professional renderer's rounded ones.
            RoundedEdges = false;
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            // Disabled items draw their arrow and text in the muted color; a null item is drawn as
            // enabled.
            e.ArrowColor = e.Item != null && !e.Item.Enabled ? _palette.TextMuted : _palette.Text;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item != null && !e.Item.Enabled ? _palette.TextMuted : _palette.Text;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // Each separator is a single border-colored line centered in the item, inset 2 pixels
            // at each end.
            Rectangle bounds = new Rectangle(Point.Empty, e.Item.Size);
            using (Pen pen = new Pen(_palette.Border))
            {
                if (e.Vertical)
                {
                    int x = bounds.Width / 2;
                    e.Graphics.DrawLine(pen, x, bounds.Top + 2, x, bounds.Bottom - 2);
                }
                else
                {
                    int y = bounds.Height / 2;
                    e.Graphics.DrawLine(pen, bounds.Left + 2, y, bounds.Right - 2, y);
                }
            }
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // Drop-down menus keep the base border, which takes its color from the table's
            // MenuBorder; other strips get only a bottom line.
            if (e.ToolStrip is ToolStripDropDown)
            {
                base.OnRenderToolStripBorder(e);
                return;
            }

            using (Pen pen = new Pen(_palette.Border))
            {
                Rectangle bounds = e.AffectedBounds;
                e.Graphics.DrawLine(pen, bounds.Left, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
            }
        }
    }

    /// <summary>
    /// Maps the professional renderer's gradient and highlight slots onto flat palette colors, so
    /// each gradient begins and ends on the same color. Hover and checked states use Selection,
    /// pressed states use SurfaceAlt, and borders use Border or Accent.
    /// </summary>
    private sealed class ThemeColorTable : ProfessionalColorTable
    {
        private readonly ThemePalette _p;

        internal ThemeColorTable(ThemePalette palette)
        {
            _p = palette;
            // With UseSystemColors off, the renderer uses these overrides instead of system
            // colors.
            UseSystemColors = false;
        }

        public override Color MenuStripGradientBegin => _p.Surface;
        public override Color MenuStripGradientEnd => _p.Surface;
        public override Color ToolStripGradientBegin => _p.Surface;
        public override Color ToolStripGradientMiddle => _p.Surface;
        public override Color ToolStripGradientEnd => _p.Surface;
        /// <summary>
        /// Content panels are the only slots that use the window color.
        /// </summary>
        public override Color ToolStripContentPanelGradientBegin => _p.Window;
        public override Color ToolStripContentPanelGradientEnd => _p.Window;
        public override Color ToolStripPanelGradientBegin => _p.Surface;
        public override Color ToolStripPanelGradientEnd => _p.Surface;
        public override Color ToolStripBorder => _p.Border;
        public override Color ToolStripDropDownBackground => _p.Surface;
        public override Color StatusStripGradientBegin => _p.Surface;
        public override Color StatusStripGradientEnd => _p.Surface;
        public override Color ImageMarginGradientBegin => _p.SurfaceAlt;
        public override Color ImageMarginGradientMiddle => _p.SurfaceAlt;
        public override Color ImageMarginGradientEnd => _p.SurfaceAlt;
        public override Color MenuBorder => _p.Border;
        public override Color MenuItemBorder => _p.Accent;
        public override Color MenuItemSelected => _p.Selection;
        public override Color MenuItemSelectedGradientBegin => _p.Selection;
        public override Color MenuItemSelectedGradientEnd => _p.Selection;
        public override Color MenuItemPressedGradientBegin => _p.SurfaceAlt;
        public override Color MenuItemPressedGradientMiddle => _p.SurfaceAlt;
        public override Color MenuItemPressedGradientEnd => _p.SurfaceAlt;
        public override Color ButtonSelectedHighlight => _p.Selection;
        public override Color ButtonSelectedHighlightBorder => _p.Accent;
        public override Color ButtonSelectedBorder => _p.Accent;
        public override Color ButtonSelectedGradientBegin => _p.Selection;
        public override Color ButtonSelectedGradientMiddle => _p.Selection;
        public override Color ButtonSelectedGradientEnd => _p.Selection;
        public override Color ButtonPressedGradientBegin => _p.SurfaceAlt;
        public override Color ButtonPressedGradientMiddle => _p.SurfaceAlt;
        public override Color ButtonPressedGradientEnd => _p.SurfaceAlt;
        public override Color ButtonCheckedGradientBegin => _p.Selection;
        public override Color ButtonCheckedGradientMiddle => _p.Selection;
        public override Color ButtonCheckedGradientEnd => _p.Selection;
        public override Color ButtonCheckedHighlight => _p.Selection;
        public override Color CheckBackground => _p.Selection;
        public override Color CheckSelectedBackground => _p.Selection;
        public override Color CheckPressedBackground => _p.Selection;
        public override Color SeparatorDark => _p.Border;
        public override Color SeparatorLight => _p.Border;
        public override Color GripDark => _p.Border;
        public override Color GripLight => _p.SurfaceAlt;
        public override Color OverflowButtonGradientBegin => _p.SurfaceAlt;
        public override Color OverflowButtonGradientMiddle => _p.SurfaceAlt;
        public override Color OverflowButtonGradientEnd => _p.SurfaceAlt;
        public override Color RaftingContainerGradientBegin => _p.Surface;
        public override Color RaftingContainerGradientEnd => _p.Surface;
    }
}
