using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using WinScraper.App.Theming;
using WinScraper.Core.Localization;
using WinScraper.Core.Logging;
using WinScraper.Core.Models;

namespace WinScraper.App.Controls;

/// <summary>
/// High-frequency log viewer. Messages arrive from worker threads; they are queued and committed
/// to a virtual list on a timer tick. Columns show timestamp, level, category and message, with
/// each row coloured by its level.
/// </summary>
public sealed class LogListView : UserControl
{
    private const int FlushIntervalMs = 150;
    private const int TimeColumnWidth = 82;
    private const int LevelColumnWidth = 58;
    private const int CategoryColumnWidth = 90;
    private const int MinimumMessageWidth = 320;

    private readonly TableLayoutPanel _root = new()
    {
        Dock = DockStyle.Fill,
        ColumnCount = 1,
        RowCount = 2,
        Margin = Padding.Empty,
    };
    private readonly FlowLayoutPanel _toolbar;
    private readonly CheckBox _followBox;
    private readonly Label _levelCaption;
    private readonly ComboBox _levelBox;
    private readonly ListView _list;
    private bool _suppressLevelEvent;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _copyItem;
    private readonly ToolStripMenuItem _clearItem;
    private readonly ToolStripMenuItem _saveItem;
    private readonly System.Windows.Forms.Timer _flushTimer;

    /// <summary>
    /// _visible holds indexes into _entries of the entries that pass _minimumLevel, in ascending
    /// order. The list's virtual size always follows _visible.Count.
    /// </summary>
    private readonly List<LogEntry> _entries = new();
    private readonly List<int> _visible = new();
    /// <summary>
    /// This is the only state touched from worker threads, and only under _pendingGate. Everything
    /// else is read and written on the UI thread.
    /// </summary>
    private readonly List<LogEntry> _pending = new();
    private readonly object _pendingGate = new();
    private IScrapeLogger? _logger;
    private bool _followTail = true;
    private LogLevel _minimumLevel = LogLevel.Trace;

    public LogListView()
    {
        Theme.Changed += OnThemeChanged;
        Loc.LanguageChanged += OnLanguageChanged;

        _flushTimer = new System.Windows.Forms.Timer { Interval = FlushIntervalMs };
        _flushTimer.Tick += OnFlushTick;

        _followBox = new CheckBox
        {
            AutoSize = true,
            Checked = true,
            Margin = new Padding(6, 5, 12, 4),
            UseVisualStyleBackColor = false,
        };
        _followBox.CheckedChanged += OnFollowChanged;

        _levelCaption = new Label
        {
            AutoSize = true,
            Margin = new Padding(0, 8, 4, 4),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        };
        _levelBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 4, 6, 4),
            Width = 110,
        };
        _levelBox.Items.AddRange(new object[]
        {
            LogLevel.Trace, LogLevel.Debug, LogLevel.Info, LogLevel.Success, LogLevel.Warning, LogLevel.Error,
        });
        _levelBox.SelectedItem = _minimumLevel;
        _levelBox.SelectedIndexChanged += OnLevelChanged;

        _toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = Padding.Empty,
            Padding = new Padding(2, 2, 2, 2),
        };
        _toolbar.Controls.Add(_followBox);
        _toolbar.Controls.Add(_levelCaption);
        _toolbar.Controls.Add(_levelBox);

        _copyItem = new ToolStripMenuItem();
        _copyItem.Click += OnCopyClicked;
        _clearItem = new ToolStripMenuItem();
        _clearItem.Click += OnClearClicked;
        _saveItem = new ToolStripMenuItem();
        _saveItem.Click += OnSaveClicked;
        _menu = new ContextMenuStrip();
        _menu.Items.Add(_copyItem);
        _menu.Items.Add(_saveItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_clearItem);

        _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            VirtualMode = true,
            VirtualListSize = 0,
            FullRowSelect = true,
            GridLines = false,
            OwnerDraw = false,
            MultiSelect = true,
            HideSelection = false,
            BorderStyle = BorderStyle.None,
            HeaderStyle = ColumnHeaderStyle.None,
            ContextMenuStrip = _menu,
        };
        _list.Columns.Add(string.Empty, TimeColumnWidth, HorizontalAlignment.Left);
        _list.Columns.Add(string.Empty, LevelColumnWidth, HorizontalAlignment.Left);
        _list.Columns.Add(string.Empty, CategoryColumnWidth, HorizontalAlignment.Left);
        _list.Columns.Add(string.Empty, MinimumMessageWidth, HorizontalAlignment.Left);
        _list.RetrieveVirtualItem += OnRetrieveVirtualItem;
        _list.Resize += OnListResized;

        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _root.Controls.Add(_toolbar, 0, 0);
        _root.Controls.Add(_list, 0, 1);
        Controls.Add(_root);

        ApplyTexts();
        ApplyTheme();
    }

    /// <summary>Whether the view keeps scrolled to the newest entry.</summary>
    public bool FollowTail
    {
        get => _followTail;
        set
        {
            // The early return avoids a loop, because setting _followBox.Checked raises
            // OnFollowChanged, which writes _followTail back.
            if (_followTail == value)
            {
                return;
            }

            _followTail = value;
            _followBox.Checked = value;
            ScrollToTail();
        }
    }

    /// <summary>Minimum level shown; entries below it stay retained but out of view.</summary>
    public LogLevel MinimumLevel
    {
        get => _minimumLevel;
        set
        {
            if (_minimumLevel == value)
            {
                return;
            }

            _minimumLevel = value;
            // The flag stops OnLevelChanged from re-entering this setter when the combo box
            // changes from code.
            _suppressLevelEvent = true;
            try
            {
                _levelBox.SelectedItem = value;
            }
            finally
            {
                _suppressLevelEvent = false;
            }

            // The filter changed, so every entry has to be re-tested, not just new ones.
            RebuildVisible();
            SetVirtualSize(_visible.Count);
            _list.Invalidate();
            ScrollToTail();
        }
    }

    /// <summary>Subscribes to a logger and loads its current contents.</summary>
    public void Attach(IScrapeLogger? logger)
    {
        Detach();
        if (logger is null)
        {
            return;
        }

        _logger = logger;
        // The handler is subscribed before the snapshot is read, so an entry logged in between is
        // not lost. The same entry may then be both in the snapshot and in _pending.
        logger.EntryAdded += OnEntryAdded;

        var snapshot = logger.Entries;
        // This drops pending entries that the snapshot already holds, so the next tick does not
        // append them a second time. The match uses LogEntry's own equality.
        lock (_pendingGate)
        {
            if (_pending.Count > 0)
            {
                // The set is only built when something is pending, which is the rare case right
                // after subscribing.
                var seen = new HashSet<LogEntry>(snapshot);
                _pending.RemoveAll(seen.Contains);
            }
        }

        _entries.Clear();
        _entries.AddRange(snapshot);
        // The snapshot can exceed the cap, so it is trimmed before the visible indexes are built.
        TrimIfNeeded();
        RebuildVisible();
        SetVirtualSize(_visible.Count);
        ScrollToTail();
        // The timer is started only after the snapshot is loaded, so batched entries always land
        // after it.
        _flushTimer.Start();
    }

    /// <summary>Unsubscribes from the current logger, if any.</summary>
    public void Detach()
    {
        // The timer is stopped first, so no tick runs while the logger is being swapped.
        _flushTimer.Stop();
        if (_logger is not null)
        {
            _logger.EntryAdded -= OnEntryAdded;
            _logger = null;
        }

        lock (_pendingGate)
        {
            // Whatever is queued belongs to the old logger. It is dropped so it never mixes into
            // the next Attach.
            _pending.Clear();
        }
    }

    /// <summary>Removes all entries from the view (the detached logger is untouched).</summary>
    public void ClearEntries()
    {
        lock (_pendingGate)
        {
            _pending.Clear();
        }

        _entries.Clear();
        _visible.Clear();
        SetVirtualSize(0);
        _list.Invalidate();
    }

    /// <summary>Plain-text rendering of the currently visible entries, one per line.</summary>
    public string RenderText()
    {
        // The starting capacity guesses about 96 characters per line. Lines are joined without a
        // trailing newline.
        var builder = new StringBuilder(_visible.Count * 96);
        for (var i = 0; i < _visible.Count; i++)
        {
            if (i > 0)
            {
                builder.Append(Environment.NewLine);
            }

            builder.Append(_entries[_visible[i]].ToLine());
        }

        return builder.ToString();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Theme and column widths are applied again here because DPI scaling is only known once
        // the handle exists.
        ApplyTheme();
        ApplyColumnWidths();
    }

#if !MONO // Mono's Windows Forms has no DPI-change events.
    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        ApplyColumnWidths();
    }
#endif

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Theme and Loc are static, so they would keep this control alive without these
            // unsubscriptions.
            Loc.LanguageChanged -= OnLanguageChanged;
            Theme.Changed -= OnThemeChanged;
            Detach();
            _flushTimer.Tick -= OnFlushTick;
            _flushTimer.Dispose();
            _list.RetrieveVirtualItem -= OnRetrieveVirtualItem;
            _list.Resize -= OnListResized;
            _followBox.CheckedChanged -= OnFollowChanged;
            _levelBox.SelectedIndexChanged -= OnLevelChanged;
            _copyItem.Click -= OnCopyClicked;
            _clearItem.Click -= OnClearClicked;
            _saveItem.Click -= OnSaveClicked;
            _menu.Dispose();
        }

        base.Dispose(disposing);
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        if (IsDisposed)
        {
            return;
        }

        // Events can come from other threads. Before a handle exists there is nothing to marshal
        // to, so the event is skipped; the constructor has already applied texts and theme.
        if (InvokeRequired)
        {
            if (!IsHandleCreated)
            {
                return;
            }

            try
            {
                BeginInvoke(ApplyTexts);
            }
            catch (InvalidOperationException)
            {
                // Handle destroyed between the IsHandleCreated check and the invoke.
            }

            return;
        }

        ApplyTexts();
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            if (!IsHandleCreated)
            {
                return;
            }

            try
            {
                // Same race as in OnLanguageChanged: the handle can be destroyed between the check
                // and the invoke.
                BeginInvoke(ApplyTheme);
            }
            catch (InvalidOperationException)
            {
            }

            return;
        }

        ApplyTheme();
    }

    private void ApplyTexts()
    {
        _followBox.Text = Loc.T("run.autoScroll");
        _levelCaption.Text = Loc.T("run.logLevel");
        _copyItem.Text = Loc.T("run.copyLog");
        _clearItem.Text = Loc.T("run.clearLog");
        _saveItem.Text = Loc.T("run.saveLog");
    }

    private void ApplyTheme()
    {
        var palette = Theme.Current;
        BackColor = palette.Surface;
        _root.BackColor = palette.Surface;
        _toolbar.BackColor = palette.SurfaceAlt;
        _followBox.BackColor = palette.SurfaceAlt;
        _followBox.ForeColor = palette.Text;
        _followBox.Font = Theme.UiFont;
        _levelCaption.BackColor = palette.SurfaceAlt;
        _levelCaption.ForeColor = palette.TextMuted;
        _levelCaption.Font = Theme.UiFont;
        _levelBox.BackColor = palette.Surface;
        _levelBox.ForeColor = palette.Text;
        _levelBox.Font = Theme.UiFont;
        _list.BackColor = palette.Surface;
        _list.ForeColor = palette.Text;
        _list.Font = Theme.MonoFont;
        _menu.BackColor = palette.Surface;
        _menu.ForeColor = palette.Text;
        _menu.Font = Theme.UiFont;
        _list.Invalidate();
    }

    /// <summary>
    /// This runs on the logger's thread. It only queues the entry, and the UI is updated on the
    /// next timer tick.
    /// </summary>
    private void OnEntryAdded(object? sender, LogEntry entry)
    {
        if (entry is null)
        {
            return;
        }

        lock (_pendingGate)
        {
            _pending.Add(entry);
        }
    }

    private void OnFlushTick(object? sender, EventArgs e)
    {
        // The batch is copied and cleared under the lock, then appended outside it. This keeps
        // worker threads blocked only for the copy, not for list updates.
        LogEntry[] batch;
        lock (_pendingGate)
        {
            if (_pending.Count == 0)
            {
                return;
            }

            batch = _pending.ToArray();
            _pending.Clear();
        }

        AppendBatch(batch);
    }

    private void AppendBatch(LogEntry[] batch)
    {
        // Without a trim, existing indexes stay valid, so only the new tail is filtered. For
        // example, with 100 entries and a batch of 5, only indexes 100 to 104 are checked.
        var previous = _entries.Count;
        _entries.AddRange(batch);

        if (TrimIfNeeded())
        {
            RebuildVisible();
        }
        else
        {
            for (var i = previous; i < _entries.Count; i++)
            {
                if (_entries[i].Level >= _minimumLevel)
                {
                    _visible.Add(i);
                }
            }
        }

        SetVirtualSize(_visible.Count);
        ScrollToTail();
    }

    /// <summary>
    /// Once the cap is passed, one call drops at most TrimBlockSize of the oldest entries. Dropping
    /// a block instead of one entry at a time means the full rebuild of _visible runs about once
    /// per 2000 new entries, not on every tick. For example, 20,150 entries become 18,150.
    /// </summary>
    private const int MaxRetainedEntries = 20_000;
    private const int TrimBlockSize = 2000;

    /// <summary>
    /// Drops the oldest entries once the retained set exceeds <see cref="MaxRetainedEntries"/>.
    /// Returns whether any entries were removed.
    /// </summary>
    private bool TrimIfNeeded()
    {
        if (_entries.Count <= MaxRetainedEntries)
        {
            return false;
        }

        // Removing from the front shifts every later index down, so any _visible built before this
        // call points at the wrong rows. Callers must rebuild it whenever this returns true.
        var removed = Math.Min(TrimBlockSize, _entries.Count);
        _entries.RemoveRange(0, removed);
        return true;
    }

    private void RebuildVisible()
    {
        _visible.Clear();
        for (var i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].Level >= _minimumLevel)
            {
                _visible.Add(i);
            }
        }
    }

    private void SetVirtualSize(int count)
    {
        if (_list.VirtualListSize == count)
        {
            return;
        }

        try
        {
            // Selected indexes past the new end would point at rows that no longer exist. The
            // selection is therefore cleared before shrinking the list.
            if (count < _list.VirtualListSize && _list.SelectedIndices.Count > 0)
            {
                _list.SelectedIndices.Clear();
            }

            _list.VirtualListSize = count;
        }
        catch (ArgumentOutOfRangeException)
        {
        }
    }

    private void ScrollToTail()
    {
        // EnsureVisible needs a window handle. Before the handle exists, scrolling is skipped, and
        // the tail is reached on the next update after it is created.
        if (!_followTail || _visible.Count == 0 || !_list.IsHandleCreated)
        {
            return;
        }

        try
        {
            _list.EnsureVisible(_visible.Count - 1);
        }
        catch (ArgumentOutOfRangeException)
        {
        }
    }

    private void OnRetrieveVirtualItem(object? sender, RetrieveVirtualItemEventArgs e)
    {
        // The list can ask for an index outside _visible while its size is being changed, so a
        // blank row is returned instead of throwing.
        if (e.ItemIndex < 0 || e.ItemIndex >= _visible.Count)
        {
            e.Item = new ListViewItem(string.Empty);
            return;
        }

        var entry = _entries[_visible[e.ItemIndex]];
        // The time format uses the invariant culture, so the column reads the same in every UI
        // language.
        var item = new ListViewItem(entry.Timestamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
        item.SubItems.Add(LevelTag(entry.Level));
        item.SubItems.Add(entry.Category);
        item.SubItems.Add(entry.Message);
        item.ForeColor = Theme.LevelColor(entry.Level);
        e.Item = item;
    }

    private static string LevelTag(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRACE",
        LogLevel.Debug => "DEBUG",
        LogLevel.Info => "INFO",
        LogLevel.Success => "OK",
        LogLevel.Warning => "WARN",
        LogLevel.Error => "ERROR",
        _ => level.ToString().ToUpperInvariant(),
    };

    private void OnListResized(object? sender, EventArgs e) => ApplyColumnWidths();

    private void ApplyColumnWidths()
    {
        // This can run from Resize before all four columns are added in the constructor.
        if (_list.Columns.Count < 4)
        {
            return;
        }

        // The widths are stored in logical units and scaled for the current DPI on each call.
        var time = this.LogicalToDeviceUnits(TimeColumnWidth);
        var level = this.LogicalToDeviceUnits(LevelColumnWidth);
        var category = this.LogicalToDeviceUnits(CategoryColumnWidth);
        _list.Columns[0].Width = time;
        _list.Columns[1].Width = level;
        _list.Columns[2].Width = category;

        // Message column absorbs the remainder.
        var width = _list.ClientSize.Width - time - level - category - this.LogicalToDeviceUnits(4);
        _list.Columns[3].Width = Math.Max(this.LogicalToDeviceUnits(MinimumMessageWidth), width);
    }

    private void OnFollowChanged(object? sender, EventArgs e)
    {
        _followTail = _followBox.Checked;
        ScrollToTail();
    }

    private void OnLevelChanged(object? sender, EventArgs e)
    {
        // The selected item is boxed as LogLevel, and the pattern also ignores a null selection.
        if (_suppressLevelEvent || _levelBox.SelectedItem is not LogLevel selected)
        {
            return;
        }

        MinimumLevel = selected;
    }

    private void OnCopyClicked(object? sender, EventArgs e)
    {
        var text = RenderText();
        // An empty view leaves the clipboard untouched.
        if (text.Length == 0)
        {
            return;
        }

        try
        {
            Clipboard.SetText(text);
        }
        catch (Exception ex) // clipboard can be locked by another process
        {
            ShowError(ex);
        }
    }

    private void OnClearClicked(object? sender, EventArgs e) => ClearEntries();

    private void OnSaveClicked(object? sender, EventArgs e)
    {
        try
        {
            using var dialog = new SaveFileDialog
            {
                Title = Loc.T("dialog.saveLogTitle"),
                Filter = Loc.T("dialog.logFilter"),
                FileName = "winscraper-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".log",
                OverwritePrompt = true,
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // The UTF-8 encoding writes a byte-order mark.
            File.WriteAllText(dialog.FileName, RenderText(), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void ShowError(Exception ex)
    {
        MessageBox.Show(
            this,
            Loc.T("error.unexpected", ex.Message),
            Loc.T("error.title"),
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }
}
