using System.Diagnostics;
using SortMyPics.Core;

namespace SortMyPics.UI;

/// <summary>
/// Tools: undo a recorded sort run, find identical photos under any folder and recycle or move the
/// extra copies, remove empty folders, and open the logs folder. One tool runs at a time.
/// </summary>
internal sealed class ToolsPage : Control
{
    /// <summary>The keep rules, in the order AppSettings.DuplicateKeepRule stores them.</summary>
    private static readonly string[] KeepRules = ["Keep the oldest", "Keep the newest", "Keep the shortest path", "Keep the first by name"];

    private const TextFormatFlags Flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

    private readonly AppSettings settings;
    private readonly ListBox runs, dups;
    private readonly ModernButton undo, forget, find, recycle, move, clean;
    private readonly ThinProgress undoBar, dupBar;
    private readonly WrapLabel runsStatus, dupStatus, cleanStatus;
    private readonly PathPicker dupFolder, cleanFolder;
    private readonly ToggleSwitch subfolders;
    private readonly DarkCombo keepRule;
    /// <summary>The sets of identical files from the last search, each in path order, and the
    /// copies ticked for removal. The list shows each set as a heading followed by its files.</summary>
    private List<List<FileInfo>> sets = [];
    private HashSet<FileInfo> ticks = [];
    private bool busy;

    public event EventHandler? UndoCompleted;

    public ToolsPage(AppSettings settings)
    {
        this.settings = settings;
        Dock = DockStyle.Fill;
        BackColor = Theme.Window;

        runs = List(46, DrawRun);
        undo = new ModernButton("Undo this run", ButtonKind.Primary, Glyph.Undo);
        forget = new ModernButton("Forget", ButtonKind.Secondary, Glyph.Delete);
        undoBar = Bar();
        runsStatus = new WrapLabel("");
        var undoCard = new Card("Undo a sort", false) { Dock = DockStyle.Fill };
        undoCard.Add(new WrapLabel("Every sort that moved or copied files is recorded (the last 25). Undo puts moved files back, or sends the copies a copy run made to the Recycle Bin."));
        undoCard.Add(runs.Parent!, SizeType.Percent, 100);
        undoCard.Add(runsStatus);
        undoCard.Add(Row(undo, forget));
        undoCard.Add(undoBar);

        cleanFolder = new PathPicker("Folder to remove empty folders from", "Pick a folder") { Path = settings.EmptyFolderRoot };
        clean = new ModernButton("Remove empty folders", ButtonKind.Secondary, Glyph.Broom);
        cleanStatus = new WrapLabel("");
        var cleanCard = new Card("Remove empty folders");
        cleanCard.Add(new WrapLabel("Deletes the folders under the one you pick that hold nothing, or only Thumbs.db / desktop.ini. The folder you pick is kept.") { Margin = new Padding(0, 0, 0, 8) });
        cleanCard.Add(cleanFolder);
        cleanCard.Add(Row(clean));
        cleanCard.Add(cleanStatus);

        var logs = new ModernButton("Open logs folder", ButtonKind.Secondary, Glyph.FolderOpen);
        var logsCard = new Card("Logs");
        logsCard.Add(new WrapLabel("Every sort, undo and clean-up is written to a log file."));
        logsCard.Add(Row(logs));

        dupFolder = new PathPicker("Folder to search for duplicates", "Pick a folder, e.g. an old backup") { Path = settings.DuplicateScanFolder };
        subfolders = new ToggleSwitch("Include subfolders", settings.DuplicateScanSubfolders) { Margin = new Padding(0, 4, 18, 0) };
        keepRule = new DarkCombo(KeepRules) { Width = Dpi.S(this, 200), Margin = new Padding(0, 4, 10, 0) };
        keepRule.SelectedIndex = Math.Clamp(settings.DuplicateKeepRule, 0, KeepRules.Length - 1);
        find = new ModernButton("Find duplicates", ButtonKind.Primary, Glyph.Search);
        dupBar = Bar();
        dupStatus = new WrapLabel("");
        dups = List(42, DrawDup);
        recycle = new ModernButton("Recycle ticked", ButtonKind.Danger, Glyph.Delete);
        move = new ModernButton("Move ticked to…", ButtonKind.Secondary, Glyph.MoveTo);
        var dupCard = new Card("Find duplicate photos", false) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 14) };
        dupCard.Add(new WrapLabel("Finds identical files in any folder. In every set one copy is kept by the rule you pick and the rest are ticked; change the ticks as you like.") { Margin = new Padding(0, 0, 0, 8) });
        dupCard.Add(dupFolder);
        dupCard.Add(Row(subfolders, keepRule, find));
        dupCard.Add(dupBar);
        dupCard.Add(dupStatus);
        dupCard.Add(dups.Parent!, SizeType.Percent, 100);
        dupCard.Add(Row(recycle, move));

        var left = Stack(new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize));
        left.Controls.Add(undoCard, 0, 0);
        left.Controls.Add(cleanCard, 0, 1);
        left.Controls.Add(logsCard, 0, 2);
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        left.Margin = new Padding(0, 0, 14, 0);
        body.Controls.Add(left, 0, 0);
        body.Controls.Add(dupCard, 1, 0);

        var layout = Stack(new RowStyle(SizeType.Absolute, Dpi.S(this, 74)), new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(new PageHeader("Tools", "Undo a sort, find duplicate photos, tidy up empty folders and read the logs."), 0, 0);
        layout.Controls.Add(body, 0, 1);
        Controls.Add(layout);

        runs.SelectedIndexChanged += (_, _) => UpdateButtons();
        undo.Click += (_, _) => UndoRun();
        forget.Click += (_, _) => ForgetRun();
        find.Click += (_, _) => FindDuplicates();
        keepRule.SelectedIndexChanged += (_, _) => ApplyRule();
        // A click on a file, or Space on the selected one, ticks or unticks it.
        dups.MouseClick += (_, e) => Toggle(dups.IndexFromPoint(e.Location));
        dups.KeyDown += (_, e) => { if (e.KeyCode == Keys.Space) { Toggle(dups.SelectedIndex); e.Handled = true; } };
        recycle.Click += (_, _) => RecycleTicked();
        move.Click += (_, _) => MoveTicked();
        clean.Click += (_, _) => RemoveEmpty();
        logs.Click += (_, _) => OpenLogs();
        UpdateButtons();
    }

    public void Activate() => LoadRuns();

    /// <summary>
    /// Reloads the runs after a sort. A hidden page waits for <see cref="Activate"/>: under Mono a
    /// ListBox filled while its page is hidden fails to paint once shown.
    /// </summary>
    public void RefreshRuns()
    {
        if (Visible) LoadRuns();
    }

    /// <summary>Lists the recorded runs, keeping the selected one selected.</summary>
    private void LoadRuns()
    {
        var current = Selected()?.FilePath;
        var all = UndoJournal.LoadAll();
        runs.BeginUpdate();
        runs.Items.Clear();
        runs.Items.AddRange(all.ToArray());
        runs.SelectedIndex = all.Count == 0 ? -1 : Math.Max(0, all.FindIndex(j => j.FilePath == current));
        runs.EndUpdate();
        runsStatus.Text = all.Count == 0 ? "No sorts recorded yet. A sort that moves or copies files shows up here." : "";
        UpdateButtons();
    }

    public void SaveSettings()
    {
        settings.DuplicateScanFolder = dupFolder.Path;
        settings.DuplicateScanSubfolders = subfolders.Checked;
        settings.DuplicateKeepRule = keepRule.SelectedIndex;
        settings.EmptyFolderRoot = cleanFolder.Path;
    }

    /// <summary>
    /// The sets of identical photos and videos under <paramref name="root"/>, each in path order:
    /// files are compared by size and then content through the sort's own duplicate index. A file
    /// that can't be read is left out.
    /// </summary>
    internal static List<List<FileInfo>> FindDuplicates(string root, bool recurse, IProgress<double>? progress = null)
    {
        var files = PathUtil.EnumerateFiles(root, recurse, true, CancellationToken.None)
            .Where(f => MediaTypes.Classify(f.Name) != null && !CloudFiles.Skips(f.Attributes))
            .OrderBy(f => f.FullName, StringComparer.OrdinalIgnoreCase).ToList();
        var byPath = files.ToDictionary(f => f.FullName, StringComparer.OrdinalIgnoreCase);
        var byFirst = new Dictionary<string, List<FileInfo>>(StringComparer.OrdinalIgnoreCase);
        var found = new List<List<FileInfo>>();
        var index = new SortEngine.DuplicateIndex();
        for (int i = 0; i < files.Count; i++)
        {
            var f = files[i];
            if (i % 20 == 0) progress?.Report(i / (double)files.Count);
            try
            {
                // The index answers with the first file of the same content, so each set is keyed
                // by that file; a file with no match is registered for the ones after it.
                if (index.Check(f.FullName, f.Length, out var hash) is not { } first) { index.Register(f.FullName, f.Length, hash); continue; }
                if (!byFirst.TryGetValue(first, out var set)) found.Add(set = byFirst[first] = [byPath[first]]);
                set.Add(f);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return found;
    }

    /// <summary>
    /// The copy of a set that <paramref name="rule"/> keeps: the oldest or the newest by modified
    /// date, the shortest path, or the first by name. Ties go to the first in path order.
    /// </summary>
    internal static FileInfo Keeper(IReadOnlyList<FileInfo> set, int rule) => rule switch
    {
        1 => set.OrderByDescending(f => f.LastWriteTimeUtc).First(),
        2 => set.OrderBy(f => f.FullName.Length).First(),
        3 => set.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).First(),
        _ => set.OrderBy(f => f.LastWriteTimeUtc).First(),
    };

    private void UndoRun()
    {
        if (Selected() is not { } run) return;
        int total = run.Entries.Count;
        var what = run.Copy
            ? $"The {total:N0} copies this run made go to the Recycle Bin. The originals stay where they are."
            : $"The {total:N0} files this run moved go back to where they came from.";
        if (!MessageDialog.Confirm(FindForm(), "Undo this run?", $"{what}\n\n{run.Source}  →  {run.Destination}", "Undo")) return;
        Run(undoBar, "Couldn't undo the run", async () =>
        {
            var progress = new Progress<int>(n => { undoBar.Marquee = false; undoBar.Value = n / (double)Math.Max(1, total); });
            (int restored, int errors) result;
            try
            {
                result = await Task.Run(() =>
                {
                    using var log = RunLog.TryDaily("Undo");
                    log?.Write("UNDO", $"{run.Summary} on {run.Started:g}: {run.Source}  ->  {run.Destination}");
                    return run.Undo(log, progress);
                });
            }
            finally
            {
                UndoCompleted?.Invoke(this, EventArgs.Empty);
                RefreshRuns();
            }
            var (restored, errors) = result;
            var done = run.Copy ? $"{restored:N0} cop{(restored == 1 ? "y" : "ies")} sent to the Recycle Bin." : $"{restored:N0} file{S(restored)} put back.";
            if (errors == 0) MessageDialog.Success(FindForm(), "Run undone", done);
            else MessageDialog.Error(FindForm(), "Run partly undone", $"{done}\n{errors:N0} file{S(errors)} couldn't be undone; the Undo log in the logs folder says why. " +
                "Files still in the destination stay listed, so you can try again.");
        });
    }

    private void ForgetRun()
    {
        if (Selected() is not { } run || !MessageDialog.Confirm(FindForm(), "Forget this run?",
                $"\"{run.Summary}\" from {run.Started:g} leaves the list and can't be undone any more. No files are changed.", "Forget", danger: true))
            return;
        try { run.Forget(); }
        catch (Exception e) { MessageDialog.Error(FindForm(), "Couldn't forget the run", e.Message); }
        RefreshRuns();
    }

    private void FindDuplicates()
    {
        var root = dupFolder.Path;
        if (!Directory.Exists(root))
        {
            MessageDialog.Info(FindForm(), "Choose a folder", root.Length == 0 ? "Pick the folder to search for duplicates first." : "That folder doesn't exist:\n" + root);
            return;
        }
        bool recurse = subfolders.Checked;
        Run(dupBar, "Couldn't search for duplicates", async () =>
        {
            sets = [];
            Fill();
            dupStatus.Text = "Comparing files…";
            var progress = new Progress<double>(p => { dupBar.Marquee = false; dupBar.Value = p; });
            sets = await Task.Run(() => FindDuplicates(root, recurse, progress));
            ApplyRule();
            if (sets.Count == 0) dupStatus.Text = "No identical photos or videos found there.";
        });
    }

    /// <summary>Ticks every copy but the one the keep rule keeps, in every set.</summary>
    private void ApplyRule()
    {
        ticks = sets.SelectMany(s => { var k = Keeper(s, keepRule.SelectedIndex); return s.Where(f => f != k); }).ToHashSet();
        Fill();
    }

    private void Fill()
    {
        dups.BeginUpdate();
        dups.Items.Clear();
        foreach (var set in sets)
        {
            dups.Items.Add(set);
            dups.Items.AddRange(set.ToArray());
        }
        dups.EndUpdate();
        DupSummary();
    }

    private void Toggle(int index)
    {
        if (busy || index < 0 || dups.Items[index] is not FileInfo f) return;
        if (!ticks.Remove(f)) ticks.Add(f);
        dups.Invalidate(dups.GetItemRectangle(index));
        DupSummary();
    }

    private void DupSummary()
    {
        if (sets.Count > 0)
            dupStatus.Text = $"{sets.Count:N0} set{S(sets.Count)} of identical files · {ticks.Count:N0} ticked ({FileOps.FormatSize(ticks.Sum(f => f.Length))})";
        UpdateButtons();
    }

    private List<FileInfo> Ticked() => sets.SelectMany(s => s).Where(ticks.Contains).ToList();

    /// <summary>False, after saying so, when every copy of some set is ticked: one copy always stays.</summary>
    private bool KeepsOne(List<FileInfo> ticked)
    {
        if (sets.FirstOrDefault(s => s.All(ticked.Contains)) is not { } all) return true;
        MessageDialog.Info(FindForm(), "Keep one copy", $"All {all.Count} copies of \"{all[0].Name}\" are ticked. Untick the one to keep.");
        return false;
    }

    private void RecycleTicked()
    {
        var ticked = Ticked();
        if (ticked.Count == 0 || !KeepsOne(ticked) || !MessageDialog.Confirm(FindForm(), "Recycle the ticked copies?",
                $"{ticked.Count:N0} file{S(ticked.Count)} ({FileOps.FormatSize(ticked.Sum(f => f.Length))}) will go to the Recycle Bin.", "Recycle", danger: true))
            return;
        Run(dupBar, "Couldn't recycle the copies", async () =>
        {
            await Task.Run(() =>
            {
                var failed = FileOps.Recycle(ticked.Select(f => f.FullName)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                using var log = RunLog.TryDaily("Tools");
                foreach (var f in ticked)
                    log?.Write(failed.Contains(f.FullName) ? "ERROR" : "RECYCLED", f.FullName + (failed.Contains(f.FullName) ? "  (could not recycle)" : "  (duplicate)"));
            });
            Finish(ticked, "recycled");
        });
    }

    private void MoveTicked()
    {
        var ticked = Ticked();
        if (ticked.Count == 0 || !KeepsOne(ticked)) return;
        using var dlg = new FolderBrowserDialog { Description = "Move the ticked copies to", UseDescriptionForTitle = true, ShowNewFolderButton = true };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        var dir = dlg.SelectedPath;
        Run(dupBar, "Couldn't move the copies", async () =>
        {
            await Task.Run(() =>
            {
                using var log = RunLog.TryDaily("Tools");
                foreach (var f in ticked)
                {
                    try
                    {
                        // FreePath gives name_1, name_2… on a clash, so nothing in the folder is overwritten.
                        var target = PathUtil.FreePath(dir, f.Name);
                        File.Move(f.FullName, target);
                        PhotoIndex.NoteMove(f.FullName, target);
                        log?.Write("MOVED", $"{f.FullName}  ->  {target}  (duplicate)");
                    }
                    catch (Exception e) { log?.Write("ERROR", $"{f.FullName}  ({e.Message})"); }
                }
            });
            Finish(ticked, "moved");
        });
    }

    /// <summary>Takes the copies that left their folder off the list, drops the sets left with one
    /// file, and says how many of <paramref name="ticked"/> are still there.</summary>
    private void Finish(List<FileInfo> ticked, string verb)
    {
        int stuck = ticked.Count(f => File.Exists(f.FullName));
        sets = sets.Select(s => s.Where(f => File.Exists(f.FullName)).ToList()).Where(s => s.Count > 1).ToList();
        ticks.IntersectWith(sets.SelectMany(s => s));
        Fill();
        if (sets.Count == 0) dupStatus.Text = $"Done: {ticked.Count - stuck:N0} file{S(ticked.Count - stuck)} {verb}.";
        if (stuck > 0)
            MessageDialog.Error(FindForm(), $"Some copies weren't {verb}", $"{stuck:N0} file{S(stuck)} couldn't be {verb} (open in another program?). The Tools log in the logs folder says which.");
    }

    private void RemoveEmpty()
    {
        var root = cleanFolder.Path;
        if (!Directory.Exists(root))
        {
            MessageDialog.Info(FindForm(), "Choose a folder", root.Length == 0 ? "Pick the folder to clean up first." : "That folder doesn't exist:\n" + root);
            return;
        }
        if (!MessageDialog.Confirm(FindForm(), "Remove empty folders?",
                $"Folders under {root} that hold nothing, or only Thumbs.db / desktop.ini, are deleted. The folder itself is kept.", "Remove", danger: true))
            return;
        Run(null, "Couldn't remove the empty folders", async () =>
        {
            cleanStatus.Text = "Removing empty folders…";
            int n = await Task.Run(() => FileOps.RemoveEmptyDirectories(root, _ => false));
            using (var log = RunLog.TryDaily("Tools")) log?.Write("EMPTY", $"{root}  ({n:N0} empty folder{S(n)} removed)");
            cleanStatus.Text = n == 0 ? "No empty folders found." : $"Removed {n:N0} empty folder{S(n)}.";
        });
    }

    private void OpenLogs()
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{AppPaths.LogFolder}\"") { UseShellExecute = true }); }
        catch (Exception e) { MessageDialog.Error(FindForm(), "Couldn't open the logs folder", $"{e.Message}\n\n{AppPaths.LogFolder}"); }
    }

    /// <summary>Runs one tool at a time with its progress bar showing; a failure is reported, not thrown.</summary>
    private async void Run(ThinProgress? bar, string failure, Func<Task> work)
    {
        if (busy) return;
        busy = true;
        if (bar != null) { bar.Visible = true; bar.Marquee = true; }
        UpdateButtons();
        try { await work(); }
        catch (Exception e) { MessageDialog.Error(FindForm(), failure, e.Message); }
        finally
        {
            busy = false;
            if (bar != null) { bar.Marquee = false; bar.Value = 0; bar.Visible = false; }
            UpdateButtons();
        }
    }

    private void UpdateButtons()
    {
        undo.Enabled = forget.Enabled = !busy && Selected() != null;
        find.Enabled = clean.Enabled = !busy;
        recycle.Enabled = move.Enabled = !busy && ticks.Count > 0;
    }

    private UndoJournal? Selected() => runs.SelectedItem as UndoJournal;

    private static string S(int n) => n == 1 ? "" : "s";

    private static ThinProgress Bar() => new() { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), Visible = false };

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = UiFactory.Flow(controls);
        row.Margin = new Padding(0, 10, 0, 0);
        return row;
    }

    private static TableLayoutPanel Stack(params RowStyle[] rows)
    {
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows.Length, Margin = new Padding(0), Padding = new Padding(0) };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var r in rows) t.RowStyles.Add(r);
        return t;
    }

    /// <summary>An owner-drawn list in a <see cref="Well"/>; the well is the list's parent.</summary>
    private ListBox List(int rowHeight, DrawItemEventHandler draw)
    {
        var list = new ListBox
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Theme.Well, ForeColor = Theme.Text,
            DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = Dpi.S(this, rowHeight), IntegralHeight = false, Font = Theme.Body,
        };
        list.DrawItem += draw;
        new Well { Padding = new Padding(6), Margin = new Padding(0, 8, 0, 0) }.Controls.Add(list);
        return list;
    }

    /// <summary>A run: what it did and when on the first line, from where to where on the second.</summary>
    private void DrawRun(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || runs.Items[e.Index] is not UndoJournal run) return;
        var (g, r) = Back(e, true);
        int half = r.Height / 2;
        var top = new Rectangle(r.X, r.Y + Dpi.S(this, 3), r.Width, half);
        TextRenderer.DrawText(g, run.Started.ToString("g"), Theme.Small, top, Theme.TextMuted, Flags | TextFormatFlags.Right);
        TextRenderer.DrawText(g, run.Summary, Theme.Semibold, top, Theme.Text, Flags);
        TextRenderer.DrawText(g, $"{run.Source}  →  {run.Destination}", Theme.Small, new Rectangle(r.X, r.Y + half, r.Width, half - Dpi.S(this, 3)),
            Theme.TextMuted, Flags);
    }

    /// <summary>A set's heading, or one of its files with its tick box; an unticked file says it is kept.</summary>
    private void DrawDup(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        var item = dups.Items[e.Index];
        var (g, r) = Back(e, item is FileInfo);
        if (item is List<FileInfo> set)
        {
            TextRenderer.DrawText(g, $"{set.Count} identical files of {FileOps.FormatSize(set[0].Length)}", Theme.SmallSemibold,
                Rectangle.FromLTRB(r.X, r.Y + Dpi.S(this, 10), r.Right, r.Bottom), Theme.TextDim, Flags);
            return;
        }
        var f = (FileInfo)item;
        bool on = ticks.Contains(f);
        float size = Dpi.S(this, 18f);
        var box = new RectangleF(r.X, r.Y + (r.Height - size) / 2, size, size);
        if (on)
        {
            Gfx.FillGradientRound(g, Theme.Accent, Theme.Accent2, box, Dpi.S(this, 4f));
            using var pen = new Pen(Color.White, Dpi.S(this, 2f));
            g.DrawLines(pen, [new PointF(box.X + size * .25f, box.Y + size * .52f), new PointF(box.X + size * .43f, box.Y + size * .7f), new PointF(box.X + size * .76f, box.Y + size * .32f)]);
        }
        else Gfx.StrokeRound(g, Theme.TextDim, box, Dpi.S(this, 4f), Dpi.S(this, 1.5f));
        int x = r.X + (int)size + Dpi.S(this, 12), half = r.Height / 2;
        var top = Rectangle.FromLTRB(x, r.Y + Dpi.S(this, 2), r.Right, r.Y + half + Dpi.S(this, 2));
        string right = (on ? "" : "KEEP   ") + f.LastWriteTime.ToString("g");
        int rw = TextRenderer.MeasureText(g, right, Theme.Small, Size.Empty, Flags).Width;
        TextRenderer.DrawText(g, right, Theme.Small, top, on ? Theme.TextMuted : Theme.Success, Flags | TextFormatFlags.Right);
        TextRenderer.DrawText(g, f.Name, Theme.Body, new Rectangle(x, top.Y, Math.Max(0, top.Width - rw - Dpi.S(this, 8)), top.Height), on ? Theme.TextMuted : Theme.Text, Flags);
        TextRenderer.DrawText(g, f.DirectoryName, Theme.Small, Rectangle.FromLTRB(x, r.Y + half, r.Right, r.Bottom - Dpi.S(this, 2)), Theme.TextDim, Flags);
    }

    /// <summary>Paints a row's background (rounded when selected) and returns the padded text area.</summary>
    private (Graphics, Rectangle) Back(DrawItemEventArgs e, bool selectable)
    {
        var g = e.Graphics;
        using (var back = new SolidBrush(Theme.Well)) g.FillRectangle(back, e.Bounds);
        Gfx.HighQuality(g);
        if (selectable && (e.State & DrawItemState.Selected) != 0)
            Gfx.FillRound(g, Theme.Surface3, RectangleF.Inflate(e.Bounds, -2, -2), Dpi.S(this, 7f));
        int pad = Dpi.S(this, 10);
        return (g, Rectangle.FromLTRB(e.Bounds.Left + pad, e.Bounds.Top, e.Bounds.Right - pad, e.Bounds.Bottom));
    }
}
