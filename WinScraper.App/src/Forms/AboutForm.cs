using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using WinScraper.App.Theming;
using WinScraper.Core.Localization;
using WinScraper.Core.Templates;
using WinScraper.Core.Utils;

namespace WinScraper.App.Forms;

/// <summary>
/// About dialog that follows language and theme changes until it closes, by subscribing to the
/// static Loc and Theme events.
/// </summary>
public sealed class AboutForm : Form
{
    private TableLayoutPanel _root = null!;
    private TableLayoutPanel _header = null!;
    private TableLayoutPanel _folderRow = null!;
    private PictureBox _logo = null!;
    private Label _nameLabel = null!;
    private Label _versionLabel = null!;
    private Label _descriptionLabel = null!;
    private Label _builtWithLabel = null!;
    private Label _templatesLabel = null!;
    private Label _folderLabel = null!;
    private LinkLabel _folderLink = null!;
    private Panel _separator = null!;
    private Label _legalLabel = null!;
    private Button _closeButton = null!;

    private readonly ToolTip _toolTip = new();
    private Image? _logoImage;
    private bool _detached;

    public AboutForm()
    {
        // Layout must exist before texts and colors are applied, since both touch the created
        // controls.
        BuildLayout();
        ApplyTexts();
        Loc.LanguageChanged += OnLanguageChanged;
        Theme.Changed += OnThemeChanged;
        ApplyTheme();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The logo is loaded here rather than in the constructor so LogicalToDeviceUnits uses the
        // DPI of the shown window.
        LoadLogo();
    }

#if !MONO // Mono's Windows Forms has no DPI-change events.
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        LoadLogo();
    }
#endif

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Unsubscribing on close keeps the static events from holding this form alive or calling
        // into it later.
        Detach();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detach also runs here for forms disposed without closing; the _detached flag makes
            // the second call a no-op.
            Detach();
            _toolTip.Dispose();
            _logoImage?.Dispose();
            _logoImage = null;
        }
        base.Dispose(disposing);
    }

    private void BuildLayout()
    {
        SuspendLayout();
        Font = Theme.UiFont;
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(520, 460);
        MinimumSize = new Size(480, 430);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MaximizeBox = false;
        MinimizeBox = false;
        SizeGripStyle = SizeGripStyle.Hide;
        Padding = new Padding(16);
        // Falls back to the current icon when AppIcon.Load returns null.
        Icon = AppIcon.Load() ?? Icon;

        _root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 8,
            AutoScroll = true
        };
        // Eight auto-sized rows, one per control added below; the row indexes in the Add calls
        // must match this count.
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        BuildHeader();

        _descriptionLabel = CreateBodyLabel();
        _builtWithLabel = CreateBodyLabel();
        _templatesLabel = CreateBodyLabel();

        BuildFolderRow();

        // Height of 1 with fill docking draws a thin rule whose color comes from palette.Border.
        _separator = new Panel
        {
            Dock = DockStyle.Fill,
            Height = 1,
            Margin = new Padding(0, 10, 0, 10)
        };

        _legalLabel = CreateBodyLabel();
        _legalLabel.Font = Theme.SmallFont;

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0, 12, 0, 0)
        };

        _closeButton = new Button
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(96, 27),
            Padding = new Padding(10, 3, 10, 3),
            Margin = new Padding(0),
            UseVisualStyleBackColor = true,
            TabIndex = 1
        };
        // Close also serves Enter and Escape, because the same button is both AcceptButton and
        // CancelButton.
        _closeButton.Click += (_, _) => Close();
        buttonPanel.Controls.Add(_closeButton);

        _root.Controls.Add(_header, 0, 0);
        _root.Controls.Add(_descriptionLabel, 0, 1);
        _root.Controls.Add(_builtWithLabel, 0, 2);
        _root.Controls.Add(_templatesLabel, 0, 3);
        _root.Controls.Add(_folderRow, 0, 4);
        _root.Controls.Add(_separator, 0, 5);
        _root.Controls.Add(_legalLabel, 0, 6);
        _root.Controls.Add(buttonPanel, 0, 7);

        Controls.Add(_root);
        AcceptButton = _closeButton;
        CancelButton = _closeButton;
        ResumeLayout(performLayout: true);
    }

    private void BuildHeader()
    {
        _header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 14)
        };
        // The logo column sizes to the picture box and the name column takes the remaining width.
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        _logo = new PictureBox
        {
            Size = new Size(64, 64),
            SizeMode = PictureBoxSizeMode.Zoom,
            Margin = new Padding(0, 0, 14, 0),
            TabStop = false
        };

        var nameColumn = new FlowLayoutPanel
        {
            Anchor = AnchorStyles.Left,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0)
        };

        _nameLabel = new Label
        {
            AutoSize = true,
            Font = Theme.HeadingFont,
            Margin = new Padding(0, 0, 0, 2)
        };

        _versionLabel = new Label
        {
            AutoSize = true,
            Font = Theme.SubheadingFont,
            Margin = new Padding(0)
        };

        nameColumn.Controls.Add(_nameLabel);
        nameColumn.Controls.Add(_versionLabel);

        _header.Controls.Add(_logo, 0, 0);
        _header.Controls.Add(nameColumn, 1, 0);
    }

    private void BuildFolderRow()
    {
        _folderRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 4, 0, 0)
        };
        _folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        _folderLabel = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 0, 8, 0)
        };

        // Fixed height with AutoEllipsis lets a long path shorten with an ellipsis instead of
        // widening the dialog; the tooltip shows the full path.
        _folderLink = new LinkLabel
        {
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            AutoSize = false,
            AutoEllipsis = true,
            Height = 20,
            TextAlign = ContentAlignment.MiddleLeft,
            UseMnemonic = false,
            Text = SafeRoot(),
            TabIndex = 0
        };
        _folderLink.LinkClicked += OnFolderLinkClicked;

        _folderRow.Controls.Add(_folderLabel, 0, 0);
        _folderRow.Controls.Add(_folderLink, 1, 0);
    }

    private static Label CreateBodyLabel()
    {
        return new Label
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 8)
        };
    }

    private void ApplyTexts()
    {
        Text = Loc.T("about.title");
        _nameLabel.Text = Loc.T("app.title");
        // ResolveVersion and TemplateCount are called again on every language change, so the
        // values shown are re-read each time.
        _versionLabel.Text = Loc.T("app.version", ResolveVersion());
        _descriptionLabel.Text = Loc.T("about.description");
        _builtWithLabel.Text = Loc.T("about.builtWith");
        _templatesLabel.Text = Loc.T("about.templates", TemplateCount());
        _folderLabel.Text = Loc.T("about.dataFolder");
        _legalLabel.Text = Loc.T("about.legal");
        _closeButton.Text = WithMnemonic(Loc.T("common.close"));

        // Read again so a change of data folder is also reflected when texts are reapplied.
        var root = SafeRoot();
        _folderLink.Text = root;
        _toolTip.SetToolTip(_folderLink, root);
    }

    private void ApplyTheme()
    {
        // Shared theming runs first, then the palette overrides specific controls so those colors
        // win.
        Theme.ApplyToForm(this);
        ApplyPalette();
    }

    private void ApplyPalette()
    {
        ThemePalette palette = Theme.Current;
        BackColor = palette.Window;
        _root.BackColor = palette.Window;
        _header.BackColor = palette.Window;
        _folderRow.BackColor = palette.Window;
        _versionLabel.ForeColor = palette.TextMuted;
        _separator.BackColor = palette.Border;
        _legalLabel.ForeColor = palette.TextMuted;
        _folderLink.BackColor = palette.Window;
        _folderLink.LinkColor = palette.Accent;
        _folderLink.ActiveLinkColor = palette.AccentHover;
        // Visited color matches the normal link color, so the link looks the same after it has
        // been opened.
        _folderLink.VisitedLinkColor = palette.Accent;
        _folderLink.DisabledLinkColor = palette.TextMuted;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Events can arrive after disposal; invoking on a disposed handle would throw.
        if (IsDisposed)
        {
            return;
        }

        // The handle may be destroyed between the check and BeginInvoke; those exceptions are
        // swallowed so a closing dialog does not break the event source.
        try
        {
            if (InvokeRequired)
            {
                // Marshals to the UI thread; the update runs later and asynchronously.
                BeginInvoke(new Action(ApplyTexts));
            }
            else
            {
                ApplyTexts();
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        if (IsDisposed)
        {
            return;
        }

        try
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ApplyTheme));
            }
            else
            {
                ApplyTheme();
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void Detach()
    {
        // Guards against double unsubscription, since both close and dispose call this.
        if (_detached)
        {
            return;
        }

        _detached = true;
        Loc.LanguageChanged -= OnLanguageChanged;
        Theme.Changed -= OnThemeChanged;
    }

    private void LoadLogo()
    {
        try
        {
            // 64x64 logical units scale to device pixels, for example 128x128 at 200 percent.
            Size logicalSize = new(64, 64);
            Size pixelSize = this.LogicalToDeviceUnits(logicalSize);
            _logo.Size = pixelSize;

            using Icon source = new(AppIcon.Load() ?? SystemIcons.Application, pixelSize);
            Bitmap bitmap = source.ToBitmap();
            // The previous bitmap is disposed only after the new one has been created
            // successfully, so a failure leaves the old image in place.
            _logoImage?.Dispose();
            _logoImage = bitmap;
            _logo.Image = _logoImage;
        }
        catch (Exception)
        {
            // Any failure leaves the logo empty rather than failing to load the dialog.
            _logo.Image = null;
        }
    }

    private static string ResolveVersion()
    {
        try
        {
            // Falls back to this assembly when there is no entry assembly, for example when the
            // form is hosted outside the app's process.
            Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(AboutForm).Assembly;
            string? informational = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // Cuts the build metadata after '+', so "2.1.0+abc" becomes "2.1.0"; an offset of
                // 0 keeps the whole string.
                int offset = informational.IndexOf('+');
                return offset > 0 ? informational[..offset] : informational;
            }
            // ToString(3) gives major.minor.build; "1.0.0" is used when there is no version or
            // when reading it fails.
            return assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        }
        catch (Exception)
        {
            return "1.0.0";
        }
    }

    private static string TemplateCount()
    {
        try
        {
            int count = TemplateRepository.Instance.Templates.Count;
            // Formatted with the current culture to match the localized text it is placed into.
            return count.ToString(CultureInfo.CurrentCulture);
        }
        catch (Exception)
        {
            return "0";
        }
    }

    private static string SafeRoot()
    {
        try
        {
            return AppPaths.Root;
        }
        catch (Exception)
        {
            // An empty result makes the link text blank, and clicking it shows the missing-folder
            // message.
            return string.Empty;
        }
    }

    private void OnFolderLinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        string root = SafeRoot();
        try
        {
            // Existence is checked at click time, since the folder may have been deleted after the
            // dialog opened.
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                MessageBox.Show(this, Loc.T("history.fileMissing"), Loc.T("common.information"),
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _folderLink.LinkVisited = true;
            // Shell execute opens the directory in Explorer; without it, starting a folder path
            // fails.
            Process.Start(new ProcessStartInfo(root) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.T("error.unexpected", ex.Message), Loc.T("error.title"),
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Adds a mnemonic ampersand on the first letter or digit.</summary>
    private static string WithMnemonic(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Literal ampersands are doubled first so they display as text and are not taken as
        // mnemonic markers.
        string doubled = text.Replace("&", "&&");
        for (int i = 0; i < doubled.Length; i++)
        {
            if (char.IsLetterOrDigit(doubled[i]))
            {
                // Example: "Close" becomes "&Close", and "& Go" becomes "&& &Go".
                return doubled.Insert(i, "&");
            }
        }
        return doubled;
    }
}
