/*
 * Walks one modal dialog through the stages of an update. It either adopts a result handed in, or
 * runs a cancellable network check once it is shown. It then offers the release, downloads the
 * installer with progress reports, and launches it before exiting the application. Handlers mostly
 * change `_stage`, `_failure` and `_percent` and then call `Render`, which derives texts,
 * visibility, colours and the accept button from them and refits the window height. One
 * `CancellationTokenSource` serves both the check and the download; `Detach` cancels it on close
 * or disposal, and language and theme events are marshalled back through `RunOnUiThread`.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using WinScraper.App.Theming;
using WinScraper.Core.Localization;
using WinScraper.Core.Settings;
using WinScraper.Core.Updates;

namespace WinScraper.App.Forms
{
    /// <summary>
    /// Checks for a newer release, shows its notes and installs it.
    ///
    /// One form serves both a manual check (which starts at the "Checking"
    /// stage and asks the network) and a caller that already has a result
    /// and passes it through <c>known</c>. The size label, progress bar and
    /// notes link stay hidden until their data arrives.
    /// </summary>
    public sealed class UpdateForm : Form
    {
        /// <summary>
        /// The install's stage. Status text, the progress bar and the buttons
        /// are all derived from this single value.
        /// </summary>
        private enum Stage
        {
            Checking, UpToDate, Available, Downloading, Verifying, Ready, Failed,
        }

        /// <summary>
        /// Sentinel for `_percent` meaning no progress has been reported yet. `RenderStatus` keeps
        /// the marquee while `_percent` is negative, and `OnDownloadProgress` treats a negative
        /// value as "first report still pending".
        /// </summary>
        private const int Unreported = -1;
        /// <summary>
        /// Converted with `LogicalToDeviceUnits` in `MeasureNotesHeight`, so at 150% scaling this
        /// becomes 78 pixels and the maximum becomes 225.
        /// </summary>
        private const int NotesMinimumHeight = 52;   // Logical units.
        private const int NotesMaximumHeight = 150;  // Logical units.

        private readonly AppSettings _settings;
        /// <summary>
        /// Shared by the check and the download. It is cancelled only in `Detach` and disposed only
        /// in `Dispose`.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// Shows the validated notes URL when the pointer rests on the notes link.
        /// </summary>
        private readonly ToolTip _toolTip = new ToolTip();

        private TableLayoutPanel _root, _card;
        private Label _headingLabel, _bodyLabel, _importantLabel, _notesTitleLabel, _sizeLabel, _statusLabel;
        private TextBox _notesBox;
        private LinkLabel _notesLink;
        private ProgressBar _progress;
        private Button _downloadButton, _installButton, _skipButton, _closeButton;

        /// <summary>
        /// Null until `Adopt` runs. `Render` reads it through null-conditional access, so the
        /// Checking stage renders with empty version strings.
        /// </summary>
        private UpdateCheckResult _result;
        private Stage _stage;
        /// <summary>
        /// Set only after a download succeeds; `OnInstallClick` does nothing while it is empty.
        /// </summary>
        private string _installerPath = string.Empty;
        /// <summary>
        /// A non-empty value is shown in the status label in the danger colour, takes priority over
        /// the stage's own status, and hides the progress bar.
        /// </summary>
        private string _failure = string.Empty;
        /// <summary>
        /// Last clamped percentage, 0 to 100, or `Unreported`.
        /// </summary>
        private int _percent;
        /// <summary>
        /// `_fitting` stops `FitToContent` re-entering through its own resize and lets
        /// `OnResizeEnd` ignore that resize. `_userResized` stops later fitting. `_checkStarted`
        /// runs the check at most once. `_detached` makes `Detach` run once although both
        /// `OnFormClosed` and `Dispose` call it.
        /// </summary>
        private bool _fitting, _userResized, _checkStarted, _detached;
        /// <summary>
        /// Recorded when a drag starts so `OnResizeEnd` can tell a resize from a move.
        /// </summary>
        private Size _sizeAtResizeBegin;

        /// <param name="settings">
        /// The shared settings instance; skipped versions and the last check
        /// time are saved through it.
        /// </param>
        /// <param name="known">
        /// A result the caller already fetched, or null to start from "Checking"
        /// and ask the network.
        /// </param>
        public UpdateForm(AppSettings settings, UpdateCheckResult known = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Controls must exist before `Adopt` and `ApplyTexts`, because `Render` writes to all
            // of them.
            BuildLayout();

            // With a known result the stage leaves Checking here, so `OnShown` never starts a
            // network check.
            if (known != null)
                Adopt(known);
            else
                _stage = Stage.Checking;

            // `Render` runs here while the form is not yet visible, so `FitToContent` returns
            // early; the first real fit happens in `OnShown`.
            ApplyTexts();
            // These static events keep a reference to this form until `Detach` unsubscribes.
            Loc.LanguageChanged += OnLanguageChanged;
            Theme.Changed += OnThemeChanged;
            // Runs after the first `Render`, so `ApplyPalette` recolours a status label whose text
            // already matches the stage.
            ApplyTheme();
        }

        /// <summary>
        /// Shows the dialog modally over <paramref name="owner"/>, or centred
        /// on the screen when there is no owner.
        /// </summary>
        public static void ShowFor(IWin32Window owner, AppSettings settings, UpdateCheckResult known = null)
        {
            // Disposing after `ShowDialog` returns also calls `Detach` through `Dispose`.
            using (var form = new UpdateForm(settings, known))
            {
                // `BuildLayout` sets `CenterParent`, which needs an owner to centre on; without
                // one the position is switched to `CenterScreen`.
                if (owner == null)
                {
                    form.StartPosition = FormStartPosition.CenterScreen;
                    form.ShowDialog();
                }
                else
                {
                    form.ShowDialog(owner);
                }
            }
        }

        #region Layout

        /// <summary>
        /// Builds the whole control tree once; later stages only change texts and visibility, never
        /// the structure.
        /// </summary>
        private void BuildLayout()
        {
            // Layout is suspended so the many additions below cause one layout pass at
            // `ResumeLayout`.
            SuspendLayout();
            Font = Theme.UiFont;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Show;
            // Keeps the default form icon when `AppIcon.Load` returns null.
            Icon = AppIcon.Load() ?? Icon;

            // Scrolls as a whole when the content outgrows the dialog.
            _root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1,
                Padding = new Padding(18, 16, 18, 14),
            };
            // `FitToContent` turns this off briefly while measuring and restores it afterwards.
            _root.AutoScroll = true;
            _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            _headingLabel = CreateBodyLabel();
            _headingLabel.Font = Theme.HeadingFont;
            _headingLabel.Margin = new Padding(0, 0, 0, 8);
            _bodyLabel = CreateBodyLabel();
            _bodyLabel.Margin = new Padding(0, 0, 0, 4);
            _importantLabel = CreateBodyLabel();
            _importantLabel.Font = Theme.CardTitleFont;
            _importantLabel.Margin = new Padding(0, 4, 0, 4);
            _importantLabel.Visible = false;

            // Must run before `_card` is added below, because it is what assigns `_card`.
            BuildCard();

            // Failures, "Downloading ... %", verifying and "ready to install"
            // all land here. Hidden while there is no message so an idle
            // dialog does not reserve an empty line.
            _statusLabel = CreateBodyLabel();
            _statusLabel.Margin = new Padding(0, 12, 0, 0);
            _statusLabel.Visible = false;

            // Marquee while indeterminate (the manifest fetch, and a download
            // before its first report); a determinate bar for a real progress
            // report.
            _progress = new ProgressBar
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Height = 10, Maximum = 100,
                Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30,
                Margin = new Padding(0, 10, 0, 0),
                Visible = false,
            };

            // `AddRow` appends rows in call order, so this sequence is the top-to-bottom order of
            // the dialog.
            AddRow(_root, _headingLabel);
            AddRow(_root, _bodyLabel);
            AddRow(_root, _importantLabel);
            AddRow(_root, _card);
            AddRow(_root, _statusLabel);
            AddRow(_root, _progress);
            // Also creates `_closeButton`, which the next lines need.
            AddRow(_root, BuildButtonRow());

            Controls.Add(_root);
            // Escape triggers `_closeButton`, whose `DialogResult` of Cancel closes the dialog
            // with no handler. `AcceptButton` is reassigned on each `RenderButtons`.
            CancelButton = _closeButton;
            AcceptButton = _closeButton;
            // The sizes below are in units for a 7×15 font; with font scaling WinForms rescales
            // them when the real font measures differently.
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            // Only the width survives. `FitToContent` replaces the height once the dialog is
            // shown.
            ClientSize = new Size(560, 320);
            // The 220 height matches the floor `FitToContent` applies on small working areas.
            MinimumSize = new Size(520, 220);

            ResumeLayout(performLayout: true);
        }

        /// <summary>
        /// Builds the release card: notes title, notes box, notes link and download size, hidden
        /// until a release is shown.
        /// </summary>
        private void BuildCard()
        {
            _card = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Margin = new Padding(0, 6, 0, 0),
                Padding = new Padding(14, 10, 14, 12),
                Tag = Theme.TagSurface,
                Visible = false,
            };
            _card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The card's outline is drawn by hand in `OnCardPaint`.
            _card.Paint += OnCardPaint;

            _notesTitleLabel = CreateBodyLabel();
            _notesTitleLabel.Font = Theme.CardTitleFont;
            _notesTitleLabel.Margin = new Padding(0, 0, 0, 6);

            // Read-only and selectable, so the notes can be copied; scrolls
            // itself on release notes that outgrow the capped height.
            _notesBox = new TextBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                WordWrap = true, Height = 60,
                Margin = new Padding(0, 0, 0, 8),
            };

            // `UseMnemonic` off shows an ampersand in the localized link text literally.
            _notesLink = new LinkLabel
            {
                Anchor = AnchorStyles.Left, AutoSize = true, UseMnemonic = false,
                Margin = new Padding(0, 0, 0, 6), Visible = false,
            };
            _notesLink.LinkClicked += OnNotesLinkClicked;

            _sizeLabel = CreateBodyLabel();
            _sizeLabel.Font = Theme.SmallFont;
            _sizeLabel.Margin = new Padding(0);
            _sizeLabel.Visible = false;

            AddRow(_card, _notesTitleLabel);
            AddRow(_card, _notesBox);
            AddRow(_card, _notesLink);
            AddRow(_card, _sizeLabel);
        }

        /// <summary>
        /// Puts the buttons in a right-anchored, right-to-left flow panel inside a one-cell table,
        /// so they hug the right edge whatever the dialog width.
        /// </summary>
        private Control BuildButtonRow()
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, RowCount = 1,
                Margin = new Padding(0, 14, 0, 0),
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _downloadButton = CreateButton();
            _downloadButton.Visible = false;
            _downloadButton.Click += OnDownloadClick;
            Theme.StyleAccentButton(_downloadButton);

            _installButton = CreateButton();
            _installButton.Visible = false;
            _installButton.Click += OnInstallClick;
            Theme.StyleAccentButton(_installButton);

            _skipButton = CreateButton();
            _skipButton.Visible = false;
            _skipButton.Click += OnSkipClick;

            _closeButton = CreateButton();
            // This result alone closes a modal dialog when clicked.
            _closeButton.DialogResult = DialogResult.Cancel;

            var buttons = new FlowLayoutPanel
            {
                Anchor = AnchorStyles.Right, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0),
            };
            // With right-to-left flow the first control added is rightmost: Download, Install,
            // Close, Skip from the right. Hidden buttons take no space.
            buttons.Controls.Add(_downloadButton);
            buttons.Controls.Add(_installButton);
            buttons.Controls.Add(_closeButton);
            buttons.Controls.Add(_skipButton);

            row.Controls.Add(buttons, 0, 0);
            return row;
        }

        /// <summary>
        /// Appends an auto-sized row and places the child in it. For example, the third call sees
        /// two row styles, uses row 2 and sets `RowCount` to 3.
        /// </summary>
        private static void AddRow(TableLayoutPanel table, Control child)
        {
            int row = table.RowStyles.Count;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowCount = row + 1;
            table.Controls.Add(child, 0, row);
        }

        /// <summary>
        /// `UseMnemonic` is off so ampersands in localized or manifest text are shown literally.
        /// </summary>
        private static Label CreateBodyLabel()
        {
            return new Label
            {
                AutoSize = true, Dock = DockStyle.Fill, UseMnemonic = false,
                Margin = new Padding(0, 0, 0, 4),
            };
        }

        /// <summary>
        /// The minimum size keeps short captions at 100×29, while `AutoSize` lets longer
        /// translations widen the button.
        /// </summary>
        private static Button CreateButton()
        {
            return new Button
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(100, 29),
                Padding = new Padding(10, 4, 10, 4),
                Margin = new Padding(8, 0, 0, 0),
                UseVisualStyleBackColor = true,
            };
        }

        /// <summary>
        /// Draws the release card's one-pixel outline.
        /// </summary>
        private static void OnCardPaint(object sender, PaintEventArgs e)
        {
            Control card = sender as Control;
            // Silently skips the paint when the sender is not a live control.
            if (card == null || card.IsDisposed)
                return;
            using (var pen = new Pen(Theme.Current.Border))
            {
                // A one-pixel pen drawn at the full width and height would fall one pixel outside
                // the client area, clipping the right and bottom edges.
                e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            }
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Resizes the dialog to its content, capped by the working area.
        /// Buttons, the progress bar and the release card appear and disappear
        /// as the install progresses. Once the user has resized the dialog it
        /// is left alone.
        /// </summary>
        private void FitToContent()
        {
            // Skips when the controls are not built, a fit is already running, the user has sized
            // the dialog, or the form is disposed or not yet visible.
            if (_root == null || _fitting || _userResized || IsDisposed || !Visible)
                return;

            _fitting = true;
            try
            {
                // Measures at the current client width with height 0, which leaves the height
                // unconstrained. `AutoScroll` is off only for this measurement.
                bool restoreScroll = _root.AutoScroll;
                _root.AutoScroll = false;
                Size natural = _root.GetPreferredSize(new Size(ClientSize.Width, 0));
                _root.AutoScroll = restoreScroll;

                Rectangle area = Screen.FromControl(this).WorkingArea;
                // The height is the content's height, capped at the working area minus 80 but
                // never below 220. For example, an area of 1040 caps at 960: content of 400 gives
                // 400, and content of 1200 gives 960 and the panel scrolls.
                int height = Math.Min(natural.Height, Math.Max(220, area.Height - 80));
                // A tolerance of two pixels avoids resizing over rounding differences between
                // passes.
                if (Math.Abs(ClientSize.Height - height) > 2)
                    ClientSize = new Size(ClientSize.Width, height);
            }
            finally
            {
                // Cleared in `finally` so an exception while measuring cannot block every later
                // fit.
                _fitting = false;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The first fit that can take effect, since `Visible` is now true.
            FitToContent();
            // Only a dialog opened without a known result is still in Checking here.
            if (_stage == Stage.Checking && !_checkStarted)
            {
                _checkStarted = true;
                StartCheck();
            }
        }

        protected override void OnResizeBegin(EventArgs e)
        {
            base.OnResizeBegin(e);
            // `Size` includes the frame, matching what `OnResizeEnd` compares against.
            _sizeAtResizeBegin = Size;
        }

        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            // Only a resize that finishes outside FitToContent and changed the size counts as the
            // user's (moving the dialog raises this event too), and after it the dialog is never
            // refitted.
            if (!_fitting && Size != _sizeAtResizeBegin)
                _userResized = true;
        }

        /// <summary>
        /// Runs at construction and on each language change; the title is set here because `Render`
        /// never touches it.
        /// </summary>
        private void ApplyTexts()
        {
            if (IsDisposed)
                return;
            Text = Loc.T("update.title");
            Render();
        }

        /// <summary>
        /// Rebuilds every text and visibility from `_stage`, `_failure`, `_percent` and `_result`,
        /// then refits the height.
        /// </summary>
        private void Render()
        {
            if (IsDisposed)
                return;

            ThemePalette palette = Theme.Current;
            UpdateManifest manifest = _result?.Manifest;
            string current = FormatVersion(_result?.Current);
            string published = PublishedVersion();
            // The release is shown only with a manifest in the Available, Downloading, Verifying
            // or Ready stages.
            bool release = manifest != null && _stage != Stage.Checking
                && _stage != Stage.UpToDate && _stage != Stage.Failed;

            _headingLabel.Text = HeadingText(published);

            switch (_stage)
            {
                case Stage.Checking:
                    _bodyLabel.Text = Loc.T("update.checking");
                    break;
                case Stage.UpToDate:
                    _bodyLabel.Text = Loc.T("update.upToDate.body", current);
                    break;
                case Stage.Failed:
                    _bodyLabel.Text = string.Empty;
                    break;
                // Covers Available, Downloading, Verifying and Ready, so the body keeps describing
                // the release during the download.
                default:
                    _bodyLabel.Text = Loc.T("update.available.body", current, published,
                        FormatReleased(manifest?.Released));
                    break;
            }
            // An empty body, as in Failed, hides the label; the failure text then appears only in
            // the status label.
            _bodyLabel.Visible = _bodyLabel.Text.Length > 0;

            _importantLabel.Text = Loc.T("update.important");
            // `&&` short-circuits, so `manifest.Important` is read only when `release` has already
            // confirmed a manifest.
            _importantLabel.Visible = release && manifest.Important;

            RenderCard(release, manifest);
            RenderStatus(palette);
            RenderButtons(release, manifest);
            // Refits last, after every visibility change above has been made.
            FitToContent();
        }

        private void RenderCard(bool showRelease, UpdateManifest manifest)
        {
            _card.Visible = showRelease;
            // Returns after hiding the card; its child controls keep their previous contents.
            if (!showRelease || manifest == null)
                return;

            // The notes are chosen by the current language, so a language change re-selects them
            // through `ApplyTexts`.
            string notes = manifest.NoteFor(Loc.CurrentLanguage);
            bool hasNotes = notes.Length > 0;
            _notesTitleLabel.Text = Loc.T("update.notes");
            _notesTitleLabel.Visible = hasNotes;
            if (hasNotes)
            {
                _notesBox.Text = ToTextBoxLines(notes);
                // Puts the caret at the start with no selection, so the notes open scrolled to the
                // top.
                _notesBox.SelectionStart = 0;
                _notesBox.SelectionLength = 0;
                // Measured on the normalised text against the current client width.
                _notesBox.Height = MeasureNotesHeight(_notesBox.Text);
            }
            _notesBox.Visible = hasNotes;

            // The same validation decides the link's visibility and tooltip. `OnNotesLinkClicked`
            // validates again before opening anything.
            string link = SafeUrl(manifest.NotesUrl);
            _notesLink.Text = Loc.T("update.notesLink");
            _notesLink.Visible = link.Length > 0;
            _toolTip.SetToolTip(_notesLink, link);

            // A size of zero or less hides the label instead of showing "0.0".
            _sizeLabel.Text = manifest.Size > 0 ? Loc.T("update.size", FormatSize(manifest.Size)) : string.Empty;
            _sizeLabel.Visible = manifest.Size > 0;
        }

        private void RenderStatus(ThemePalette palette)
        {
            // A failure message wins over whatever status the stage would show.
            if (_failure.Length > 0)
            {
                _statusLabel.Text = _failure;
                _statusLabel.ForeColor = palette.Danger;
                _statusLabel.Visible = true;
            }
            else switch (_stage)
            {
                case Stage.Downloading:
                    // `Math.Max(0, …)` shows 0 while `_percent` is still `Unreported`.
                    _statusLabel.Text = Loc.T("update.downloading", Math.Max(0, _percent));
                    _statusLabel.ForeColor = palette.Text;
                    _statusLabel.Visible = true;
                    break;
                case Stage.Verifying:
                    _statusLabel.Text = Loc.T("update.verifying");
                    _statusLabel.ForeColor = palette.Text;
                    _statusLabel.Visible = true;
                    break;
                case Stage.Ready:
                    _statusLabel.Text = Loc.T("update.ready");
                    _statusLabel.ForeColor = palette.Success;
                    _statusLabel.Visible = true;
                    break;
                default:
                    _statusLabel.Text = string.Empty;
                    _statusLabel.Visible = false;
                    break;
            }

            // Stages with work in progress. A failure hides the bar even in one of them.
            bool working = _stage == Stage.Checking || _stage == Stage.Downloading || _stage == Stage.Verifying;
            _progress.Visible = working && _failure.Length == 0;
            // The bar turns determinate only after the first real report; before it, the download
            // shows a marquee.
            if (_stage == Stage.Downloading && _percent >= 0)
            {
                _progress.Style = ProgressBarStyle.Blocks;
                // A speed of zero stops the marquee timer while in block style.
                _progress.MarqueeAnimationSpeed = 0;
                // Kept within the bar's `Maximum` of 100.
                _progress.Value = Math.Min(100, _percent);
            }
            else
            {
                // The marquee only animates while the bar is shown.
                _progress.Style = ProgressBarStyle.Marquee;
                _progress.MarqueeAnimationSpeed = _progress.Visible ? 30 : 0;
            }
        }

        /// <summary>
        /// Chooses which action buttons appear and which one Enter triggers.
        /// </summary>
        private void RenderButtons(bool showRelease, UpdateManifest manifest)
        {
            bool available = showRelease && _stage == Stage.Available;
            bool downloading = _stage == Stage.Downloading || _stage == Stage.Verifying;

            _downloadButton.Text = Loc.T("update.download");
            _downloadButton.Visible = available;
            _installButton.Text = Loc.T("update.install");
            _installButton.Visible = _stage == Stage.Ready;
            _skipButton.Text = Loc.T("update.skip");
            // An important release offers no Skip button.
            _skipButton.Visible = available && manifest != null && !manifest.Important;

            // While an update is offered, downloading or ready, the close
            // button reads "Later"; otherwise it simply closes the dialog.
            _closeButton.Text = available || downloading || _stage == Stage.Ready
                ? Loc.T("update.later") : Loc.T("update.close");

            // Enter installs when ready, downloads when offered, and otherwise closes.
            AcceptButton = _installButton.Visible ? _installButton
                : _downloadButton.Visible ? _downloadButton : _closeButton;
        }

        /// <summary>
        /// Failed, Checking and UpToDate have their own titles; every other stage names the
        /// published version.
        /// </summary>
        private string HeadingText(string published)
        {
            if (_stage == Stage.Failed)
                return Loc.T("update.failed.title");
            switch (_stage)
            {
                case Stage.Checking: return Loc.T("update.title");
                case Stage.UpToDate: return Loc.T("update.upToDate.title");
                default: return Loc.T("update.available.title", published);
            }
        }

        #endregion

        #region Theming

        /// <summary>
        /// Runs at construction and, through `RunOnUiThread`, on each theme change.
        /// </summary>
        private void ApplyTheme()
        {
            if (IsDisposed)
                return;
            Theme.ApplyToForm(this);
            ApplyPalette();
        }

        /// <summary>
        /// Paints the controls <see cref="Theme.ApplyToForm"/> leaves alone.
        /// </summary>
        private void ApplyPalette()
        {
            ThemePalette palette = Theme.Current;

            BackColor = palette.Window;
            _root.BackColor = palette.Window;
            _importantLabel.ForeColor = palette.Warning;
            _sizeLabel.ForeColor = palette.TextMuted;
            _notesBox.BackColor = palette.SurfaceAlt;
            _notesBox.ForeColor = palette.Text;

            // The status colour depends on both the stage and the failure, so it is rendered again
            // with the new palette.
            RenderStatus(palette);
            // Invalidating children repaints the card, whose outline reads `Theme.Current` at
            // paint time.
            Invalidate(true);
        }

        #endregion

        #region Checking and installing

        /// <summary>
        /// Runs the network check behind the open dialog, so the form never
        /// opens empty and stalls while the manifest downloads. A cancellation
        /// is the closed-while-checking case, not a failure.
        /// </summary>
        private async void StartCheck()
        {
            try
            {
                // The await resumes on the UI thread, so the code after it can touch controls.
                UpdateCheckResult result = await UpdateService.CheckAsync(
                    true, _cancellation.Token);
                // The form may have closed during the await; `Detach` cancels the token, so either
                // check stops rendering into a dead form.
                if (IsDisposed || _cancellation.IsCancellationRequested)
                    return;
                Adopt(result);
                Render();
                // The last check time moves only on a definite answer; failures and invalid
                // manifests leave it untouched.
                if (result.Outcome == UpdateOutcome.UpToDate || result.Outcome == UpdateOutcome.UpdateAvailable)
                    StampLastCheck();
            }
            catch (OperationCanceledException)
            {
                // Closed while checking. Nothing was offered and the last
                // check time must not move.
            }
            catch (Exception)
            {
                // A dialog stuck in "Checking for updates..." must not be
                // possible.
                _stage = Stage.Failed;
                // Any exception other than cancellation, whatever its cause, is shown with the
                // offline message.
                _failure = Loc.T("update.failed.offline");
                Render();
            }
        }

        /// <summary>
        /// Maps a check outcome to a stage and a failure message, clearing any earlier failure
        /// first. It does not render; callers render afterwards.
        /// </summary>
        private void Adopt(UpdateCheckResult result)
        {
            _result = result;
            _failure = string.Empty;
            switch (result.Outcome)
            {
                // An UpdateAvailable outcome that reports no update falls to the default branch and is shown
                // as a failure with the result's error or the offline text.
                case UpdateOutcome.UpdateAvailable when result.HasUpdate:
                    _stage = Stage.Available;
                    break;
                case UpdateOutcome.UpToDate:
                    _stage = Stage.UpToDate;
                    break;
                case UpdateOutcome.Invalid:
                    _stage = Stage.Failed;
                    _failure = Loc.T("update.failed.manifest");
                    break;
                default:
                    _stage = Stage.Failed;
                    // The result's own error text is shown verbatim when it has one.
                    _failure = string.IsNullOrWhiteSpace(result.Error)
                        ? Loc.T("update.failed.offline") : result.Error;
                    break;
            }
        }

        private async void OnDownloadClick(object sender, EventArgs e)
        {
            UpdateManifest manifest = _result?.Manifest;
            // Ignores clicks without a manifest or outside the Available stage, such as a second
            // click during a download.
            if (manifest == null || _stage != Stage.Available)
                return;

            _failure = string.Empty;
            // Resets to `Unreported` so the bar starts as a marquee until the first report.
            _percent = Unreported;
            _stage = Stage.Downloading;
            Render();

            try
            {
                // Constructed on the UI thread, so its callbacks marshal back
                // here instead of running on a pool thread.
                var progress = new Progress<int>(OnDownloadProgress);
                string installer = await UpdateService.DownloadAsync(
                    manifest, progress, _cancellation.Token);
                // Closed during the download: the installer path is not kept and nothing is
                // rendered.
                if (IsDisposed || _cancellation.IsCancellationRequested)
                    return;
                _installerPath = installer;
                _failure = string.Empty;
                _stage = Stage.Ready;
                Render();
            }
            catch (OperationCanceledException)
            {
                // Closed mid-download.
            }
            catch (InvalidOperationException exception)
            {
                // Returning to Available brings the Download button back for a retry, with the
                // exception's message as the failure text.
                Fail(Stage.Available, string.IsNullOrWhiteSpace(exception.Message)
                    ? Loc.T("update.failed.download") : exception.Message);
            }
            catch (Exception)
            {
                Fail(Stage.Available, Loc.T("update.failed.download"));
            }
        }

        /// <summary>
        /// Receives progress on the UI thread, because the `Progress&lt;int&gt;` was created there.
        /// </summary>
        private void OnDownloadProgress(int percent)
        {
            // Reports arriving after a failure, or after Verifying has begun, are dropped.
            if (IsDisposed || _stage != Stage.Downloading)
                return;
            int clamped = Math.Min(100, Math.Max(0, percent));
            // Duplicate values cause no redraw.
            if (clamped == _percent)
                return;

            bool firstReport = _percent < 0;
            _percent = clamped;

            // Reaching 100 means the bytes have arrived, so the dialog switches to Verifying,
            // which `RenderStatus` shows as a marquee.
            if (_percent >= 100)
            {
                _stage = Stage.Verifying;
                Render();
                return;
            }
            // For reports 0, 0, 35, 35, 100: the first 0 triggers a full render into block style;
            // the second 0 and the second 35 are dropped; 35 goes to the fast path below; 100
            // switches to Verifying.
            if (firstReport)
            {
                // The first report moves the bar out of marquee and reveals
                // the counter.
                Render();
                return;
            }
            // Only the counter and the bar change.
            _statusLabel.Text = Loc.T("update.downloading", _percent);
            _progress.Value = _percent;
        }

        /// <summary>
        /// Launches the downloaded installer and, once it has started, closes the dialog and exits
        /// the application.
        /// </summary>
        private void OnInstallClick(object sender, EventArgs e)
        {
            if (_stage != Stage.Ready || _installerPath.Length == 0)
                return;

            bool launched;
            try
            {
                launched = UpdateService.LaunchInstaller(_installerPath);
            }
            catch (Exception)
            {
                // Staying in Ready keeps the Install button visible so the launch can be tried
                // again.
                Fail(Stage.Ready, Loc.T("update.failed.launch"));
                return;
            }
            if (!launched)
            {
                // The installer was not started; the user may try again.
                Fail(Stage.Ready, Loc.T("update.failed.launch"));
                return;
            }

            // The installer has been started; the application exits so it
            // can replace the running files.
            DialogResult = DialogResult.OK;
            Close();
            Application.Exit();
        }

        /// <summary>
        /// Records the offered version as skipped, then closes the dialog.
        /// </summary>
        private void OnSkipClick(object sender, EventArgs e)
        {
            UpdateManifest manifest = _result?.Manifest;
            if (manifest != null)
            {
                try
                {
                    // The manifest's version string is stored as given, or empty when it has none.
                    _settings.SkippedUpdateVersion = manifest.Version ?? string.Empty;
                    SettingsStore.Save(_settings);
                }
                catch (Exception)
                {
                    // A failed save costs one more prompt next time, not the
                    // dialog itself.
                }
            }
            DialogResult = DialogResult.Cancel;
            Close();
        }

        #endregion

        #region Links

        /// <summary>
        /// Opens the release-notes URL in the default handler.
        /// </summary>
        private void OnNotesLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The URL is validated again here, not taken from the link text.
            string url = SafeUrl(_result?.Manifest?.NotesUrl);
            if (url.Length == 0)
                return;

            try
            {
                _notesLink.LinkVisited = true;
                // `UseShellExecute` lets the shell open the URL with the default browser.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // `Fail` would reset `_percent` and replace the download status, so a navigation
                // error is not shown while a download or verification is running.
                if (_stage != Stage.Downloading && _stage != Stage.Verifying)
                    Fail(_stage, Loc.T("error.navigationFailed", url));
            }
        }

        /// <summary>
        /// Unsubscribes the static events and cancels pending work. It runs on close and again on
        /// dispose, but acts only once.
        /// </summary>
        private void Detach()
        {
            if (_detached)
                return;
            _detached = true;
            Loc.LanguageChanged -= OnLanguageChanged;
            Theme.Changed -= OnThemeChanged;
            // Pending awaits that honour the token end with `OperationCanceledException`; their
            // handlers then skip rendering.
            try { _cancellation.Cancel(); }
            catch (Exception) { }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Moves the dialog to <paramref name="stage"/> and shows
        /// <paramref name="message"/> as the failure.
        /// </summary>
        private void Fail(Stage stage, string message)
        {
            if (IsDisposed)
                return;
            _stage = stage;
            _failure = message;
            // Resetting the progress means a retried download starts with a marquee again.
            _percent = Unreported;
            Render();
        }

        /// <summary>
        /// Saves the time of this successful check in UTC through the shared settings.
        /// </summary>
        private void StampLastCheck()
        {
            try
            {
                _settings.LastUpdateCheckUtc = DateTime.UtcNow;
                SettingsStore.Save(_settings);
            }
            catch (Exception)
            {
                // Same rationale as the skip: a save failure is not a dialog
                // failure.
            }
        }

        /// <summary>
        /// The manifest's own version when it supplied one, otherwise the
        /// available version as parsed.
        /// </summary>
        private string PublishedVersion()
        {
            string fromManifest = _result?.Manifest?.Version;
            // A whitespace-only manifest version falls back to the parsed available version.
            return string.IsNullOrWhiteSpace(fromManifest)
                ? FormatVersion(_result?.Available) : fromManifest.Trim();
        }

        private static string FormatVersion(Version version)
        {
            if (version == null)
                return string.Empty;
            int build = version.Build < 0 ? 0 : version.Build;
            string value = version.Major.ToString(CultureInfo.InvariantCulture) + "."
                + version.Minor.ToString(CultureInfo.InvariantCulture) + "."
                + build.ToString(CultureInfo.InvariantCulture);
            if (version.Revision > 0)
                value += "." + version.Revision.ToString(CultureInfo.InvariantCulture);
            return value;
        }

        /// <summary>
        /// A value in exact yyyy-MM-dd form is shown in the current culture's short date pattern;
        /// any other value is shown trimmed, as given.
        /// </summary>
        private static string FormatReleased(string released)
        {
            if (string.IsNullOrWhiteSpace(released))
                return string.Empty;
            string trimmed = released.Trim();
            DateTime parsed;
            if (!DateTime.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out parsed))
                return trimmed;
            return parsed.ToString("d", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Bytes rendered in megabytes through the localized format.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            // Uses binary megabytes: 5,242,880 bytes gives "5.0" and 1,572,864 gives "1.5", with
            // the current culture's decimal separator.
            double megabytes = bytes / (1024.0 * 1024.0);
            return Loc.T("update.megabytes", megabytes.ToString("0.0", CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Returns the URL when it is absolute and http/https, and empty
        /// otherwise. This is the only check between a manifest string and
        /// <c>Process.Start</c>.
        /// </summary>
        private static string SafeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return string.Empty;
            Uri uri;
            // Relative strings and anything that is not a well-formed absolute URI are rejected.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri))
                return string.Empty;
            // Absolute URIs with other schemes, such as `file` or `ftp`, are rejected.
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                return string.Empty;
            // Returns the normalised absolute form, not the raw manifest string.
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Normalises every line ending to <see cref="Environment.NewLine"/>,
        /// which a multiline <see cref="TextBox"/> expects.
        /// </summary>
        private static string ToTextBoxLines(string text)
        {
            // The order matters: CRLF is collapsed first so it is not doubled, then lone CRs, then
            // every LF becomes the platform newline. For example, "a\r\nb\rc" becomes "a\nb\nc"
            // before the final replace.
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", Environment.NewLine);
        }

        /// <summary>
        /// Sizes the notes to the lines word wrapping will produce, between
        /// the minimum and maximum heights.
        /// </summary>
        private int MeasureNotesHeight(string text)
        {
            // The 64 logical units equal the horizontal padding of the root (18 + 18) and card (14
            // + 14); the scroll bar width is subtracted too, and the width never drops below 120.
            int width = ClientSize.Width - this.LogicalToDeviceUnits(64) - SystemInformation.VerticalScrollBarWidth;
            if (width < 120)
                width = 120;
            // A height of 0 leaves the measured height unconstrained. `NoPrefix` keeps ampersands
            // from being read as mnemonics, matching the text box.
            Size measured = TextRenderer.MeasureText(text, _notesBox.Font, new Size(width, 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            int minimum = this.LogicalToDeviceUnits(NotesMinimumHeight);
            int maximum = this.LogicalToDeviceUnits(NotesMaximumHeight);
            // Adds 8 logical units, then clamps. At 100% scaling, a measured 30 gives 38 and
            // becomes 52, 100 gives 108, and 300 is capped at 150.
            return Math.Min(Math.Max(measured.Height + this.LogicalToDeviceUnits(8), minimum), maximum);
        }

        #endregion

        #region Disposal and thread pinning

        /// <summary>
        /// Detaching on close drops the static event references and cancels the check or download
        /// before the form is disposed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Detach();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// `Detach` is a no-op here after a close, and the token is disposed only after it has been
        /// cancelled.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Detach();
                _toolTip.Dispose();
                _cancellation.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Language changes may be raised on any thread.
        /// </summary>
        private void OnLanguageChanged(object sender, EventArgs e)
        {
            RunOnUiThread(ApplyTexts);
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            RunOnUiThread(ApplyTheme);
        }

        /// <summary>
        /// Runs the action directly on the UI thread, or posts it there without blocking the
        /// raising thread. It swallows the exceptions raised when the form is disposed or its
        /// handle is gone in between.
        /// </summary>
        private void RunOnUiThread(Action action)
        {
            if (IsDisposed)
                return;
            try
            {
                if (InvokeRequired)
                    BeginInvoke(action);
                else
                    action();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        #endregion
    }
}
