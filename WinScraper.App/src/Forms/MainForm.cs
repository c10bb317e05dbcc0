/*
 * The main window builds its controls in code, fills a template picker from the shared template
 * repository, and rebuilds the per-template input controls each time the selection changes. A run
 * reads those controls into a job, opens a Chromium session, hands it to the scraper engine,
 * exports the result and saves the run's log. _run is non-null only while a run is active, and it
 * gates both the Run button and re-entry into OnRunClick. Language and theme changes arrive as
 * static events that go through OnUiThread. The form unsubscribes from them when it closes. On
 * first showing, the form makes an update check at most once a day.
 */
using System.Globalization;
using WinScraper.App.Controls;
using WinScraper.App.Theming;
using WinScraper.Core.Export;
using WinScraper.Core.Licensing;
using WinScraper.Core.Localization;
using WinScraper.Core.Logging;
using WinScraper.Core.Models;
using WinScraper.Core.Scraping;
using WinScraper.Core.Settings;
using WinScraper.Core.Templates;
using WinScraper.Core.Updates;
using WinScraper.Core.Utils;

namespace WinScraper.App.Forms;

/// <summary>
/// The main window: pick a template, fill in its start value and inputs, run it in the browser and
/// export what it collected. The log view shows the current run.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Shared with the rest of the program; this form writes DarkTheme and LastUpdateCheckUtc into
    /// it and saves it through SettingsStore.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Maps input keys to the controls ShowTemplate created for the current template. Keys compare
    /// case-insensitively, so a later input whose key differs only in case takes over the entry.
    /// </summary>
    private readonly Dictionary<string, Control> _inputControls = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every control field is assigned in BuildLayout, which the constructor runs before anything
    /// reads them; null! only silences the nullable check.
    /// </summary>
    private MenuStrip _menu = null!;
    private ToolStripMenuItem _fileMenu = null!, _importItem = null!, _exitItem = null!, _viewMenu = null!, _darkItem = null!;
    private ToolStripMenuItem _helpMenu = null!, _updatesItem = null!, _licenceItem = null!, _aboutItem = null!;
    private TableLayoutPanel _root = null!, _inputsPanel = null!;
    private Label _templateCaption = null!, _startCaption = null!, _userCaption = null!, _passwordCaption = null!;
    private Label _limitCaption = null!, _formatsCaption = null!, _folderCaption = null!, _statusLabel = null!;
    private ComboBox _templateBox = null!;
    private TextBox _startBox = null!, _userBox = null!, _passwordBox = null!, _folderBox = null!;
    private NumericUpDown _limitBox = null!;
    private CheckBox _csvBox = null!, _jsonBox = null!, _xmlBox = null!, _showBrowserBox = null!;
    private Button _browseButton = null!, _runButton = null!, _stopButton = null!;
    private ProgressBar _progress = null!;
    private LogListView _log = null!;

    /// <summary>
    /// Cancellation source of the active run, null when idle; the Stop button, ShowTemplate and
    /// OnFormClosed all read it.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// Makes Detach run once, so the static event handlers are removed only once.
    /// </summary>
    private bool _detached;

    public MainForm(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Order matters: BuildLayout creates the controls ApplyTexts writes to, and LoadTemplates
        // selects an item, which fires ShowTemplate and needs the inputs panel and captions.
        BuildLayout();
        ApplyTexts();
        LoadTemplates(selectId: null);
        // These static events keep the form reachable until Detach removes the handlers in
        // OnFormClosed.
        Loc.LanguageChanged += OnLanguageChanged;
        Theme.Changed += OnThemeChanged;
        // The theme is applied last so it also reaches the input controls LoadTemplates created.
        ApplyTheme();
    }

    // ------------------------------------------------------------------ layout

    private void BuildLayout()
    {
        // Layout is suspended for the whole build, so the table is laid out once at ResumeLayout.
        SuspendLayout();
        Font = Theme.UiFont;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(900, 760);
        // When AppIcon.Load returns null, the form keeps its default icon.
        Icon = AppIcon.Load() ?? Icon;

        // Menu items start with empty text and ApplyTexts fills them, so a language change only
        // needs to rerun ApplyTexts.
        _importItem = new ToolStripMenuItem(string.Empty, null, OnImportClick);
        _exitItem = new ToolStripMenuItem(string.Empty, null, (_, _) => Close());
        _fileMenu = new ToolStripMenuItem(string.Empty, null, _importItem, new ToolStripSeparator(), _exitItem);
        // Checked is set before the handler is attached, so building the menu raises no theme
        // change; after that CheckOnClick toggles it and OnDarkThemeChanged saves it.
        _darkItem = new ToolStripMenuItem { CheckOnClick = true, Checked = _settings.DarkTheme };
        _darkItem.CheckedChanged += OnDarkThemeChanged;
        _viewMenu = new ToolStripMenuItem(string.Empty, null, _darkItem);
        _updatesItem = new ToolStripMenuItem(string.Empty, null, (_, _) => UpdateForm.ShowFor(this, _settings));
        _licenceItem = new ToolStripMenuItem(string.Empty, null, OnLicenceClick);
        _aboutItem = new ToolStripMenuItem(string.Empty, null, (_, _) => { using var about = new AboutForm(); about.ShowDialog(this); });
        _helpMenu = new ToolStripMenuItem(string.Empty, null, _updatesItem, _licenceItem, new ToolStripSeparator(), _aboutItem);
        _menu = new MenuStrip { Dock = DockStyle.Top };
        _menu.Items.AddRange(new ToolStripItem[] { _fileMenu, _viewMenu, _helpMenu });

        // Column 0 auto-sizes to the widest caption and column 1 takes the remaining width.
        _root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        _templateBox = new ComboBox { Name = "templateBox", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        _templateBox.SelectedIndexChanged += (_, _) => ShowTemplate();
        _templateCaption = AddRow(_templateBox);

        _startBox = new TextBox { Name = "startBox", Dock = DockStyle.Fill };
        _startCaption = AddRow(_startBox);

        // Nested two-column table for the template's own inputs; AutoSize lets its single outer
        // row grow or shrink with the number of inputs.
        _inputsPanel = new TableLayoutPanel { Name = "inputsPanel", AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill, Margin = Padding.Empty };
        _inputsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _inputsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        AddWide(_inputsPanel);

        _userBox = new TextBox { Name = "userBox", Dock = DockStyle.Fill };
        _userCaption = AddRow(_userBox);
        _passwordBox = new TextBox { Name = "passwordBox", Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        _passwordCaption = AddRow(_passwordBox);

        // The minimum stays at the default 0; ShowTemplate clamps the template's limit into
        // 0..1,000,000.
        _limitBox = new NumericUpDown { Name = "limitBox", Maximum = 1_000_000, Width = 120 };
        _limitCaption = AddRow(_limitBox);

        _csvBox = new CheckBox { Name = "csvBox", Text = "CSV", AutoSize = true, Checked = true };
        _jsonBox = new CheckBox { Name = "jsonBox", Text = "JSON", AutoSize = true };
        _xmlBox = new CheckBox { Name = "xmlBox", Text = "XML", AutoSize = true };
        _formatsCaption = AddRow(Flow(_csvBox, _jsonBox, _xmlBox));

        _folderBox = new TextBox { Name = "folderBox", Width = 420, Text = AppPaths.DefaultOutputFolder };
        _browseButton = new Button { AutoSize = true };
        _browseButton.Click += OnBrowseClick;
        _folderCaption = AddRow(Flow(_folderBox, _browseButton));

        _showBrowserBox = new CheckBox { Name = "showBrowserBox", AutoSize = true, Checked = true };
        _runButton = new Button { Name = "runButton", AutoSize = true };
        _runButton.Click += OnRunClick;
        Theme.StyleAccentButton(_runButton);
        _stopButton = new Button { Name = "stopButton", AutoSize = true, Enabled = false };
        _stopButton.Click += (_, _) => _run?.Cancel();
        // With caption false, the label still occupies column 0 but is hidden, so the buttons stay
        // aligned in column 1.
        AddRow(Flow(_showBrowserBox, _runButton, _stopButton), caption: false);

        _statusLabel = new Label { Name = "statusLabel", AutoSize = true, Anchor = AnchorStyles.Left };
        _progress = new ProgressBar { Width = 200, Visible = false };
        AddWide(Flow(_progress, _statusLabel));

        _log = new LogListView { Name = "log", Dock = DockStyle.Fill, MinimumSize = new Size(0, 200) };
        // This last row takes the 100% share, so the log absorbs any extra height while every
        // other row auto-sizes.
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // RowCount++ yields the old count as the new row's index and grows the table by one.
        _root.Controls.Add(_log, 0, _root.RowCount++);
        _root.SetColumnSpan(_log, 2);

        Controls.Add(_root);
        // The menu is added after the filling panel, so docking gives the menu the top edge first
        // and the panel fills what remains.
        Controls.Add(_menu);
        MainMenuStrip = _menu;
        ResumeLayout(true);
    }

    /// <summary>
    /// Appends one auto-sized row with the label in column 0 and the control in column 1. It
    /// returns the label so ApplyTexts can set its text later.
    /// </summary>
    private Label AddRow(Control control, bool caption = true)
    {
        var label = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Visible = caption };
        var row = _root.RowCount++;
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.Controls.Add(label, 0, row);
        _root.Controls.Add(control, 1, row);
        return label;
    }

    /// <summary>
    /// Places a control in a new auto-sized row spanning both columns.
    /// </summary>
    private void AddWide(Control control)
    {
        var row = _root.RowCount++;
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.Controls.Add(control, 0, row);
        _root.SetColumnSpan(control, 2);
    }

    private static FlowLayoutPanel Flow(params Control[] controls)
    {
        // WrapContents false keeps the grouped controls on one line, and the empty margin lines
        // the group up with the cells around it.
        var flow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        flow.Controls.AddRange(controls);
        return flow;
    }

    /// <summary>
    /// Runs at construction and again on every language change, so every visible string must be set
    /// here.
    /// </summary>
    private void ApplyTexts()
    {
        Text = Loc.T("app.title");
        _fileMenu.Text = Loc.T("menu.file");
        _importItem.Text = Loc.T("menu.importTemplate");
        _exitItem.Text = Loc.T("menu.exit");
        _viewMenu.Text = Loc.T("menu.view");
        _darkItem.Text = Loc.T("menu.darkTheme");
        _helpMenu.Text = Loc.T("menu.help");
        _updatesItem.Text = Loc.T("menu.checkUpdates");
        _licenceItem.Text = Loc.T("menu.licence");
        _aboutItem.Text = Loc.T("about.title");
        _templateCaption.Text = Loc.T("main.template");
        // Uses the same rule as ShowTemplate, so a language change keeps a template's own start
        // label instead of the generic one.
        _startCaption.Text = (_templateBox.SelectedItem as SiteTemplate)?.StartValueLabel ?? Loc.T("main.startValue");
        _userCaption.Text = Loc.T("main.username");
        _passwordCaption.Text = Loc.T("main.password");
        _limitCaption.Text = Loc.T("main.maxRecords");
        _formatsCaption.Text = Loc.T("main.formats");
        _folderCaption.Text = Loc.T("main.outputFolder");
        _browseButton.Text = Loc.T("main.browse");
        _showBrowserBox.Text = Loc.T("main.showBrowser");
        _runButton.Text = Loc.T("main.run");
        _stopButton.Text = Loc.T("main.stop");
    }

    private void ApplyTheme()
    {
        Theme.ApplyToForm(this);
        // The accent style is applied again after the form-wide pass so the Run button keeps it.
        Theme.StyleAccentButton(_runButton);
    }

    // ------------------------------------------------------------------ templates

    /// <summary>Fills the picker from the repository; files that failed to load go to the log.</summary>
    private void LoadTemplates(int? selectId)
    {
        var repository = TemplateRepository.Instance;
        _templateBox.Items.Clear();
        foreach (var template in repository.Templates) _templateBox.Items.Add(template);

        // A throwaway logger carries only the repository's load errors into the log view until a
        // run attaches its own logger.
        var logger = new ScrapeLogger();
        foreach (var error in repository.LoadErrors) logger.Warn(error, "Templates");
        _log.Attach(logger);

        // When selectId is null, or matches no template, the first template is chosen. An import
        // that added nothing therefore lands on the first template.
        var selected = repository.Templates.FirstOrDefault(t => t.Id == selectId) ?? repository.Templates.FirstOrDefault();
        // Items.Clear reset the selection, so setting SelectedItem always fires
        // SelectedIndexChanged and ShowTemplate; with no templates, ShowTemplate is called
        // directly to clear the inputs.
        if (selected is not null) _templateBox.SelectedItem = selected;
        else ShowTemplate();
    }

    /// <summary>Shows the selected template's start label, its inputs, credentials and record limit.</summary>
    private void ShowTemplate()
    {
        var template = _templateBox.SelectedItem as SiteTemplate;
        _startCaption.Text = template?.StartValueLabel ?? Loc.T("main.startValue");

        // The panel is rebuilt from scratch on every selection. RowCount returns to 0 so the new
        // rows are numbered from the top.
        _inputsPanel.SuspendLayout();
        _inputsPanel.Controls.Clear();
        _inputsPanel.RowCount = 0;
        _inputControls.Clear();
        // With no template, the empty list leaves the panel and the key map cleared.
        foreach (var input in template?.Inputs ?? new List<TemplateInput>())
        {
            var control = CreateInputControl(input);
            control.Name = "input_" + input.Key;
            var row = _inputsPanel.RowCount++;
            _inputsPanel.Controls.Add(new Label { Text = input.Label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            _inputsPanel.Controls.Add(control, 1, row);
            _inputControls[input.Key] = control;
        }
        _inputsPanel.ResumeLayout(true);

        var credentials = template?.RequiresCredentials == true;
        // The chained assignment gives all four credential controls the same visibility.
        _userCaption.Visible = _userBox.Visible = _passwordCaption.Visible = _passwordBox.Visible = credentials;

        // A template without a limit scrapes everything it finds: the box is locked.
        _limitBox.Enabled = template?.HasLimit ?? false;
        // Example: a limit of 5,000,000 becomes 1,000,000, -3 becomes 0, and a template without a
        // limit shows 0, which is the value the job receives as MaxRecords.
        _limitBox.Value = template is { HasLimit: true } ? Math.Min(_limitBox.Maximum, Math.Max(0, template.MaxRowLimit)) : 0;
        // Run is enabled only when a template is selected and no run is active.
        _runButton.Enabled = template is not null && _run is null;
        // The new input controls were created after the form's theme pass, so the panel is themed
        // again.
        Theme.ApplyTo(_inputsPanel);
    }

    private static Control CreateInputControl(TemplateInput input)
    {
        var value = input.DefaultValue ?? string.Empty;
        switch (input.Kind)
        {
            case InputKind.Number:
                // The full decimal range keeps the control from clamping any parsed default.
                // Parsing is invariant: "1,234.5" gives 1234.5, and an unparsable text leaves 0.
                var number = new NumericUpDown { Minimum = decimal.MinValue, Maximum = decimal.MaxValue, Width = 120 };
                if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)) number.Value = parsed;
                return number;
            case InputKind.Checkbox:
                // bool.TryParse ignores case, so "True" checks the box; empty or other text leaves
                // it unchecked.
                return new CheckBox { AutoSize = true, Checked = bool.TryParse(value, out var on) && on };
            case InputKind.Choice:
                var choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
                choice.Items.AddRange(input.Choices.Cast<object>().ToArray());
                // The default must match a choice exactly, otherwise the first choice is selected;
                // with no choices, nothing is selected.
                choice.SelectedItem = input.Choices.FirstOrDefault(c => c == value) ?? input.Choices.FirstOrDefault();
                return choice;
            default:
                // Text, Password and any other kind get a text box, and only Password masks its
                // characters.
                return new TextBox { Text = value, Dock = DockStyle.Fill, UseSystemPasswordChar = input.Kind == InputKind.Password };
        }
    }

    /// <summary>
    /// Turns a control's value back into a string, mirroring CreateInputControl: 1234.5 gives
    /// "1234.5" in invariant form, a checkbox gives "true" or "false", and a list with nothing
    /// selected gives an empty string.
    /// </summary>
    private static string ReadInput(Control control) => control switch
    {
        NumericUpDown number => number.Value.ToString(CultureInfo.InvariantCulture),
        CheckBox box => box.Checked ? "true" : "false",
        ComboBox choice => choice.SelectedItem?.ToString() ?? string.Empty,
        _ => control.Text,
    };

    private void OnImportClick(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog { Filter = Loc.T("dialog.templateFilter") };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var imported = TemplateRepository.Instance.ImportTemplates(dialog.FileName);
            // Selects the first template just imported; if the import returned none, the first
            // template overall is selected.
            LoadTemplates(imported.FirstOrDefault()?.Id);
        }
        catch (Exception ex)
        {
            // On failure LoadTemplates is never reached, so the picker keeps its current items and
            // selection.
            MessageBox.Show(this, Loc.T("error.templateLoad", Path.GetFileName(dialog.FileName), ex.Message), Loc.T("error.title"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // ------------------------------------------------------------------ the run

    private async void OnRunClick(object? sender, EventArgs e)
    {
        // This guard blocks a second start while _run is set, and it needs a template.
        if (_run is not null || _templateBox.SelectedItem is not SiteTemplate template) return;

        // An input counts as missing only if it is required, has a control, and reads blank after
        // trimming; a checkbox or number box always reads non-blank.
        var missing = template.Inputs.FirstOrDefault(i => i.Required && _inputControls.TryGetValue(i.Key, out var c) && ReadInput(c).Trim().Length == 0);
        if (missing is not null)
        {
            MessageBox.Show(this, Loc.T("main.inputRequired", missing.Label), Loc.T("error.title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _inputControls[missing.Key].Focus();
            return;
        }

        // Every value is read from the controls before the first await, so edits made during the
        // run do not reach this job.
        var job = new ScrapeJob
        {
            Template = template,
            TemplateId = template.Id,
            StartValue = _startBox.Text.Trim(),
            Inputs = _inputControls.ToDictionary(p => p.Key, p => ReadInput(p.Value), StringComparer.OrdinalIgnoreCase),
            MaxRecords = (int)_limitBox.Value,
            Formats = (_csvBox.Checked ? ExportFormat.Csv : 0) | (_jsonBox.Checked ? ExportFormat.Json : 0) | (_xmlBox.Checked ? ExportFormat.Xml : 0),
            OutputFolder = _folderBox.Text.Trim(),
            ShowBrowser = _showBrowserBox.Checked,
            Username = template.RequiresCredentials ? _userBox.Text : null,
            Password = template.RequiresCredentials ? _passwordBox.Text : null,
        };

        // Each run gets its own logger, and the view is attached to it so it shows this run only.
        var logger = new ScrapeLogger();
        _log.Attach(logger);
        // _run is set before the first await, so a second click returns at the guard instead of
        // starting another run.
        _run = new CancellationTokenSource();
        SetRunning(true);
        var progress = new Progress<ScrapeProgress>(OnProgress);
        try
        {
            // The using disposes the browser when the try block ends, whether by completion,
            // cancellation or exception.
            using var browser = new ChromiumBrowserSession(_settings.ChromiumPath);
            await browser.InitializeAsync(new BrowserOptions
            {
                // A sign-in the operator may finish by hand needs a browser the operator can see.
                ShowWindow = job.ShowBrowser || template.Login is { AllowManualCompletion: true },
                Height = _settings.BrowserHeight,
                UserDataFolder = Path.Combine(AppPaths.Root, "Browser"),
            }, _run.Token);

            var engine = new ScraperEngine(browser, _settings, logger) { ManualLoginHandler = AskToFinishSignIn };
            var result = await engine.RunAsync(job, progress, _run.Token);
            // Export starts only after RunAsync returns and shares the run's token, so a
            // cancellation during export lands in the same catch.
            var files = await new ExportService().ExportAsync(result, job, ExportOptions.FromSettings(_settings), logger, _run.Token);
            _statusLabel.Text = Loc.T("main.finished", result.Status, result.RecordCount, files.Count);
            if (!string.IsNullOrEmpty(result.Error)) _statusLabel.Text += " " + result.Error;
        }
        catch (OperationCanceledException)
        {
            // Reached through the Stop button or through OnFormClosed, which both cancel _run.
            _statusLabel.Text = Loc.T("log.reason.cancelled");
        }
        catch (Exception ex)
        {
            // Any other failure, from the browser, the engine or the export, is logged under the
            // "Browser" category.
            logger.Error(ex.Message, "Browser");
            _statusLabel.Text = Loc.T("run.status.failed");
        }
        finally
        {
            // The log is saved for every outcome, named after the short name when it has one, else
            // the full name.
            logger.SaveToLogsFolder(template.ShortName.Length > 0 ? template.ShortName : template.Name);
            _run.Dispose();
            _run = null;
            // The window may have closed during the awaits; its controls are then left untouched.
            if (!IsDisposed) SetRunning(false);
        }
    }

    private void SetRunning(bool running)
    {
        _runButton.Enabled = !running;
        _stopButton.Enabled = running;
        _templateBox.Enabled = !running;
        _progress.Visible = running;
        // Marquee is set on each call, so the next run starts indeterminate until a percentage
        // arrives.
        _progress.Style = ProgressBarStyle.Marquee;
    }

    private void OnProgress(ScrapeProgress progress)
    {
        // Progress created on the UI thread posts its callbacks there, and they can still arrive
        // after the form is disposed.
        if (IsDisposed) return;
        if (!string.IsNullOrEmpty(progress.Message)) _statusLabel.Text = progress.Message;
        if (progress.Percent is { } percent)
        {
            _progress.Style = ProgressBarStyle.Blocks;
            _progress.Value = percent;
        }
    }

    /// <summary>Asks the user to finish signing in in the browser window; false ends the run.</summary>
    private Task<bool> AskToFinishSignIn()
    {
        // BeginInvoke queues the dialog on the UI thread, so the engine can call this from any
        // thread and await the answer: OK gives true, Cancel gives false.
        var answer = new TaskCompletionSource<bool>();
        BeginInvoke(new Action(() => answer.TrySetResult(MessageBox.Show(this, Loc.T("run.manualLogin"), Loc.T("app.title"),
            MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)));
        return answer.Task;
    }

    private void OnBrowseClick(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog { SelectedPath = _folderBox.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK) _folderBox.Text = dialog.SelectedPath;
    }

    // ------------------------------------------------------------------ menu

    private void OnDarkThemeChanged(object? sender, EventArgs e)
    {
        // The choice is saved before the palette is switched, so it persists even if applying it
        // fails.
        _settings.DarkTheme = _darkItem.Checked;
        SettingsStore.Save(_settings);
        Theme.Apply(_darkItem.Checked);
    }

    private void OnLicenceClick(object? sender, EventArgs e)
    {
        var status = LicenseService.Current;
        // The activation window is told whether the trial has expired, the same flag Program
        // passes at start.
        using var activation = new ActivationForm(trialExpired: status.IsTrial && status.IsExpired);
        // Quit (Cancel) ends the program, as it does at start; Later (OK) keeps it open.
        if (activation.ShowDialog(this) == DialogResult.Cancel) Close();
    }

    /// <summary>At start, a quiet update check once a day; an update not skipped is offered.</summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // No URL disables the check. Example: a check 20 hours ago skips, 25 hours ago checks
        // again, and a missing timestamp always checks.
        if (string.IsNullOrWhiteSpace(_settings.UpdateUrl) ||
            _settings.LastUpdateCheckUtc is { } last && DateTime.UtcNow - last < TimeSpan.FromDays(1))
            return;

        try
        {
            var result = await UpdateService.CheckAsync(false, CancellationToken.None);
            // Only a definite answer records the time; any other outcome leaves the timestamp, so
            // the next start tries again.
            if (result.Outcome is UpdateOutcome.UpToDate or UpdateOutcome.UpdateAvailable)
            {
                _settings.LastUpdateCheckUtc = DateTime.UtcNow;
                SettingsStore.Save(_settings);
            }
            // Offered only if the window still exists after the await.
            if (result.HasUpdate && !IsDisposed) UpdateForm.ShowFor(this, _settings, result);
        }
        catch (Exception)
        {
            // A quiet check stays quiet; the Help menu checks again on demand.
        }
    }

    // ------------------------------------------------------------------ events

    private void OnLanguageChanged(object? sender, EventArgs e) => OnUiThread(ApplyTexts);

    private void OnThemeChanged(object? sender, EventArgs e) => OnUiThread(ApplyTheme);

    /// <summary>
    /// Both static events may fire on any thread, so work is sent to the UI thread when needed. An
    /// InvalidOperationException or ObjectDisposedException while the handle is being destroyed is
    /// ignored.
    /// </summary>
    private void OnUiThread(Action action)
    {
        if (IsDisposed) return;
        try
        {
            if (InvokeRequired) BeginInvoke(action); else action();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cancelling lets the awaiting OnRunClick finish through its cancellation path and release
        // _run.
        _run?.Cancel();
        Detach();
        base.OnFormClosed(e);
    }

    private void Detach()
    {
        // Repeated calls return here.
        if (_detached) return;
        _detached = true;
        Loc.LanguageChanged -= OnLanguageChanged;
        Theme.Changed -= OnThemeChanged;
        _log.Detach();
    }
}
