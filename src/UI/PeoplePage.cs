/*
 * Scans a chosen folder for faces with PhotoAnalyzer and then regroups the whole shared PhotoIndex
 * off the UI thread. The result goes into an owner-drawn list: named people first, then unnamed
 * clusters and single faces, then one ignored group, each section under a heading string. Picking
 * an entry fills the FaceGrid. Each action works on the grid's selection, or on the whole group
 * when nothing is selected, runs one PhotoIndex change through Change and then calls Reload, which
 * keeps the same entry selected by key. The busy flag, the single cts slot shared by scanning and
 * tag writing, and loadToken coordinate these asynchronous steps so that only the newest reload
 * reaches the list.
 */
using SortMyPics.Core;

namespace SortMyPics.UI;

/// <summary>
/// People: finds the faces under a folder, shows the named people (with their SUGGESTED faces),
/// the unnamed groups FaceGrouping makes and the ignored faces, and names, confirms, rejects,
/// ignores, renames and forgets through PhotoIndex. The groups cover the whole index; the folder
/// only says what to scan.
/// </summary>
internal sealed class PeoplePage : Control
{
    /// <summary>
    /// Kind decides which buttons show, how a group is keyed and counted, and the order of the list
    /// sections (people, unnamed, ignored).
    /// </summary>
    private const int KindPerson = 0, KindUnnamed = 1, KindIgnored = 2;

    /// <summary>One entry of the list: a named person, an unnamed group or the ignored faces.</summary>
    private sealed record Group(string Title, int Kind, long PersonId, List<FaceRow> Faces)
    {
        /// <summary>
        /// A named person is keyed by id, so a rename keeps the selection; other groups are keyed
        /// by title, and because "Unnamed person n" is numbered by position in each load, the same
        /// key can land on a different cluster after regrouping.
        /// </summary>
        public string Key => Kind == KindPerson ? "p" + PersonId : Title;
        /// <summary>
        /// Load puts only faces with this person's id into a person group, so open faces here are
        /// exactly the suggestions; 10 faces with 3 open gives 3.
        /// </summary>
        public int Suggested => Kind == KindPerson ? Faces.Count(f => f.State == PhotoIndex.StateOpen) : 0;
    }

    private readonly AppSettings settings;
    private readonly PathPicker folder;
    private readonly ToggleSwitch subfolders;
    private readonly ModernButton find, cancel, addTags;
    private readonly ModernButton nameBtn, confirmBtn, rejectBtn, ignoreBtn, restoreBtn, renameBtn, forgetBtn;
    private readonly ThinProgress bar;
    private readonly Label status, title, info;
    private readonly ListBox list;
    private readonly FaceGrid grid;
    private readonly FlowLayoutPanel actions;
    /// <summary>
    /// Named people from the last reload that was applied; the name dialogs offer these names and
    /// RenamePerson checks them for merges.
    /// </summary>
    private List<Person> people = [];
    /// <summary>
    /// Set only while FindFaces or AddNamesToTags runs and null otherwise, so Cancel and the cancel
    /// button do nothing when idle.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// True between SetBusy(true) and SetBusy(false); it disables the action panel and stops
    /// Activate from starting a reload.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Bumped by each Reload; a reload that finishes after a newer one started leaves the list
    /// alone.
    /// </summary>
    private int loadToken;

    public PeoplePage(AppSettings settings)
    {
        this.settings = settings;
        Dock = DockStyle.Fill;
        BackColor = Theme.Window;

        // The folder and subfolder controls start from the saved settings; SaveSettings writes
        // them back.
        folder = new PathPicker("Folder to look for faces in", "Pick a folder of photos") { Path = settings.PeopleFolder };
        subfolders = new ToggleSwitch("Look inside subfolders", settings.PeopleSubfolders);
        find = new ModernButton("Find faces", ButtonKind.Primary, Glyph.Search);
        cancel = new ModernButton("Cancel", ButtonKind.Secondary, Glyph.Stop) { Visible = false };
        addTags = new ModernButton("Add names to photo tags", ButtonKind.Secondary, Glyph.Tag);
        bar = new ThinProgress { Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
        status = new Label { AutoSize = true, ForeColor = Theme.TextMuted, Font = Theme.Small, Margin = new Padding(0, 8, 0, 0), UseMnemonic = false };

        var card = new Card { Dock = DockStyle.Fill };
        card.Add(folder);
        var row = UiFactory.Flow(subfolders, find, cancel, addTags);
        row.Margin = new Padding(0, 10, 0, 0);
        card.Add(row);
        card.Add(bar);
        card.Add(status);

        list = new ListBox
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Theme.Well, ForeColor = Theme.Text,
            DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = Dpi.S(this, 34), IntegralHeight = false, Font = Theme.Body,
        };
        list.DrawItem += DrawListItem;
        // ShowGroup also moves a selection off a heading onto the group below it.
        list.SelectedIndexChanged += (_, _) => ShowGroup();
        var left = new Well { Padding = new Padding(6) };
        left.Controls.Add(list);

        title = new Label { AutoSize = true, Font = Theme.H2, ForeColor = Theme.Text, Margin = new Padding(0, 2, 0, 2), UseMnemonic = false };
        info = new Label { AutoSize = true, Font = Theme.Small, ForeColor = Theme.TextMuted, Margin = new Padding(0, 0, 0, 8), UseMnemonic = false };
        nameBtn = new ModernButton("Name…", ButtonKind.Primary, Glyph.Person);
        confirmBtn = new ModernButton("Confirm suggestions", ButtonKind.Primary, Glyph.Check);
        rejectBtn = new ModernButton("Not this person", ButtonKind.Secondary, Glyph.Clear);
        ignoreBtn = new ModernButton("Ignore", ButtonKind.Secondary, Glyph.Eye);
        restoreBtn = new ModernButton("Restore", ButtonKind.Secondary, Glyph.Undo);
        renameBtn = new ModernButton("Rename…", ButtonKind.Secondary, Glyph.Rename);
        forgetBtn = new ModernButton("Forget name", ButtonKind.Danger, Glyph.Delete);
        actions = UiFactory.Flow(nameBtn, confirmBtn, rejectBtn, ignoreBtn, restoreBtn, renameBtn, forgetBtn);
        actions.Margin = new Padding(0, 0, 0, 10);
        grid = new FaceGrid { Dock = DockStyle.Fill };
        // Targets and the enabled state of Confirm and Not this person depend on the grid
        // selection, so every selection change re-evaluates the buttons.
        grid.SelectionChanged += (_, _) => UpdateActions();
        grid.Opened += (_, face) => OpenPhotos(face);

        var right = new Well { Padding = new Padding(14, 10, 8, 8) };
        // Five rows: title, info, action buttons, hint text, and the grid, which takes all
        // remaining height.
        var rightLayout = Stack(new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize),
            new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100));
        rightLayout.Controls.Add(title, 0, 0);
        rightLayout.Controls.Add(info, 0, 1);
        rightLayout.Controls.Add(actions, 0, 2);
        rightLayout.Controls.Add(new WrapLabel("Select faces with a click, Ctrl-click, Shift-click or by dragging a box; with none selected, an action applies to the whole group. Double-click a face to open the photo.", Theme.TextDim) { Margin = new Padding(0, 0, 0, 8) }, 0, 3);
        rightLayout.Controls.Add(grid, 0, 4);
        right.Controls.Add(rightLayout);

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0), BackColor = Theme.Window };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.S(this, 240)));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        left.Margin = new Padding(0, 0, 12, 0);
        body.Controls.Add(left, 0, 0);
        body.Controls.Add(right, 1, 0);

        var layout = Stack(new RowStyle(SizeType.Absolute, Dpi.S(this, 74)), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100));
        layout.BackColor = Theme.Window;
        layout.Controls.Add(new PageHeader("People", "Find the faces in your photos, group the ones that look alike, and name them."), 0, 0);
        layout.Controls.Add(card, 0, 1);
        layout.Controls.Add(body, 0, 2);
        Controls.Add(layout);

        find.Click += (_, _) => FindFaces();
        cancel.Click += (_, _) => cts?.Cancel();
        addTags.Click += (_, _) => AddNamesToTags();
        nameBtn.Click += (_, _) => NameFaces();
        // Only the suggested faces among the targets are assigned, to the selected person; the
        // button exists only for person groups, and the panel is disabled while no group is
        // selected.
        confirmBtn.Click += (_, _) => Change(i => i.Assign(Ids(Targets().Where(IsSuggested)), Current!.PersonId));
        // Reject always uses the explicit grid selection, never the whole group; UpdateActions
        // enables it only when faces are selected.
        rejectBtn.Click += (_, _) => Change(i => i.Reject(Ids(grid.Selected)));
        ignoreBtn.Click += (_, _) => Change(i => i.Ignore(Ids(Targets())));
        restoreBtn.Click += (_, _) => Change(i => i.Unignore(Ids(Targets())));
        renameBtn.Click += (_, _) => RenamePerson();
        forgetBtn.Click += (_, _) => ForgetPerson();
        // No group is selected yet, so this hides or disables the per-group buttons.
        UpdateActions();
    }

    /// <summary>Shows what the index already holds; nothing is scanned.</summary>
    public void Activate()
    {
        // Passing the current key keeps the same group selected after the reload.
        if (!busy) _ = Reload(Current?.Key);
    }

    /// <summary>
    /// Does nothing when no scan or tag write is running.
    /// </summary>
    public void Cancel() => cts?.Cancel();

    public void SaveSettings()
    {
        settings.PeopleFolder = folder.Path;
        settings.PeopleSubfolders = subfolders.Checked;
    }

    private static TableLayoutPanel Stack(params RowStyle[] rows)
    {
        // One full-width column with rows in the given order, so callers place controls at rows
        // 0..n-1.
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows.Length, Margin = new Padding(0), Padding = new Padding(0) };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var r in rows) t.RowStyles.Add(r);
        return t;
    }

    private Group? Current => list.SelectedItem as Group;
    /// <summary>
    /// A face counts as suggested only when it is tied to a person and still open; an open face
    /// with no person is never a suggestion.
    /// </summary>
    private static bool IsSuggested(FaceRow f) => f.PersonId != null && f.State == PhotoIndex.StateOpen;
    private static List<long> Ids(IEnumerable<FaceRow> faces) => faces.Select(f => f.Id).ToList();
    /// <summary>The selected faces, or the whole group when none are selected.</summary>
    private IReadOnlyList<FaceRow> Targets() => grid.Selected.Count > 0 ? grid.Selected : Current?.Faces ?? [];

    // ---- scanning ------------------------------------------------------------------

    private async void FindFaces()
    {
        string root = folder.Path;
        // Checked before SetBusy so a bad folder never puts the page into the busy state.
        if (!Directory.Exists(root))
        {
            MessageDialog.Error(FindForm(), "Pick a folder", "Choose an existing folder of photos first.");
            return;
        }
        // The checkbox is read on the UI thread here because the background task below must not
        // touch controls.
        bool recurse = subfolders.Checked;
        SetBusy(true);
        // The using disposes the source only when the method ends, after the finally has already
        // set cts back to null.
        using var source = cts = new CancellationTokenSource();
        var ct = source.Token;
        // Progress created on the UI thread runs this callback there; Total 0 shows a marquee,
        // otherwise Done 30 of Total 120 gives 0.25.
        var progress = new Progress<AnalyzeProgress>(p =>
        {
            bar.Marquee = p.Total == 0;
            bar.Value = p.Total == 0 ? 0 : (double)p.Done / p.Total;
            status.Text = p.Stage;
        });
        status.ForeColor = Theme.TextMuted;
        try
        {
            // Analysis runs on a worker thread against the shared index and honours the same token
            // as the grouping step below.
            var result = await Task.Run(() => PhotoAnalyzer.Run(root, new AnalyzeOptions(recurse, true, false), PhotoIndex.Shared, progress, ct));
            status.Text = "Grouping faces…";
            // The token is passed on, so cancelling during regrouping also ends up in the
            // cancellation handler.
            var groups = await Reload(Current?.Key, ct);
            // The groups cover the whole index, so only faces whose photo lies in or below the
            // scanned folder are counted for this folder.
            int here = groups.SelectMany(g => g.Faces).Count(f => PathUtil.IsSameOrUnder(f.Path, root));
            string failed = result.Failed > 0 ? $" {result.Failed:N0} couldn't be read." : "";
            // No photos gives "none found"; photos without faces here gives a warning; otherwise
            // the counts, e.g. 120 faces in 500 photos with 120 read now and 380 already known.
            status.Text = result.Photos == 0 ? "No photos found in this folder" + (recurse ? " or its subfolders." : ".")
                : here == 0 ? $"No faces found in {result.Photos:N0} photos.{failed}"
                : $"{here:N0} faces in {result.Photos:N0} photos ({result.Analyzed:N0} read now, {result.AlreadyKnown:N0} already known).{failed}";
            status.ForeColor = result.Photos == 0 || here == 0 ? Theme.Warning : Theme.TextMuted;
        }
        catch (OperationCanceledException)
        {
            status.Text = "Cancelled. What was found so far is kept.";
            // This reload runs without the cancelled token so it can finish and show what the scan
            // stored before it stopped.
            _ = Reload(Current?.Key);
        }
        catch (Exception ex)
        {
            // Any other failure clears the status and reports the message; the list is left as it
            // was.
            status.Text = "";
            MessageDialog.Error(FindForm(), "Finding faces failed", ex.Message);
        }
        finally
        {
            cts = null;
            SetBusy(false);
        }
    }

    private void SetBusy(bool on)
    {
        // busy must be set before UpdateActions, which reads it to enable or disable the action
        // panel.
        busy = on;
        find.Enabled = addTags.Enabled = folder.Enabled = subfolders.Enabled = !on;
        cancel.Visible = on;
        // The progress bar is reset both on entering and on leaving the busy state.
        bar.Marquee = false;
        bar.Value = 0;
        UpdateActions();
    }

    /// <summary>
    /// Regroups off the UI thread (FaceGrouping also stores new suggestions) and lists the result,
    /// selecting the group with <paramref name="key"/> when it is still there. Only the newest
    /// reload is shown.
    /// </summary>
    private async Task<List<Group>> Reload(string? key, CancellationToken ct = default)
    {
        // Captured before the await so the check below can tell whether a newer reload started
        // meanwhile.
        int token = ++loadToken;
        List<Person> named;
        List<Group> groups;
        // Grouping and index reads run off the UI thread. Cancellation is not caught here, so it
        // reaches the caller; other errors go to the status line and return an empty list without
        // touching the list box.
        try { (named, groups) = await Task.Run(() => Load(ct)); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            status.Text = "Couldn't read the faces: " + ex.Message;
            return [];
        }
        // A stale or disposed reload still returns its groups to its caller but changes neither
        // the list nor people.
        if (token != loadToken || IsDisposed) return groups;
        people = named;
        // The old position serves as a fallback when the old key is gone; no selection counts as
        // position 0.
        int at = Math.Max(0, list.SelectedIndex);
        list.BeginUpdate();
        list.Items.Clear();
        // The list box mixes heading strings with Group items; a heading is added only when its
        // section has at least one group.
        foreach (var (kind, header) in new[] { (KindPerson, "PEOPLE"), (KindUnnamed, "UNNAMED"), (KindIgnored, "IGNORED") })
        {
            var these = groups.Where(g => g.Kind == kind).ToList();
            if (these.Count == 0) continue;
            list.Items.Add(header);
            foreach (var g in these) list.Items.Add(g);
        }
        list.EndUpdate();
        // A group that is gone hands its place in the list to the one now there.
        var pick = (object?)groups.FirstOrDefault(g => g.Key == key) ?? list.Items.OfType<object>().ElementAtOrDefault(Math.Min(at, list.Items.Count - 1));
        // When nothing can be picked, ShowGroup is called directly so the right pane shows the
        // empty state.
        if (pick != null) list.SelectedItem = pick;
        else ShowGroup();
        return groups;
    }

    /// <summary>
    /// Runs on a worker thread and touches no controls.
    /// </summary>
    private static (List<Person>, List<Group>) Load(CancellationToken ct)
    {
        var index = PhotoIndex.Shared;
        // Build runs before AllFaces, so the faces read afterwards include the suggestions Build
        // stores.
        var (clusters, singles) = FaceGrouping.Build(index, ct);
        var all = index.AllFaces();
        var named = index.People();
        // Each person's ignored faces are left out here; they appear only in the Ignored group.
        var groups = named.Select(p => new Group(p.Name, KindPerson, p.Id,
            // Suggestions first: they are the ones waiting to be checked.
            all.Where(f => f.PersonId == p.Id && f.State != PhotoIndex.StateIgnored).OrderBy(f => f.State).ThenBy(f => f.Path).ToList())).ToList();
        // Clusters come first, then each single face as a group of one; n keeps counting across
        // both, so every unnamed title in one load is distinct.
        int n = 0;
        foreach (var faces in clusters.Select(c => c.Faces).Concat(singles.Select(f => new List<FaceRow> { f })))
            groups.Add(new Group($"Unnamed person {++n}", KindUnnamed, 0, faces));
        // All ignored faces go into one group whoever they belong to, and the group is added only
        // when there is at least one.
        var ignored = all.Where(f => f.State == PhotoIndex.StateIgnored).OrderBy(f => f.Path).ToList();
        if (ignored.Count > 0) groups.Add(new Group("Ignored", KindIgnored, 0, ignored));
        return (named, groups);
    }

    // ---- the list and the selected group ---------------------------------------------

    private void DrawListItem(object? sender, DrawItemEventArgs e)
    {
        // An index of -1 is drawn when the list has no items; there is nothing to paint then.
        if (e.Index < 0) return;
        var g = e.Graphics;
        var item = list.Items[e.Index];
        // Headings are never drawn as selected, even when the list briefly selects one.
        bool selected = (e.State & DrawItemState.Selected) != 0 && item is Group;
        using (var back = new SolidBrush(Theme.Well)) g.FillRectangle(back, e.Bounds);
        var r = Rectangle.FromLTRB(e.Bounds.Left + Dpi.S(this, 10), e.Bounds.Top, e.Bounds.Right - Dpi.S(this, 10), e.Bounds.Bottom);
        const TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
        if (item is not Group group)
        {
            // Headings carry no count and sit at the bottom of their row in dim small text.
            TextRenderer.DrawText(g, (string)item, Theme.SmallSemibold, r, Theme.TextDim, flags | TextFormatFlags.Bottom);
            return;
        }
        if (selected)
        {
            Gfx.HighQuality(g);
            Gfx.FillRound(g, Theme.Surface3, RectangleF.Inflate(e.Bounds, -2, -2), Dpi.S(this, 7f));
        }
        // A person with 10 faces of which 3 are suggested shows "7 + 3 suggested"; any other group
        // shows its plain face count.
        string count = group.Suggested > 0 ? $"{group.Faces.Count - group.Suggested} + {group.Suggested} suggested" : group.Faces.Count.ToString();
        // The count's width is measured so the title stops, with an ellipsis, 8 scaled pixels
        // before the right-aligned count.
        int cw = TextRenderer.MeasureText(g, count, Theme.Small, Size.Empty, flags).Width;
        TextRenderer.DrawText(g, count, Theme.Small, r, group.Suggested > 0 ? Theme.Accent : Theme.TextMuted, flags | TextFormatFlags.Right);
        TextRenderer.DrawText(g, group.Title, group.Kind == KindPerson ? Theme.Semibold : Theme.Body,
            new Rectangle(r.X, r.Y, Math.Max(0, r.Width - cw - Dpi.S(this, 8)), r.Height), selected ? Theme.Text : Theme.TextMuted, flags);
    }

    private void ShowGroup()
    {
        // Section headings can't be selected: the click moves on to the first group below.
        if (list.SelectedItem is string && list.SelectedIndex + 1 < list.Items.Count)
        {
            // Changing the index raises SelectedIndexChanged again, which runs ShowGroup for the
            // group, so this call returns at once.
            list.SelectedIndex++;
            return;
        }
        var group = Current;
        // Handing the grid a new list resets its selection.
        grid.SetFaces(group?.Faces ?? []);
        title.Text = group?.Title ?? "No faces yet";
        // The hint depends on the group kind, and a person's hint mentions suggestions only when
        // there are some.
        info.Text = group switch
        {
            null => "Pick a folder and press Find faces.",
            { Kind: KindPerson } => $"{group.Faces.Count - group.Suggested} confirmed" + (group.Suggested > 0 ? $", {group.Suggested} SUGGESTED: check them and press Confirm suggestions, or select a wrong one and press Not this person." : "."),
            { Kind: KindUnnamed } => group.Faces.Count == 1 ? "1 face; press Name… to name it." : $"{group.Faces.Count} faces that look like the same person; check them and press Name… to name them.",
            _ => $"{group.Faces.Count} ignored faces. Restore brings them back.",
        };
        UpdateActions();
    }

    private void UpdateActions()
    {
        var g = Current;
        // With no group, has is false and person is false.
        bool person = g?.Kind == KindPerson, has = g?.Faces.Count > 0;
        nameBtn.Visible = g?.Kind == KindUnnamed;
        confirmBtn.Visible = rejectBtn.Visible = renameBtn.Visible = forgetBtn.Visible = person;
        // This is also true when no group is selected, but the whole panel is disabled in that
        // case.
        ignoreBtn.Visible = g?.Kind != KindIgnored;
        restoreBtn.Visible = g?.Kind == KindIgnored;
        nameBtn.Enabled = ignoreBtn.Enabled = restoreBtn.Enabled = has;
        // With a selection, only suggested faces among the selected ones enable Confirm; without
        // one, any suggestion in the group does.
        confirmBtn.Enabled = Targets().Any(IsSuggested);
        rejectBtn.Enabled = person && grid.Selected.Count > 0;
        // Disabling the panel covers every button at once while busy or while nothing is selected.
        actions.Enabled = !busy && g != null;
    }

    // ---- actions -------------------------------------------------------------------

    /// <summary>Runs one change on the index, then regroups keeping the same group selected.</summary>
    private void Change(Action<PhotoIndex> change, string? key = null)
    {
        // A failed change is reported, but the reload still runs so the list shows what the index
        // now holds.
        try { change(PhotoIndex.Shared); }
        catch (Exception ex) { MessageDialog.Error(FindForm(), "Couldn't save the change", ex.Message); }
        // Without an explicit key the current group's key is kept; naming and merging pass the
        // target person's key so the list jumps to that person.
        _ = Reload(key ?? Current?.Key);
    }

    private void NameFaces()
    {
        // Captured before the dialog opens, so the faces named are the ones that were selected
        // when the button was pressed.
        var faces = Targets();
        string? name = NameDialog.Ask(FindForm()!, "Who is this?",
            $"The {(grid.Selected.Count > 0 ? "selected" : "group's")} {faces.Count} face{(faces.Count == 1 ? "" : "s")} get this name. Use a name you've used before to add them to that person.",
            "", people.Select(p => p.Name));
        if (name == null) return;
        // The name is resolved to a person id first so the reload can select that person
        // afterwards.
        var person = PhotoIndex.Shared.PersonNamed(name);
        Change(i => i.Assign(Ids(faces), person.Id), "p" + person.Id);
    }

    private void RenamePerson()
    {
        var g = Current!;
        string? name = NameDialog.Ask(FindForm()!, "Rename " + g.Title,
            "The new name is used everywhere. Renaming to a name that already exists merges the two people.",
            g.Title, people.Where(p => p.Id != g.PersonId).Select(p => p.Name), "Rename");
        // A cancelled dialog or an unchanged name, compared case-sensitively, does nothing; a
        // change of case alone still goes to Rename.
        if (name == null || name == g.Title) return;
        // Another person whose name matches ignoring case means the rename merges, so the user
        // confirms first.
        var other = people.FirstOrDefault(p => p.Id != g.PersonId && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (other != null && !MessageDialog.Confirm(FindForm(), "Merge with " + other.Name + "?",
                $"{other.Name} already exists. {g.Title}'s faces become {other.Name}'s, and {g.Title} is removed.", "Merge"))
            return;
        // When merging, the selection follows the surviving person's key.
        Change(i => i.Rename(g.PersonId, name), "p" + (other?.Id ?? g.PersonId));
    }

    private void ForgetPerson()
    {
        var g = Current!;
        if (!MessageDialog.Confirm(FindForm(), "Forget " + g.Title + "?",
                $"The name is removed and {g.Title}'s faces go back to the unnamed groups. Tags already written into photos aren't changed.",
                "Forget name", danger: true))
            return;
        // The deleted person's key no longer matches, so Reload falls back to the same position in
        // the list.
        Change(i => i.DeletePerson(g.PersonId));
    }

    /// <summary>Opens the photos of the group the face is in, starting at that face's photo.</summary>
    private void OpenPhotos(FaceRow face)
    {
        // Paths are made unique ignoring case, so a photo with several faces in the group opens
        // once; with no group only this face's photo is shown.
        var paths = (Current?.Faces ?? [face]).Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // FindIndex returns -1 when nothing matches, and Math.Max turns that into the first photo.
        PhotoViewer.Show(FindForm()!, paths, Math.Max(0, paths.FindIndex(p => string.Equals(p, face.Path, StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>Writes the confirmed names into each photo's keywords; names a photo already holds are left out.</summary>
    private async void AddNamesToTags()
    {
        // Maps each photo path to the confirmed names to write into it; with no entries there is
        // nothing to do.
        var map = PhotoIndex.Shared.ConfirmedNamesByPhoto();
        if (map.Count == 0)
        {
            MessageDialog.Info(FindForm(), "No names to write", "No photo has a confirmed name yet. Name some faces first.");
            return;
        }
        SetBusy(true);
        using var source = cts = new CancellationTokenSource();
        var ct = source.Token;
        // Read on the UI thread before the worker starts.
        bool keepModified = settings.PreserveModifiedTime;
        // Reported before each photo, so 25 of 100 shows a bar at 0.25 while photo 26 is written.
        var progress = new Progress<int>(n => { bar.Value = (double)n / map.Count; status.Text = $"Writing names… {n:N0} of {map.Count:N0}"; });
        // The worker increments these counters and they are read only after the await.
        int photos = 0, names = 0, already = 0, readOnly = 0, failed = 0;
        await Task.Run(() =>
        {
            // The log may be null, so every write to it uses ?. and writing works without a log.
            using var log = RunLog.TryDaily("People");
            int done = 0;
            foreach (var (path, who) in map)
            {
                // Cancellation is checked between photos; a photo already being written finishes.
                if (ct.IsCancellationRequested) break;
                ((IProgress<int>)progress).Report(done++);
                // Files whose type can't take tags are counted and skipped without being opened.
                if (!MediaTypes.CanWriteTags(path)) { readOnly++; continue; }
                try
                {
                    var added = TagIO.AddKeywords(path, who, keepModified);
                    // AddKeywords returns only the names it actually added, so an empty result
                    // means the photo already had all of them.
                    if (added.Count == 0) { already++; continue; }
                    // Touched is called only for files that were changed.
                    PhotoIndex.Shared.Touched(path);
                    photos++;
                    names += added.Count;
                    log?.Write("TAGS", path + "  (+" + string.Join(", ", added) + ")");
                }
                catch (Exception ex)
                {
                    // One failed file is counted and logged, and the loop goes on to the next
                    // photo.
                    failed++;
                    log?.Write("ERROR", path + ": " + ex.Message);
                }
            }
        });
        cts = null;
        SetBusy(false);
        // The token is checked after the loop, so a cancel shows "Cancelled." next to the partial
        // counts.
        status.Text = ct.IsCancellationRequested ? "Cancelled." : "";
        string text = $"Added {names:N0} name{(names == 1 ? "" : "s")} to {photos:N0} photo{(photos == 1 ? "" : "s")}."
            + (already > 0 ? $" {already:N0} already had their names." : "")
            + (readOnly > 0 ? $" {readOnly:N0} can't be tagged (only JPEG and TIFF can)." : "")
            + (failed > 0 ? $" {failed:N0} couldn't be written; see the log." : "");
        // Any failure turns the summary into an error dialog; the counts of what was written are
        // still shown.
        if (failed > 0) MessageDialog.Error(FindForm(), "Names written, with errors", text);
        else MessageDialog.Success(FindForm(), "Names written", text);
    }

    /// <summary>
    /// Face thumbnails in a scrolling grid: click, Ctrl-click, Shift-click, drag a box, Ctrl+A.
    /// Suggested faces carry a SUGGESTED badge.
    /// </summary>
    private sealed class FaceGrid : Control
    {
        /// <summary>
        /// The scroll value is in content pixels; tiles are drawn shifted up by it.
        /// </summary>
        private readonly VScrollBar scroll = new() { Dock = DockStyle.Right };
        /// <summary>
        /// Thumbnails cached by face id; a null entry marks a face with no usable thumbnail, so it
        /// isn't fetched again.
        /// </summary>
        private readonly Dictionary<long, Image?> thumbs = new();
        private List<FaceRow> faces = [];
        /// <summary>
        /// Holds indexes into faces, not face ids, so it must be cleared whenever faces is
        /// replaced.
        /// </summary>
        private readonly HashSet<int> selected = new();
        /// <summary>
        /// The selection taken at a Ctrl mouse-down; a rubber band adds to it instead of replacing
        /// it.
        /// </summary>
        private HashSet<int> before = new();
        /// <summary>
        /// Last plain- or Ctrl-clicked index, where Shift ranges start; -1 when none.
        /// </summary>
        private int anchor = -1;
        /// <summary>
        /// Mouse-down point in content coordinates, with the scroll offset added, so a drag stays
        /// right while scrolling.
        /// </summary>
        private Point down;
        /// <summary>
        /// Rubber band in content coordinates; null unless a drag has passed the threshold.
        /// </summary>
        private Rectangle? band;

        public event EventHandler? SelectionChanged;
        public event EventHandler<FaceRow>? Opened;

        public FaceGrid()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            BackColor = Theme.Well;
            Margin = new Padding(0);
            Controls.Add(scroll);
            scroll.ValueChanged += (_, _) => Invalidate();
        }

        /// <summary>
        /// Built anew on each call, in tile order.
        /// </summary>
        public IReadOnlyList<FaceRow> Selected => selected.OrderBy(i => i).Select(i => faces[i]).ToList();

        public void SetFaces(List<FaceRow> list)
        {
            // Thumbnails of faces that are in the new list stay cached, so switching between
            // groups that share faces doesn't decode them again.
            var keep = list.Select(f => f.Id).ToHashSet();
            foreach (var id in thumbs.Keys.Where(id => !keep.Contains(id)).ToList())
            {
                thumbs[id]?.Dispose();
                thumbs.Remove(id);
            }
            faces = list;
            selected.Clear();
            anchor = -1;
            scroll.Value = 0;
            Relayout();
            // Raised even though no click happened, so the page updates its buttons for the new
            // group.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 112 pixels at 100% scaling; each tile is 10 pixels smaller, which leaves the gap.
        /// </summary>
        private int Cell => Dpi.S(this, 112);
        /// <summary>
        /// For example a width of 600 with a 17-pixel scroll bar gives 583 / 112 = 5 columns, and
        /// at least one.
        /// </summary>
        private int Columns => Math.Max(1, (Width - scroll.Width) / Cell);

        /// <summary>
        /// With 5 columns, face 7 sits at column 2, row 1: x 224, y 112 minus the scroll offset.
        /// </summary>
        private Rectangle Tile(int i) => new(i % Columns * Cell, i / Columns * Cell - scroll.Value, Cell - Dpi.S(this, 10), Cell - Dpi.S(this, 10));

        private void Relayout()
        {
            // Rows round up: 11 faces in 5 columns make 3 rows, so 336 pixels of content.
            int content = (faces.Count + Columns - 1) / Columns * Cell;
            scroll.Visible = content > Height;
            scroll.Maximum = Math.Max(0, content);
            scroll.LargeChange = Math.Max(1, Height);
            scroll.SmallChange = Cell / 2;
            // Keeps the offset within the new content after a resize or a shorter list.
            scroll.Value = Math.Min(scroll.Value, Math.Max(0, content - Height));
            Invalidate();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The highest value a user can reach on a scroll bar is Maximum − LargeChange + 1.
            int max = Math.Max(0, scroll.Maximum - scroll.LargeChange + 1);
            // One 120-unit wheel notch scrolls half a cell, 56 pixels at 100% scaling; integer
            // division makes a smaller delta scroll nothing.
            scroll.Value = Math.Clamp(scroll.Value - e.Delta / 120 * Cell / 2, 0, max);
        }

        private int Hit(Point p)
        {
            // Hit-tests in screen coordinates; a point in the gap between tiles returns -1.
            for (int i = 0; i < faces.Count; i++) if (Tile(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Takes focus so Ctrl+A reaches OnKeyDown.
            Focus();
            if (e.Button != MouseButtons.Left) return;
            down = new Point(e.X, e.Y + scroll.Value);
            int hit = Hit(e.Location);
            bool ctrl = ModifierKeys.HasFlag(Keys.Control), shift = ModifierKeys.HasFlag(Keys.Shift);
            if (hit >= 0 && shift && anchor >= 0)
            {
                // Shift alone replaces the selection with the range; Ctrl+Shift adds the range.
                // The anchor stays put so ranges can be redrawn from it.
                if (!ctrl) selected.Clear();
                for (int i = Math.Min(anchor, hit); i <= Math.Max(anchor, hit); i++) selected.Add(i);
            }
            else if (hit >= 0 && ctrl) { if (!selected.Remove(hit)) selected.Add(hit); anchor = hit; }
            else if (hit >= 0) { if (!selected.Contains(hit)) { selected.Clear(); selected.Add(hit); } anchor = hit; }
            else if (!ctrl) selected.Clear();
            before = ctrl ? new HashSet<int>(selected) : new HashSet<int>();
            Changed();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Button != MouseButtons.Left) return;
            var at = new Point(e.X, e.Y + scroll.Value);
            // The band starts only after the pointer moves 6 scaled pixels (horizontal plus
            // vertical) from the mouse-down point.
            if (band == null && Math.Abs(at.X - down.X) + Math.Abs(at.Y - down.Y) < Dpi.S(this, 6)) return;
            band = Rectangle.FromLTRB(Math.Min(at.X, down.X), Math.Min(at.Y, down.Y), Math.Max(at.X, down.X), Math.Max(at.Y, down.Y));
            // Recomputed from the snapshot on every move, so shrinking the band deselects faces it
            // no longer touches.
            selected.Clear();
            selected.UnionWith(before);
            var onScreen = band.Value;
            // Tiles are in screen coordinates, so the band is shifted back by the scroll offset
            // before testing.
            onScreen.Offset(0, -scroll.Value);
            for (int i = 0; i < faces.Count; i++) if (Tile(i).IntersectsWith(onScreen)) selected.Add(i);
            Changed();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A plain click on a face that was part of a selection narrows it to that face.
            int hit = Hit(e.Location);
            if (band == null && hit >= 0 && ModifierKeys == Keys.None && selected.Count > 1) { selected.Clear(); selected.Add(hit); Changed(); }
            band = null;
            Invalidate();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int hit = Hit(e.Location);
            if (hit >= 0) Opened?.Invoke(this, faces[hit]);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode != Keys.A || !e.Control) return;
            // Ctrl+A adds every face; the anchor is left unchanged.
            selected.UnionWith(Enumerable.Range(0, faces.Count));
            Changed();
        }

        private void Changed()
        {
            Invalidate();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private Image? Thumb(FaceRow f)
        {
            // Decoded lazily from paint, so only tiles that have been on screen cost a decode.
            if (thumbs.TryGetValue(f.Id, out var img)) return img;
            try
            {
                var bytes = PhotoIndex.Shared.FaceThumb(f.Id);
                if (bytes != null)
                {
                    using var ms = new MemoryStream(bytes);
                    using var decoded = Image.FromStream(ms);
                    // The decoded image is copied into a new Bitmap so the stream and the decoded
                    // image can be disposed, since a GDI+ image loaded from a stream needs that
                    // stream to stay open.
                    img = new Bitmap(decoded);
                }
            }
            catch { img = null; }   // a thumb that won't decode shows as an empty tile
            // The null result is cached as well.
            return thumbs[f.Id] = img;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            Gfx.HighQuality(g);
            if (faces.Count == 0)
            {
                TextRenderer.DrawText(g, "No faces here.", Theme.Body, ClientRectangle, Theme.TextDim,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            float rad = Dpi.S(this, 8f);
            for (int i = 0; i < faces.Count; i++)
            {
                var r = Tile(i);
                // Tiles outside the visible height are skipped, which also avoids decoding their
                // thumbnails.
                if (r.Bottom < 0 || r.Top > Height) continue;
                using (var clip = Gfx.Round(r, rad))
                {
                    var img = Thumb(faces[i]);
                    // Clipping to the rounded shape rounds the corners of both the image and the
                    // SUGGESTED strip.
                    g.SetClip(clip);
                    if (img != null) g.DrawImage(img, r);
                    else Gfx.FillRound(g, Theme.Surface2, r, rad);
                    if (IsSuggested(faces[i]))
                    {
                        var strip = new Rectangle(r.X, r.Bottom - Dpi.S(this, 20), r.Width, Dpi.S(this, 20));
                        using (var b = new SolidBrush(Color.FromArgb(200, Theme.Accent2))) g.FillRectangle(b, strip);
                        TextRenderer.DrawText(g, "SUGGESTED", Theme.SmallSemibold, strip, Color.White,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    }
                    g.ResetClip();
                }
                if (selected.Contains(i))
                    Gfx.StrokeRound(g, Theme.Accent, RectangleF.Inflate(r, 1.5f, 1.5f), rad + 1.5f, Dpi.S(this, 3f));
            }
            if (band is { } bandRect)
            {
                // The band is kept in content coordinates and converted to screen coordinates only
                // for drawing.
                bandRect.Offset(0, -scroll.Value);
                using var fill = new SolidBrush(Color.FromArgb(50, Theme.Accent));
                using var pen = new Pen(Theme.Accent);
                g.FillRectangle(fill, bandRect);
                g.DrawRectangle(pen, bandRect);
            }
        }
    }
}
