using System.Collections.Concurrent;
using System.Diagnostics;
using SortMyPics.Core;

namespace SortMyPics.UI;

/// <summary>
/// The Sort photos page: source and destination, folder and file-name patterns, the options, and
/// Preview / Start sorting with live counters and a log. The engine runs on a worker thread; its
/// events are queued and drained by a UI timer, which also reads the counters.
/// </summary>
internal sealed class SortPage : Control
{
    /// <summary>The presets FolderPreset and RenamePreset index; the index after the last is Custom pattern.</summary>
    internal static readonly (string Name, string Pattern)[] FolderPresets =
    [
        ("Year", "{yyyy}"),
        ("Year \\ Month", "{yyyy}\\{MM}"),
        ("Year \\ Month name", "{yyyy}\\{MM} - {MMMM}"),
        ("Year \\ Date", "{yyyy}\\{yyyy-MM-dd}"),
        ("Year-Month", "{yyyy-MM}"),
    ];
    internal static readonly (string Name, string Pattern)[] RenamePresets =
    [
        ("Keep the original name", ""),
        ("Date and time", "{yyyy-MM-dd_HH-mm-ss}"),
        ("Date and time + original name", "{yyyy-MM-dd_HH-mm-ss}_{name}"),
    ];
    const string CustomName = "Custom pattern";
    /// <summary>The help's sample photo for the Example line.</summary>
    const string SampleFile = "IMG_1234.JPG";
    static readonly MediaInfo Sample = new(new DateTime(2023, 5, 14, 15, 30, 12), DateSource.Exif, "Canon", "Canon EOS R6");

    readonly AppSettings settings;
    readonly PathPicker source = new("Choose the folder with the photos to sort"),
        destination = new("Choose where the sorted photos should go");
    readonly ToggleSwitch subfolders, photos, raw, videos, nameDate, modifiedDate, screenshots, folderTags,
        keepOnline, skipOnline, sidecars, emptyFolders;
    readonly Segmented mode = new("Move", "Copy"), duplicates = new("Leave", "Move to Duplicates folder", "Delete");
    readonly DarkCombo folderCombo = new(FolderPresets.Select(p => p.Name).Append(CustomName).ToArray()),
        renameCombo = new(RenamePresets.Select(p => p.Name).Append(CustomName).ToArray());
    readonly InputBox folderCustom = new("{yyyy}\\{MM} - {MMMM}") { Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) },
        renameCustom = new("{yyyy-MM-dd_HH-mm-ss}_{name}") { Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
    readonly Label example = new() { Height = 24, Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Theme.TextMuted, Font = Theme.Small, UseMnemonic = false, Margin = new Padding(0, 8, 0, 0) };
    readonly NumericUpDown minYear, minKb;
    readonly TableLayoutPanel stack = new() { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 0, 6, 0) };
    readonly ModernButton preview = new("Preview", ButtonKind.Secondary, Glyph.Eye),
        start = new("Start sorting", ButtonKind.Primary, Glyph.Play),
        cancel = new("Cancel", ButtonKind.Secondary, Glyph.Stop) { Enabled = false };
    readonly StatTile found = new("Found", Theme.Accent), sorted = new("Sorted", Theme.Success),
        untagged = new("Untagged", Theme.Warning), dups = new("Duplicates", Theme.Accent2), errors = new("Errors", Theme.Danger);
    readonly Label phase = new() { Text = "Ready", Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Theme.TextMuted, Font = Theme.Small, UseMnemonic = false, Margin = new Padding(0, 4, 0, 0) };
    readonly ThinProgress progress = new() { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 12) };
    readonly ListBox log = new()
    {
        Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, BorderStyle = BorderStyle.None, IntegralHeight = false,
        BackColor = Theme.Surface, ForeColor = Theme.Text, Margin = new Padding(0, 0, 0, 8)
    };
    readonly System.Windows.Forms.Timer timer = new() { Interval = 200 };
    readonly ConcurrentQueue<LogLine> lines = new();
    CancellationTokenSource? cts;
    Task? work;
    bool busy;
    volatile SortEngine? engine;
    string? logFile;

    sealed record LogLine(SortStatus Status, string Title, string Detail);

    public event EventHandler? RunFinished;
    public event EventHandler? CloudOptionChanged;
    public bool IsRunning => busy;

    public SortPage(AppSettings settings)
    {
        this.settings = settings;
        var s = settings;
        Dock = DockStyle.Fill;
        BackColor = Theme.Window;
        CloudFiles.Enabled = s.KeepCloudFilesOnline;
        CloudFiles.SkipOnlineOnly = s.SkipOnlineOnly;

        source.Path = s.Source;
        destination.Path = s.Destination;
        subfolders = new("Look inside subfolders of the source", s.IncludeSubfolders);
        mode.SelectedIndex = (int)s.Mode;
        folderCombo.SelectedIndex = Math.Clamp(s.FolderPreset, 0, FolderPresets.Length);
        renameCombo.SelectedIndex = Math.Clamp(s.RenamePreset, 0, RenamePresets.Length);
        folderCustom.Text = s.CustomFolderPattern;
        renameCustom.Text = s.CustomRenamePattern;
        photos = new("Photos", s.IncludePhotos);
        raw = new("RAW", s.IncludeRaw);
        videos = new("Videos", s.IncludeVideos);
        nameDate = new("Use a date found in the file name", s.UseFileNameDate);
        modifiedDate = new("Then use the file's modified date", s.UseFileModifiedDate);
        minYear = UiFactory.Number(1900, 2100, s.MinYear);
        minKb = UiFactory.Number(0, 1000000, s.MinSizeKb);
        duplicates.SelectedIndex = (int)s.Duplicates;
        screenshots = new("Put screenshots in Destination\\Screenshots", s.ScreenshotsToFolder);
        folderTags = new("Add the original folder names as tags", s.TagWithFolders);
        keepOnline = new("Keep online-only files online-only", s.KeepCloudFilesOnline);
        skipOnline = new("Skip online-only files", s.SkipOnlineOnly);
        sidecars = new("Keep .xmp/.aae/.thm sidecars with their photo", s.MoveSidecars);
        emptyFolders = new("Remove folders left empty after moving", s.DeleteEmptyFolders);

        keepOnline.CheckedChanged += (_, _) => { CloudFiles.Enabled = keepOnline.Checked; CloudOptionChanged?.Invoke(this, EventArgs.Empty); };
        skipOnline.CheckedChanged += (_, _) => { CloudFiles.SkipOnlineOnly = skipOnline.Checked; CloudOptionChanged?.Invoke(this, EventArgs.Empty); };
        folderCombo.SelectedIndexChanged += (_, _) => UpdateExample();
        renameCombo.SelectedIndexChanged += (_, _) => UpdateExample();
        folderCustom.Box.TextChanged += (_, _) => UpdateExample();
        renameCustom.Box.TextChanged += (_, _) => UpdateExample();
        UpdateExample();

        var folders = new Card("Folders");
        folders.Add(UiFactory.FieldLabel("Source folder", 0));
        folders.Add(source);
        folders.Add(UiFactory.FieldLabel("Destination folder"));
        folders.Add(destination);
        folders.Add(UiFactory.Flow(mode, subfolders)).Margin = new Padding(0, 12, 0, 0);

        var organize = new Card("Organize");
        organize.Add(UiFactory.FieldLabel("Folder structure", 0));
        organize.Add(folderCombo).Dock = DockStyle.Fill;
        organize.Add(folderCustom);
        organize.Add(UiFactory.FieldLabel("File names"));
        organize.Add(renameCombo).Dock = DockStyle.Fill;
        organize.Add(renameCustom);
        organize.Add(example);

        var options = new Card("Options");
        Field(options, "Include", UiFactory.Flow(photos, raw, videos));
        Field(options, "When a file has no EXIF date", nameDate, modifiedDate);
        Field(options, "Limits", UiFactory.Flow(UiFactory.Inline("Skip files smaller than"), minKb, UiFactory.Inline("KB")),
            UiFactory.Flow(UiFactory.Inline("Ignore EXIF dates before"), minYear));
        Field(options, "Duplicates", duplicates);
        Field(options, "Screenshots", screenshots);
        Field(options, "Folder names", folderTags);
        Field(options, "OneDrive", keepOnline, skipOnline);
        Field(options, "Housekeeping", sidecars, emptyFolders);

        foreach (var card in new[] { folders, organize, options })
        {
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.Controls.Add(card);
        }
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = new Padding(0, 0, 14, 0) };
        scroll.Controls.Add(stack);
        // The width is set here rather than by docking: under Mono a docked child of a scrolling
        // panel keeps the scroll width it had, so the cards never narrow with the window.
        scroll.Resize += (_, _) =>
        {
            // A page that was never shown has no width yet, and a negative one breaks the scroll range.
            int w = scroll.Width - SystemInformation.VerticalScrollBarWidth - 2;
            if (w > 0) stack.MinimumSize = stack.MaximumSize = new Size(w, 0);
        };

        log.ItemHeight = Dpi.S(this, 40);
        log.DrawItem += (_, e) => DrawLine(e);
        var logCard = new Card("Log", false) { Dock = DockStyle.Fill, Margin = new Padding(0) };
        logCard.Add(log, SizeType.Percent, 100);
        var openDest = new ModernButton("Destination", ButtonKind.Ghost, Glyph.FolderOpen);
        var openLog = new ModernButton("Full log", ButtonKind.Ghost, Glyph.Document);
        var clear = new ModernButton("Clear", ButtonKind.Ghost, Glyph.Clear);
        openDest.Click += (_, _) =>
        {
            if (Directory.Exists(destination.Path)) Open(destination.Path);
            else MessageDialog.Info(FindForm(), "Nothing to open yet", "The destination folder doesn't exist yet. It's created by the first sort.");
        };
        // Before the first run of this session there is no log to point at, so the logs folder opens.
        openLog.Click += (_, _) => Open(logFile != null && File.Exists(logFile) ? logFile : AppPaths.LogFolder);
        clear.Click += (_, _) => log.Items.Clear();
        logCard.Add(UiFactory.Flow(openDest, openLog, clear));

        preview.Click += (_, _) => Run(true);
        start.Click += (_, _) => Run(false);
        cancel.Click += (_, _) => { cts?.Cancel(); cancel.Enabled = false; phase.Text = "Cancelling after the current file…"; };
        timer.Tick += (_, _) => Tick();

        var header = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, Margin = new Padding(0) };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.Controls.Add(new PageHeader("Sort photos", "Move or copy photos and videos into dated folders."), 0, 0);
        var buttons = UiFactory.Flow(preview, start, cancel);
        buttons.WrapContents = false; buttons.Dock = DockStyle.None; buttons.Anchor = AnchorStyles.Right; buttons.Margin = new Padding(0, 0, 0, 8);
        cancel.Margin = new Padding(0);
        header.Controls.Add(buttons, 1, 0);

        var tiles = new TableLayoutPanel { ColumnCount = 5, RowCount = 1, Dock = DockStyle.Fill, Margin = new Padding(0) };
        foreach (var t in new[] { found, sorted, untagged, dups, errors })
        {
            tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            tiles.Controls.Add(t);
        }
        errors.Margin = new Padding(0);

        var grid = new TableLayoutPanel { ColumnCount = 2, RowCount = 5, Dock = DockStyle.Fill, BackColor = Theme.Window };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        foreach (var (type, h) in new[] { (SizeType.Absolute, 82f), (SizeType.Percent, 100f), (SizeType.Absolute, 26f), (SizeType.AutoSize, 0f), (SizeType.Absolute, 74f) })
            grid.RowStyles.Add(new RowStyle(type, h));
        grid.Controls.Add(header, 0, 0); grid.SetColumnSpan(header, 2);
        grid.Controls.Add(scroll, 0, 1);
        grid.Controls.Add(logCard, 1, 1);
        grid.Controls.Add(phase, 0, 2); grid.SetColumnSpan(phase, 2);
        grid.Controls.Add(progress, 0, 3); grid.SetColumnSpan(progress, 2);
        grid.Controls.Add(tiles, 0, 4); grid.SetColumnSpan(tiles, 2);
        Controls.Add(grid);
    }

    static void Field(Card card, string label, params Control[] rows)
    {
        card.Add(UiFactory.FieldLabel(label, card.RowStyles.Count == 0 ? 0 : 12));
        foreach (var r in rows) card.Add(r);
    }

    /// <summary>The sort options as set on the page now (EditorPage's "Sort into destination" uses them).</summary>
    public SortOptions CurrentOptions()
    {
        SaveSettings();
        return ToOptions(settings);
    }

    /// <summary>
    /// AppSettings holds what the user set; SortOptions' own defaults differ (10 KB, year 2000,
    /// videos and file-name dates on), so every field is copied.
    /// </summary>
    internal static SortOptions ToOptions(AppSettings s) => new()
    {
        Source = s.Source,
        Destination = s.Destination,
        IncludeSubfolders = s.IncludeSubfolders,
        Mode = s.Mode,
        FolderPattern = Pattern(FolderPresets, s.FolderPreset, s.CustomFolderPattern),
        RenamePattern = Pattern(RenamePresets, s.RenamePreset, s.CustomRenamePattern),
        IncludePhotos = s.IncludePhotos,
        IncludeRaw = s.IncludeRaw,
        IncludeVideos = s.IncludeVideos,
        UseFileNameDate = s.UseFileNameDate,
        UseFileModifiedDate = s.UseFileModifiedDate,
        Duplicates = s.Duplicates,
        MoveSidecars = s.MoveSidecars,
        ScreenshotsToFolder = s.ScreenshotsToFolder,
        MinSizeBytes = s.MinSizeKb * 1024L,
        MinYear = s.MinYear,
        TagWithFolders = s.TagWithFolders,
        DeleteEmptyFolders = s.DeleteEmptyFolders,
    };

    static string Pattern((string Name, string Pattern)[] presets, int index, string custom) =>
        index >= 0 && index < presets.Length ? presets[index].Pattern : custom;

    public void SaveSettings()
    {
        var s = settings;
        s.Source = source.Path;
        s.Destination = destination.Path;
        s.IncludeSubfolders = subfolders.Checked;
        s.Mode = (TransferMode)mode.SelectedIndex;
        s.FolderPreset = folderCombo.SelectedIndex;
        s.CustomFolderPattern = folderCustom.Text;
        s.RenamePreset = renameCombo.SelectedIndex;
        s.CustomRenamePattern = renameCustom.Text;
        s.IncludePhotos = photos.Checked;
        s.IncludeRaw = raw.Checked;
        s.IncludeVideos = videos.Checked;
        s.UseFileNameDate = nameDate.Checked;
        s.UseFileModifiedDate = modifiedDate.Checked;
        s.MinYear = (int)minYear.Value;
        s.MinSizeKb = (int)minKb.Value;
        s.Duplicates = (DuplicateAction)duplicates.SelectedIndex;
        s.ScreenshotsToFolder = screenshots.Checked;
        s.TagWithFolders = folderTags.Checked;
        s.KeepCloudFilesOnline = keepOnline.Checked;
        s.SkipOnlineOnly = skipOnline.Checked;
        s.MoveSidecars = sidecars.Checked;
        s.DeleteEmptyFolders = emptyFolders.Checked;
    }

    void UpdateExample()
    {
        folderCustom.Visible = folderCombo.SelectedIndex == FolderPresets.Length;
        renameCustom.Visible = renameCombo.SelectedIndex == RenamePresets.Length;
        string folders = Pattern(FolderPresets, folderCombo.SelectedIndex, folderCustom.Text),
            rename = Pattern(RenamePresets, renameCombo.SelectedIndex, renameCustom.Text);
        try
        {
            var date = Sample.Date!.Value;
            var name = string.IsNullOrWhiteSpace(rename) ? SampleFile
                : PathPattern.ExpandFileName(rename, date, SampleFile, Sample) + Path.GetExtension(SampleFile);
            example.Text = "Example: " + Path.Combine(PathPattern.ExpandFolder(folders, date, SampleFile, Sample), name);
        }
        catch (FormatException) { example.Text = "Example: that pattern isn't a valid date format."; }
    }

    void Run(bool isPreview)
    {
        if (IsRunning) return;
        var o = CurrentOptions();
        o.Preview = isPreview;
        if (SortEngine.Validate(o) is { } problem)
        {
            MessageDialog.Error(FindForm(), isPreview ? "Can't preview" : "Can't start sorting", problem);
            return;
        }
        work = RunAsync(o);
    }

    async Task RunAsync(SortOptions o)
    {
        cts?.Dispose();
        cts = new CancellationTokenSource();
        var ct = cts.Token;
        string src = PathUtil.Normalize(o.Source), dest = PathUtil.Normalize(o.Destination);
        engine = null;
        SetBusy(true);
        try
        {
            await Task.Run(() =>
            {
                using var runLog = RunLog.Daily("Sort");
                logFile = runLog.FilePath;
                var e = new SortEngine(o, runLog, ev => lines.Enqueue(Line(ev, src, dest, o.Preview)));
                engine = e;
                e.Run(ct);
            });
        }
        catch (Exception e) { lines.Enqueue(new(SortStatus.Error, "The sort stopped: " + e.Message, "")); phase.Text = "Stopped"; }
        SetBusy(false);
        Tick();
        // A preview changes nothing on disk, so the editor and the undo list have nothing to reload.
        if (!o.Preview) RunFinished?.Invoke(this, EventArgs.Empty);
    }

    public async Task CancelAndWaitAsync()
    {
        cts?.Cancel();
        if (work is { } w) await w;
    }

    void SetBusy(bool on)
    {
        busy = on;
        stack.Enabled = preview.Enabled = start.Enabled = !on;
        cancel.Enabled = timer.Enabled = on;
        if (!on) return;
        phase.Text = "Starting";
        progress.Value = 0;
        foreach (var t in new[] { found, sorted, untagged, dups, errors }) t.Value = "0";
    }

    /// <summary>Moves queued events into the log and shows the counters.</summary>
    void Tick()
    {
        if (!lines.IsEmpty)
        {
            log.BeginUpdate();
            while (lines.TryDequeue(out var l)) log.Items.Add(l);
            log.EndUpdate();
            log.TopIndex = log.Items.Count - 1;
        }
        if (engine is not { } e) return;
        var c = e.Counters;
        found.Value = c.Total.ToString("N0");
        sorted.Value = c.Sorted.ToString("N0");
        untagged.Value = c.Untagged.ToString("N0");
        dups.Value = c.Duplicates.ToString("N0");
        errors.Value = c.Errors.ToString("N0");
        progress.Marquee = IsRunning && c.Total == 0;
        progress.Value = c.Total == 0 ? 0 : (double)c.Processed / c.Total;
        if (!cancel.Enabled && IsRunning) return;   // keeps "Cancelling…" shown
        phase.Text = c.Phase + (IsRunning && c.Total > 0 ? $"  ·  {c.Processed:N0} of {c.Total:N0}" : "")
            + (c.Current is { } cur ? "  ·  " + Path.GetFileName(cur) : "");
    }

    static LogLine Line(SortEvent e, string src, string dest, bool isPreview)
    {
        if (e.Source.Length == 0) return new(e.Status, e.Detail, "");
        var word = e.Status switch
        {
            SortStatus.Sorted => isPreview ? "Would sort" : "Sorted",
            SortStatus.InPlace => "In place",
            var s => s.ToString()
        };
        var to = e.Target == null ? "" : "→ " + PathUtil.Relative(dest, e.Target) + "  ·  ";
        return new(e.Status, word + "   " + PathUtil.Relative(src, e.Source), to + e.Detail);
    }

    void DrawLine(DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        var l = (LogLine)log.Items[e.Index];
        var g = e.Graphics;
        using (var back = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.Surface2 : log.BackColor))
            g.FillRectangle(back, e.Bounds);
        var color = l.Status switch
        {
            SortStatus.Sorted => Theme.Success, SortStatus.Untagged or SortStatus.Warning => Theme.Warning,
            SortStatus.Duplicate => Theme.Accent2, SortStatus.Error => Theme.Danger, _ => Theme.TextDim
        };
        int x = Dpi.S(this, 16), half = e.Bounds.Height / 2, dot = Dpi.S(this, 7);
        using (var b = new SolidBrush(color))
            g.FillEllipse(b, Dpi.S(this, 3), e.Bounds.Y + (l.Detail.Length == 0 ? half : half / 2 + 2) - dot / 2, dot, dot);
        const TextFormatFlags line = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
        var r = new Rectangle(e.Bounds.X + x, e.Bounds.Y + 2, e.Bounds.Width - x - 4, half - 2);
        if (l.Detail.Length == 0)
            TextRenderer.DrawText(g, l.Title, Theme.Small, new Rectangle(r.X, r.Y, r.Width, e.Bounds.Height - 4), Theme.TextMuted,
                TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        else
        {
            TextRenderer.DrawText(g, l.Title, Theme.Body, r, Theme.Text, line);
            r.Offset(0, half - 2);
            TextRenderer.DrawText(g, l.Detail, Theme.Small, r, Theme.TextMuted, line);
        }
    }

    void Open(string path)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true }); }
        catch (Exception e) { MessageDialog.Error(FindForm(), "Couldn't open it", e.Message); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { timer.Dispose(); cts?.Dispose(); }
        base.Dispose(disposing);
    }
}
