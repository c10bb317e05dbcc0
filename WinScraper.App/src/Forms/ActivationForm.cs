/*
 * Shows a licensing dialog where the user can start a trial, enter a key or open the purchase
 * page, and reports through LicenceWasActivated whether a trial or key was actually accepted. The
 * constructor builds the whole control tree once, fills its texts from Loc and subscribes to
 * language and theme change events, whose handlers rerun ApplyTexts or ApplyTheme on the UI
 * thread. The two activation handlers check their input, switch a shared busy state, await
 * LicenseService with one shared cancellation token, and then either show an error inside their
 * card or call Succeed, which closes the dialog with OK. Closing or disposing calls Detach, which
 * unsubscribes those events and cancels the token so a late result is dropped. FitToContent resets
 * the window height after the form is shown and again after each language change.
 */
#nullable enable
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using WinScraper.App.Theming;
using WinScraper.Core.Licensing;
using WinScraper.Core.Localization;
using WinScraper.Core.Settings;

namespace WinScraper.App.Forms;

/// <summary>
/// The first-run activation screen. Offered when no licence exists yet, and again at startup once a
/// trial has lapsed.
///
/// The window sizes itself to its content (see <see cref="FitToContent"/>).
/// </summary>
public sealed class ActivationForm : Form
{
    /// <summary>Seats a purchase pays for.</summary>
    private const int PurchaseSeatCount = 5;

    /// <summary>
    /// Initial client width in pixels; FitToContent only ever changes the height, so whatever width
    /// the form ends up with after scaling is kept.
    /// </summary>
    private const int StartWidth = 600;

    /// <summary>
    /// Holds the tooltip on the buy button and is disposed in Dispose.
    /// </summary>
    private readonly ToolTip _toolTip = new();
    /// <summary>
    /// One token shared by both license calls; Detach cancels it when the form closes, and the
    /// click handlers check it after each await so a result that arrives late never touches the
    /// closed form.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Fixed at construction; it decides whether the banner or the trial card shows, which button
    /// is the default Enter target, and which control gets focus on show.
    /// </summary>
    private readonly bool _trialExpired;
    /// <summary>
    /// True when licensing runs offline. The trial then asks for no e-mail address.
    /// </summary>
    private readonly bool _offlineMode;

    /// <summary>
    /// Every control field is assigned by BuildLayout from the constructor; the null! initialisers
    /// only silence nullable warnings until then.
    /// </summary>
    private TableLayoutPanel _root = null!;
    private TableLayoutPanel _expiredBanner = null!;
    private Label _expiredLabel = null!;
    private Label _headingLabel = null!;
    private Label _introLabel = null!;
    private TableLayoutPanel _trialCard = null!;
    private Label _trialHeading = null!;
    private Label _trialBody = null!;
    private Label _emailCaption = null!;
    private TextBox _emailText = null!;
    private Label _emailHelp = null!;
    private Label _trialError = null!;
    private Button _startTrialButton = null!;
    private TableLayoutPanel _keyCard = null!;
    private Label _keyHeading = null!;
    private Label _keyBody = null!;
    private Label _keyCaption = null!;
    private TextBox _keyText = null!;
    private Label _keyError = null!;
    private Button _activateButton = null!;
    private TableLayoutPanel _buyCard = null!;
    private Label _buyHeading = null!;
    private Label _buyBody = null!;
    private Button _buyButton = null!;
    private ComboBox _languageBox = null!;
    private ProgressBar _progress = null!;
    private Label _workingLabel = null!;
    private Button _quitButton = null!;
    private Button _laterButton = null!;

    /// <summary>
    /// True while a license call is pending; both click handlers return at once while it is set, so
    /// a double click cannot start a second request.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Makes Detach run its work once, though both OnFormClosed and Dispose call it.
    /// </summary>
    private bool _detached;
    /// <summary>
    /// Checked by OnLanguagePicked; BuildHeadingRow sets it while it fills the language box and
    /// clears it in a finally block.
    /// </summary>
    private bool _suppressLanguageChange;
    /// <summary>
    /// Keeps FitToContent from starting again while a fit is already under way.
    /// </summary>
    private bool _fitting;

    /// <summary>
    /// Order matters: BuildLayout must create every control before ApplyTexts and ApplyTheme write
    /// to them, and the event handlers are attached only once those controls exist.
    /// </summary>
    public ActivationForm(bool trialExpired)
    {
        _trialExpired = trialExpired;
        // Read once; the offline flag governs the e-mail fields, the trial validation and the
        // initial focus for the dialog's whole life.
        _offlineMode = LicenseService.IsOfflineMode;

        BuildLayout();
        ApplyTexts();
        // Both subscriptions are removed again in Detach when the form closes or is disposed.
        Loc.LanguageChanged += OnLanguageChanged;
        Theme.Changed += OnThemeChanged;
        ApplyTheme();
    }

    /// <summary>
    /// True when this dialog left WinScraper licensed - a trial it started, or a key it accepted.
    /// Both are real licence state, so the caller carries on into the application.
    /// </summary>
    public bool LicenceWasActivated { get; private set; }

    /// <summary>
    /// Lays the form out as one single-column TableLayoutPanel with an auto-sized row per section,
    /// so the order of the AddRow calls below is the top-to-bottom order on screen.
    /// </summary>
    private void BuildLayout()
    {
        // Suspending layout batches the many child additions into one layout pass at ResumeLayout.
        SuspendLayout();

        Font = Theme.UiFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        SizeGripStyle = SizeGripStyle.Hide;
        ShowInTaskbar = true;
        // Keeps the form's existing icon when AppIcon.Load returns null.
        Icon = AppIcon.Load() ?? Icon;

        _root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(16, 12, 16, 12),
            AutoScroll = true
        };
        // A single 100% column gives every row the full client width, which is the width the body
        // labels wrap at.
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        BuildExpiredBanner();

        _headingLabel = CreateBodyLabel();
        _headingLabel.Font = Theme.HeadingFont;
        _headingLabel.Margin = new Padding(0, 0, 0, 2);
        // The heading is undocked and anchored to the bottom so it sits on the lower edge of its
        // cell beside the language box instead of filling it.
        _headingLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _headingLabel.Dock = DockStyle.None;

        _introLabel = CreateBodyLabel();
        _introLabel.Font = Theme.SubheadingFont;
        _introLabel.Margin = new Padding(0, 0, 0, 8);
        // Once the trial has lapsed the intro is hidden and the expired banner shows in its place.
        _introLabel.Visible = !_trialExpired;

        BuildTrialCard();
        BuildKeyCard();
        BuildBuyCard();

        // Hidden until SetBusy(true); a marquee is used because the license calls report no
        // progress.
        _progress = new ProgressBar
        {
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Height = 10,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Margin = new Padding(0, 2, 0, 0),
            Visible = false
        };

        // Rows are all AutoSize, so a hidden section such as the banner or the trial card takes no
        // height.
        AddRow(_root, _expiredBanner);
        AddRow(_root, BuildHeadingRow());
        AddRow(_root, _introLabel);
        AddRow(_root, _trialCard);
        AddRow(_root, _keyCard);
        AddRow(_root, _buyCard);
        AddRow(_root, _progress);
        AddRow(_root, BuildButtonRow());

        Controls.Add(_root);

        // The layout was designed for a 7x15 font cell; with Font scaling, WinForms scales
        // controls by the ratio of Theme.UiFont's cell to this one.
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        // The height is reset to fit the content once the form is shown.
        ClientSize = new Size(StartWidth, 460);
        // Enter triggers the primary route for the current state: Activate when the trial has
        // lapsed, Start trial otherwise. The text boxes and the language box change this as focus
        // moves.
        AcceptButton = _trialExpired ? _activateButton : _startTrialButton;
        // Escape triggers Quit, whose DialogResult is Cancel.
        CancelButton = _quitButton;

        ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// The banner is a card drawn with a warning-coloured border by OnBannerPaint, visible only
    /// when the trial has lapsed.
    /// </summary>
    private void BuildExpiredBanner()
    {
        _expiredBanner = CreateCard(Theme.TagSurfaceAlt, OnBannerPaint);
        _expiredBanner.Margin = new Padding(0, 0, 0, 10);
        _expiredBanner.Visible = _trialExpired;

        _expiredLabel = CreateBodyLabel();
        _expiredLabel.Font = Theme.SubheadingFont;
        _expiredLabel.Margin = new Padding(0);

        AddRow(_expiredBanner, _expiredLabel);
    }

    /// <summary>
    /// Starting the trial is the recommended route on a first run, so its button is the accented one.
    /// The card is hidden once the trial has lapsed.
    /// </summary>
    private void BuildTrialCard()
    {
        // Same card style as the key and buy cards, with a border from OnCardPaint.
        _trialCard = CreateCard(Theme.TagSurface, OnCardPaint);
        _trialCard.Visible = !_trialExpired;

        _trialHeading = CreateHeadingLabel();
        _trialBody = CreateBodyLabel();

        _emailCaption = CreateBodyLabel();
        _emailCaption.Margin = new Padding(0, 6, 0, 2);

        _emailText = new TextBox
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 3),
            MaxLength = 254,
            TabIndex = 0
        };
        // Focusing the e-mail box makes Enter start the trial.
        _emailText.Enter += delegate { AcceptButton = _startTrialButton; };
        // Any edit clears a stale validation or server error under the box.
        _emailText.TextChanged += delegate { HideError(_trialError); };

        _emailHelp = CreateBodyLabel();
        _emailHelp.Font = Theme.SmallFont;

        // Nothing to ask for when licensing runs offline.
        if (_offlineMode)
        {
            // With these hidden, OnStartTrialClick sends an empty address and skips its checks.
            _emailCaption.Visible = false;
            _emailText.Visible = false;
            _emailHelp.Visible = false;
        }

        _trialError = CreateErrorLabel();

        // Start trial is always built as an accent button.
        _startTrialButton = CreateButton(true);
        _startTrialButton.TabIndex = 1;
        _startTrialButton.Click += OnStartTrialClick;

        AddRow(_trialCard, _trialHeading);
        AddRow(_trialCard, _trialBody);
        AddRow(_trialCard, _emailCaption);
        AddRow(_trialCard, _emailText);
        AddRow(_trialCard, _emailHelp);
        AddRow(_trialCard, _trialError);
        AddRow(_trialCard, _startTrialButton);
    }

    /// <summary>
    /// Same structure as the trial card, for a licence key; its error label and button are used by
    /// OnActivateClick.
    /// </summary>
    private void BuildKeyCard()
    {
        _keyCard = CreateCard(Theme.TagSurface, OnCardPaint);

        _keyHeading = CreateHeadingLabel();
        _keyBody = CreateBodyLabel();

        _keyCaption = CreateBodyLabel();
        _keyCaption.Margin = new Padding(0, 6, 0, 2);

        _keyText = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = Theme.MonoFont,
            CharacterCasing = CharacterCasing.Upper,
            Margin = new Padding(0, 0, 0, 3),
            MaxLength = 64,
            TabIndex = 2
        };
        // Focusing the key box makes Enter run activation.
        _keyText.Enter += delegate { AcceptButton = _activateButton; };
        _keyText.TextChanged += delegate { HideError(_keyError); };

        _keyError = CreateErrorLabel();

        // Activate takes the accent style only when the trial has lapsed, when it is the main
        // route.
        _activateButton = CreateButton(_trialExpired);
        _activateButton.TabIndex = 3;
        _activateButton.Click += OnActivateClick;

        AddRow(_keyCard, _keyHeading);
        AddRow(_keyCard, _keyBody);
        AddRow(_keyCard, _keyCaption);
        AddRow(_keyCard, _keyText);
        AddRow(_keyCard, _keyError);
        AddRow(_keyCard, _activateButton);
    }

    /// <summary>
    /// The buy card holds just text and a button that opens the product site.
    /// </summary>
    private void BuildBuyCard()
    {
        _buyCard = CreateCard(Theme.TagSurface, OnCardPaint);

        _buyHeading = CreateHeadingLabel();
        _buyBody = CreateBodyLabel();

        _buyButton = CreateButton(false);
        _buyButton.TabIndex = 4;
        _buyButton.Click += OnBuyClick;

        AddRow(_buyCard, _buyHeading);
        AddRow(_buyCard, _buyBody);
        AddRow(_buyCard, _buyButton);
    }

    /// <summary>
    /// The bottom row: the status text on the left, the quit and later buttons on the right.
    /// </summary>
    private Control BuildButtonRow()
    {
        // Column 0 takes the spare width for the status label; column 1 auto-sizes to the buttons.
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 6, 0, 0)
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _workingLabel = new Label
        {
            Anchor = AnchorStyles.Left,
            AutoSize = true,
            UseMnemonic = false,
            Margin = new Padding(0, 6, 8, 0),
            Visible = false
        };

        _quitButton = CreateButton(false);
        _quitButton.Anchor = AnchorStyles.Right;
        _quitButton.Margin = new Padding(8, 0, 0, 0);
        // Setting DialogResult makes a click close a modally shown dialog with Cancel, with no
        // click handler needed.
        _quitButton.DialogResult = DialogResult.Cancel;
        _quitButton.TabIndex = 6;

        _laterButton = CreateButton(false);
        _laterButton.Anchor = AnchorStyles.Right;
        _laterButton.Margin = new Padding(8, 0, 0, 0);
        // Later also closes with OK but leaves LicenceWasActivated false, so callers tell
        // activation apart by that property, not by the dialog result.
        _laterButton.DialogResult = DialogResult.OK;
        _laterButton.TabIndex = 5;
        // A lapsed trial with no key has nowhere left to go, so there is no button to continue with.
        _laterButton.Visible = !LicenseService.NeedsActivation;

        var actions = new FlowLayoutPanel
        {
            Anchor = AnchorStyles.Right,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0)
        };
        actions.Controls.Add(_quitButton);
        actions.Controls.Add(_laterButton);

        row.Controls.Add(_workingLabel, 0, 0);
        row.Controls.Add(actions, 1, 0);

        return row;
    }

    /// <summary>
    /// The heading on the left, the language picker on the right.
    /// </summary>
    private Control BuildHeadingRow()
    {
        // Holds the heading label and the language box side by side; the language box is filled
        // and preselected before its change handler is attached.
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 2)
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _languageBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Anchor = AnchorStyles.Right | AnchorStyles.Top,
            Width = 140,
            Margin = new Padding(12, 0, 0, 0),
            TabIndex = 0
        };

        _suppressLanguageChange = true;
        try
        {
            foreach (var language in Loc.Available)
            {
                var index = _languageBox.Items.Add(language);
                // The current language is matched by code, ignoring case, and that entry is
                // preselected.
                if (string.Equals(language.Code, Loc.CurrentLanguage, StringComparison.OrdinalIgnoreCase))
                    _languageBox.SelectedIndex = index;
            }

            // When no entry matches the current language, the first entry is selected instead; an
            // empty list leaves nothing selected.
            if (_languageBox.SelectedIndex < 0 && _languageBox.Items.Count > 0)
                _languageBox.SelectedIndex = 0;
        }
        finally
        {
            _suppressLanguageChange = false;
        }

        // Attached only after the initial selection, so building the row never calls
        // Loc.SetLanguage or saves settings.
        _languageBox.SelectedIndexChanged += OnLanguagePicked;
        // While the language box has focus Enter triggers no license action; leaving it restores
        // the default button for the current expiry state.
        _languageBox.Enter += delegate { AcceptButton = null; };
        _languageBox.Leave += delegate { AcceptButton = _trialExpired ? _activateButton : _startTrialButton; };

        row.Controls.Add(_headingLabel, 0, 0);
        row.Controls.Add(_languageBox, 1, 0);

        return row;
    }

    private void OnLanguagePicked(object? sender, EventArgs e)
    {
        // Ignores changes made while the box is being filled and any selection that is not a
        // LanguageInfo.
        if (_suppressLanguageChange || _languageBox.SelectedItem is not LanguageInfo language)
            return;

        // Only switches the language; this form is re-texted through its LanguageChanged
        // subscription, not here.
        Loc.SetLanguage(language.Code);

        var settings = SettingsStore.Current;
        // The settings file is written only when the stored language differs, so picking the same
        // language again writes nothing.
        if (!string.Equals(settings.Language, language.Code, StringComparison.OrdinalIgnoreCase))
        {
            settings.Language = language.Code;
            SettingsStore.Save(settings);
        }
    }

    /// <summary>
    /// Sizes the window to what its content wants, capped to the working area so a very large
    /// display font can never push it off the desk. Width is left where the caller put it: the
    /// column is percentage-driven, so the content adapts inside whatever width there is.
    /// </summary>
    private void FitToContent()
    {
        // Does nothing before BuildLayout has created _root, while a fit is already running, or
        // after disposal.
        if (_root is null || _fitting || IsDisposed)
            return;

        _fitting = true;
        try
        {
            // A scrolling panel does not report a useful preferred height, so measure with
            // scrolling turned off at the current width.
            bool scrolling = _root.AutoScroll;
            _root.AutoScroll = false;
            Size wanted;
            try
            {
                // A height of 0 with the current width asks for the height the content needs at
                // that width, which includes the wrapped height of the body labels.
                wanted = _root.GetPreferredSize(new Size(ClientSize.Width, 0));
            }
            finally
            {
                // Restored in a finally block so an exception while measuring cannot leave
                // scrolling off.
                _root.AutoScroll = scrolling;
            }

            // Eight logical pixels of spare room, converted for the current DPI, e.g. 16 device
            // pixels at 200%.
            int slack = this.LogicalToDeviceUnits(8);
            var screen = Screen.FromControl(this).WorkingArea;
            // The ceiling is the working area height minus 80, but never below 360: a 1040-pixel
            // working area gives 960, a 400-pixel one would give 320 and so 360 is used.
            int ceiling = Math.Max(360, screen.Height - 80);
            // Example: wanted height 700 plus slack 8 gives 708, below a 960 ceiling, so 708 is
            // used; content wanting 1100 is capped at 960 and _root scrolls.
            int height = Math.Min(wanted.Height + slack, ceiling);

            // Differences of 2 pixels or less are ignored so rounding does not cause repeated
            // resizing and re-centering.
            if (Math.Abs(ClientSize.Height - height) > 2)
            {
                ClientSize = new Size(ClientSize.Width, height);
                // Re-centers because changing only the height keeps the top edge where it was.
                CenterToScreen();
            }
        }
        finally
        {
            _fitting = false;
        }
    }

    // ------------------------------------------------------------------
    // Layout helpers
    // ------------------------------------------------------------------

    private static TableLayoutPanel CreateCard(string tag, PaintEventHandler border)
    {
        // The tag string is stored in the card's Tag; the border is drawn by the paint handler
        // passed in.
        var card = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = new Padding(12, 9, 12, 10),
            Margin = new Padding(0, 0, 0, 8),
            Tag = tag
        };
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        card.Paint += border;
        return card;
    }

    private static void AddRow(TableLayoutPanel table, Control child)
    {
        // The new row's index is the number of row styles so far, so each call lands on a fresh
        // row; after three calls the fourth child goes to row 3 and RowCount becomes 4.
        int row = table.RowStyles.Count;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowCount = row + 1;
        table.Controls.Add(child, column: 0, row: row);
    }

    /// <summary>Body text wraps at the true width instead of being ellipsized by <c>Label</c>.</summary>
    private static Label CreateBodyLabel()
    {
        // UseMnemonic is off so an '&' in translated text shows as written instead of marking an
        // access key.
        return new Label
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            UseMnemonic = false,
            Margin = new Padding(0, 0, 0, 4)
        };
    }

    private static Label CreateHeadingLabel()
    {
        // A heading is a body label with the card title font and a larger bottom margin.
        var label = CreateBodyLabel();
        label.Font = Theme.CardTitleFont;
        label.Margin = new Padding(0, 0, 0, 6);
        return label;
    }

    private static Label CreateErrorLabel()
    {
        var label = CreateBodyLabel();
        // Error labels start hidden; ShowError and HideError switch them on and off.
        label.Margin = new Padding(0, 6, 0, 0);
        label.Visible = false;
        return label;
    }

    /// <summary>
    /// An auto-sized button with a minimum size; an accent button takes the theme's accent style.
    /// </summary>
    private static Button CreateButton(bool accent)
    {
        // AutoSize lets longer translations widen the button, while MinimumSize keeps short
        // captions from giving a small one.
        var button = new Button
        {
            Anchor = AnchorStyles.Left,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(132, 29),
            Padding = new Padding(12, 4, 12, 4),
            Margin = new Padding(0, 10, 0, 0),
            UseVisualStyleBackColor = true
        };

        if (accent)
            Theme.StyleAccentButton(button);

        return button;
    }

    // ------------------------------------------------------------------
    // Texts and theme
    // ------------------------------------------------------------------

    private void ApplyTexts()
    {
        // Writes every visible string from Loc and can be run again at any time, which is how
        // OnLanguageChanged re-texts the open form.
        Text = Loc.T("activation.title");

        _expiredLabel.Text = Loc.T("trial.expiredMessage");
        _headingLabel.Text = Loc.T("activation.title");
        _introLabel.Text = Loc.T("activation.intro");

        _trialHeading.Text = Loc.T("activation.trialHeading");
        // The trial text is formatted with the per-run record cap from TrialRecordCap.
        _trialBody.Text = Loc.T("activation.trialBody", TrialRecordCap());
        _emailCaption.Text = Loc.T("activation.email");
        _emailHelp.Text = Loc.T("activation.email.help");
        _startTrialButton.Text = Loc.T("activation.startTrial");

        _keyHeading.Text = Loc.T("activation.keyHeading");
        _keyBody.Text = Loc.T("activation.keyBody");
        _keyCaption.Text = Loc.T("activation.key");
        _activateButton.Text = Loc.T("activation.activate");

        _buyHeading.Text = Loc.T("activation.buyHeading");
        // The purchase text is formatted with PurchaseSeatCount.
        _buyBody.Text = Loc.T("activation.buyBody", PurchaseSeatCount);
        _buyButton.Text = Loc.T("activation.buy");

        _workingLabel.Text = Loc.T("activation.working");
        _quitButton.Text = Loc.T("activation.quit");
        _laterButton.Text = Loc.T("activation.later");

        // The tooltip shows the same address that OnBuyClick opens.
        _toolTip.SetToolTip(_buyButton, "https://product.example/");
    }

    private void ApplyTheme()
    {
        // Theme.ApplyToForm runs first so ApplyPalette can then set the specific colours below.
        Theme.ApplyToForm(this);
        ApplyPalette();
    }

    private void ApplyPalette()
    {
        // Read on every call, so a theme switch picks up the new palette.
        var palette = Theme.Current;
        BackColor = palette.Window;
        _root.BackColor = palette.Window;

        _introLabel.ForeColor = palette.TextMuted;
        _emailHelp.ForeColor = palette.TextMuted;
        _buyBody.ForeColor = palette.TextMuted;
        _trialBody.ForeColor = palette.TextMuted;
        _keyBody.ForeColor = palette.TextMuted;
        _workingLabel.ForeColor = palette.TextMuted;

        _expiredLabel.ForeColor = palette.Warning;
        _trialError.ForeColor = palette.Danger;
        _keyError.ForeColor = palette.Danger;

        // Invalidating children too makes the card borders repaint with the new Border and Warning
        // colours.
        Invalidate(true);
    }

    private static void OnCardPaint(object? sender, PaintEventArgs e)
    {
        // Skips senders that are not controls or are already disposed.
        if (sender is not Control card || card.IsDisposed)
            return;

        using var pen = new Pen(Theme.Current.Border);
        // Width - 1 and Height - 1 keep the one-pixel outline inside the control's bounds, since
        // the rectangle's right and bottom edges are drawn at x + width and y + height.
        e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
    }

    private static void OnBannerPaint(object? sender, PaintEventArgs e)
    {
        if (sender is not Control card || card.IsDisposed)
            return;

        // Same outline as OnCardPaint but in the palette's Warning colour.
        using var pen = new Pen(Theme.Current.Warning);
        e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
    }

    // ------------------------------------------------------------------
    // Activation
    // ------------------------------------------------------------------

    private async void OnStartTrialClick(object? sender, EventArgs e)
    {
        // The handler is async void, so every exception is caught inside; the busy check stops a
        // second request while one is pending.
        if (_busy)
            return;

        // Offline there is no e-mail field and no server checks an address, so there is
        // nothing for these checks to reject.
        string email = _offlineMode ? string.Empty : _emailText.Text.Trim();
        if (!_offlineMode)
        {
            // An empty address shows the required-field error and returns before any call is made.
            if (email.Length == 0)
            {
                ShowError(_trialError, Loc.T("activation.emailRequired"));
                _emailText.Focus();
                return;
            }

            // A malformed address shows the invalid-format error and selects the text so it can be
            // retyped.
            if (!LooksLikeEmail(email))
            {
                ShowError(_trialError, Loc.T("activation.emailInvalid"));
                _emailText.Focus();
                _emailText.SelectAll();
                return;
            }
        }

        // Both cards' errors are cleared so only the outcome of this attempt is shown.
        HideError(_trialError);
        HideError(_keyError);
        SetBusy(true);

        try
        {
            var result = await LicenseService.StartTrialAsync(email, _cancellation.Token);

            // The await may finish after the form has closed; checking disposal and cancellation
            // first keeps the code from touching closed controls.
            if (IsDisposed || _cancellation.IsCancellationRequested)
                return;

            if (!result.Success)
            {
                ShowError(_trialError, DescribeError(result));
                return;
            }

            // The success message includes the trial's expiry date, or "-" when the status has
            // none.
            Succeed(Loc.T("license.trialStarted", FormatDate(result.Status.ExpiresUtc)));
        }
        catch (OperationCanceledException)
        {
            // The form is closing; nothing to report.
        }
        catch (Exception ex)
        {
            // Any other failure is shown in the trial card with the exception's message.
            ShowError(_trialError, Loc.T("error.unexpected", ex.Message));
        }
        finally
        {
            // Runs on every path, including after Succeed and early returns; SetBusy itself does
            // nothing once the form is disposed.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Same flow as OnStartTrialClick, for a licence key; the only local check is that the trimmed
    /// key is not empty, and the service decides whether it is valid.
    /// </summary>
    private async void OnActivateClick(object? sender, EventArgs e)
    {
        if (_busy)
            return;

        // Trimming drops spaces around a pasted key before the empty check and the call.
        string key = _keyText.Text.Trim();
        if (key.Length == 0)
        {
            ShowError(_keyError, Loc.T("activation.keyRequired"));
            _keyText.Focus();
            return;
        }

        HideError(_trialError);
        HideError(_keyError);
        SetBusy(true);

        try
        {
            var result = await LicenseService.ActivateAsync(key, _cancellation.Token);

            if (IsDisposed || _cancellation.IsCancellationRequested)
                return;

            if (!result.Success)
            {
                ShowError(_keyError, DescribeError(result));
                // On a rejected key, focus returns to the box with the text selected so it can be
                // corrected.
                _keyText.Focus();
                _keyText.SelectAll();
                return;
            }

            Succeed(Loc.T("license.activated"));
        }
        catch (OperationCanceledException)
        {
            // The form is closing; nothing to report.
        }
        catch (Exception ex)
        {
            ShowError(_keyError, Loc.T("error.unexpected", ex.Message));
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>Opens the product site in the default browser.</summary>
    private void OnBuyClick(object? sender, EventArgs e)
    {
        // UseShellExecute makes the shell open the address with its default handler instead of
        // treating it as a program to start.
        const string address = "https://product.example/";

        try
        {
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // When the shell cannot open it, the address and the exception text are shown so the
            // user can open it by hand.
            MessageBox.Show(this,
                Loc.T("error.navigationFailed", address) + Environment.NewLine + ex.Message,
                Loc.T("error.title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Succeed(string message)
    {
        // The flag is set first, so the caller sees an activation even though the dialog closes
        // only after the message box is dismissed.
        LicenceWasActivated = true;
        SetBusy(false);

        // The message box is modal to this form; DialogResult and Close run only once it is
        // dismissed.
        MessageBox.Show(this, message, Loc.T("common.information"), MessageBoxButtons.OK, MessageBoxIcon.Information);

        DialogResult = DialogResult.OK;
        Close();
    }

    private void SetBusy(bool busy)
    {
        // After disposal the controls must not be touched, so nothing is done.
        if (IsDisposed)
            return;

        _busy = busy;

        // Disables every control that could start another action or continue; Quit and the
        // language box stay enabled, and closing cancels a pending call through Detach.
        _startTrialButton.Enabled = !busy;
        _activateButton.Enabled = !busy;
        _buyButton.Enabled = !busy;
        _laterButton.Enabled = !busy;
        _emailText.Enabled = !busy;
        _keyText.Enabled = !busy;

        _workingLabel.Visible = busy;
        _progress.Visible = busy;
        // Speed 0 stops the marquee while the bar is hidden; 30 restarts it.
        _progress.MarqueeAnimationSpeed = busy ? 30 : 0;

        UseWaitCursor = busy;
    }

    /// <summary>
    /// Deliberately not a full RFC 5322 grammar: the address only has to be plausible - no
    /// whitespace, exactly one '@', and a dot inside the domain.
    /// </summary>
    private static bool LooksLikeEmail(string email)
    {
        // 254 is also the e-mail box's MaxLength.
        if (email.Length == 0 || email.Length > 254)
            return false;

        // No whitespace anywhere in the address.
        foreach (char c in email)
        {
            // Any whitespace character, including tabs or line breaks, rejects the address.
            if (char.IsWhiteSpace(c))
                return false;
        }

        int at = email.IndexOf('@');
        if (at <= 0 || at != email.LastIndexOf('@') || at == email.Length - 1)
            return false;

        string domain = email[(at + 1)..];
        int dot = domain.IndexOf('.');
        return dot > 0 && dot < domain.Length - 1;
    }

    private static int TrialRecordCap()
    {
        // The current licence's per-run limit is used when positive; zero or a negative value
        // falls back to LicenseStatus.DefaultTrialRecordCap.
        var cap = LicenseService.Current.MaxRecordsPerRun;
        return cap > 0 ? cap : LicenseStatus.DefaultTrialRecordCap;
    }

    private static void ShowError(Label label, string message)
    {
        label.Text = message;
        label.Visible = true;
    }

    private static void HideError(Label label)
    {
        // Does nothing for a label already hidden; otherwise it hides it and clears its text.
        if (!label.Visible)
            return;

        label.Visible = false;
        label.Text = string.Empty;
    }

    private static string DescribeError(LicenseOperationResult result)
    {
        // Known error codes map to localized sentences; anything else goes to the default branch.
        switch (result.ErrorCode)
        {
            case "network":
                return Loc.T("license.error.network");
            case "invalid_key":
                return Loc.T("license.error.invalidKey");
            case "seats_full":
                // The seat count from the returned status is used when positive, otherwise
                // PurchaseSeatCount, which is 5.
                int allowed = result.Status.SeatsAllowed > 0 ? result.Status.SeatsAllowed : PurchaseSeatCount;
                return Loc.T("license.error.seatsFull", allowed);
            case "trial_already_used":
                return Loc.T("license.error.trialUsed");
            case "revoked":
                return Loc.T("license.error.revoked");
            case "not_configured":
                return Loc.T("license.error.notConfigured");
            default:
                // Unknown codes show the service's message, which already puts the server's text in
                // this sentence; without it the raw code goes in, or an empty string when both are missing.
                return string.IsNullOrWhiteSpace(result.Message) ? Loc.T("license.error.server", result.ErrorCode ?? string.Empty) : result.Message!;
        }
    }

    /// <summary>Shown in local time, in the current culture's short date format.</summary>
    private static string FormatDate(DateTime? utc)
    {
        // A missing date is shown as "-".
        if (utc is null)
            return "-";

        // SpecifyKind treats the value as UTC whatever its Kind before converting to local time;
        // "d" is the culture's short date pattern.
        var value = DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc).ToLocalTime();
        return value.ToString("d", CultureInfo.CurrentCulture);
    }

    // ------------------------------------------------------------------
    // Focus, lifetime
    // ------------------------------------------------------------------

    protected override void OnShown(EventArgs e)
    {
        // Fitting runs here because the handle and the first layout pass exist by now.
        base.OnShown(e);

        FitToContent();

        // Focus goes to the field for the likely route: the key box once the trial has lapsed, the
        // start button offline where there is no e-mail box, otherwise the e-mail box.
        if (_trialExpired)
            _keyText.Focus();
        else if (_offlineMode)
            _startTrialButton.Focus();
        else
            _emailText.Focus();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Unsubscribing and cancelling happen before the base class raises FormClosed.
        Detach();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detach runs first so the token is cancelled before it is disposed; when OnFormClosed
            // has already run, _detached makes this call return at once.
            Detach();
            _toolTip.Dispose();
            _cancellation.Dispose();
        }

        base.Dispose(disposing);
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // The event may come from any thread, so the work is routed through RunOnUiThread.
        RunOnUiThread(() =>
        {
            ApplyTexts();
            // Queued with BeginInvoke so the measurement runs after the layout caused by the new
            // texts.
            BeginInvoke(new Action(FitToContent));
        });
    }

    /// <summary>
    /// A theme change reapplies the theme on the UI thread.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e) => RunOnUiThread(ApplyTheme);

    private void RunOnUiThread(Action action)
    {
        // After disposal there is no handle to marshal onto, so the event is ignored.
        if (IsDisposed)
            return;

        try
        {
            // Off the UI thread the action is queued with BeginInvoke and not awaited; on the UI
            // thread it runs at once.
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }
        catch (ObjectDisposedException)
        {
            // Closed in the gap between the check above and the call.
        }
        catch (InvalidOperationException)
        {
            // No message loop to marshal onto (closing); the event is moot.
        }
    }

    private void Detach()
    {
        // Both OnFormClosed and Dispose call this, so the flag stops the work from running twice.
        if (_detached)
            return;

        _detached = true;

        Loc.LanguageChanged -= OnLanguageChanged;
        Theme.Changed -= OnThemeChanged;

        try
        {
            // A pending license call sees the cancelled token; when it returns, the handlers find
            // IsCancellationRequested set and drop its result, and an OperationCanceledException
            // is caught without a message.
            _cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed.
        }
    }
}
