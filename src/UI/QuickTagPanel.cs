/*
 * A card that shows the tags of one selected photo file and lets the user edit them and write them
 * back. Show switches to another file, first offering to save pending edits. It then starts a
 * background read, whose result is applied only if no newer Show or save has bumped loadToken in
 * the meantime. Populate fills the editors with the populating flag set so that Changed ignores
 * its updates. Changed recomputes validation, dirty state and button states from Changes, which
 * diffs the editors against the loaded tags. SaveAsync writes that diff off the UI thread, then
 * rereads the file so the editors show what was stored.
 */
using System.Globalization;
using SortMyPics.Core;

namespace SortMyPics.UI;

/// <summary>The in-app tag editor — one card that follows the selection and is its own full editor.</summary>
internal sealed class QuickTagPanel : Card
{
    private readonly AppSettings settings;
    private readonly Label nameLabel;
    private readonly WrapLabel infoLabel, noteLabel;
    private readonly InputBox date, title, subject, keywords, comment, author, gps;
    private readonly StarRating rating;
    private readonly ToggleSwitch preserve;
    private readonly ModernButton saveButton, revertButton;
    private readonly TableLayoutPanel fields;
    /// <summary>
    /// loaded is null while a read or save is in progress, which keeps Dirty false; loadToken rises
    /// with each load so that late results from earlier loads can be recognised and dropped.
    /// </summary>
    private string? path;
    private PhotoTags? loaded;
    private bool populating;
    private int loadToken;

    public event EventHandler<string>? Saved;

    public QuickTagPanel(AppSettings settings) : base("Tags", false)
    {
        this.settings = settings;
        Margin = new Padding(0);

        nameLabel = Add(new Label { AutoSize = false, Dock = DockStyle.Top, Height = 24, AutoEllipsis = true,
            Font = Theme.Semibold, ForeColor = Theme.Text, Margin = new Padding(0), UseMnemonic = false });
        infoLabel = Add(new WrapLabel("") { Margin = new Padding(0, 2, 0, 8) });

        fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0) };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        date = Row("Date taken", new InputBox("YYYY-MM-DD HH:MM:SS"));
        title = Row("Title", new InputBox(""));
        subject = Row("Subject", new InputBox(""));
        keywords = Row("Tags", new InputBox("family; beach; 2023"));
        comment = Row("Comments", new InputBox(""));
        rating = Row("Rating", new StarRating());
        author = Row("Author", new InputBox(""));
        gps = Row("Location", new InputBox("45.4215, -75.6972"));
        var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = new Padding(0) };
        scroller.Controls.Add(fields);
        fields.Dock = DockStyle.Top;
        Add(scroller, SizeType.Percent, 100);

        noteLabel = Add(new WrapLabel("") { Margin = new Padding(0, 6, 0, 0) });
        preserve = Add(new ToggleSwitch("Keep the file's modified date", settings.PreserveModifiedTime) { Margin = new Padding(0, 6, 0, 4) });
        saveButton = new ModernButton("Save tags", ButtonKind.Primary, Glyph.Save);
        revertButton = new ModernButton("Revert", ButtonKind.Ghost, Glyph.Undo);
        Add(UiFactory.Flow(saveButton, revertButton)).Padding = new Padding(0, 6, 0, 0);

        // All seven text editors and the rating send their edits through Changed; the toggle
        // instead writes straight to the settings.
        foreach (var box in new[] { date, title, subject, keywords, comment, author, gps })
            box.Box.TextChanged += (_, _) => Changed();
        rating.ValueChanged += (_, _) => Changed();
        preserve.CheckedChanged += (_, _) => settings.PreserveModifiedTime = preserve.Checked;
        saveButton.Click += (_, _) => _ = SaveAsync();
        // Revert refills the editors from the tags already read and does not reread the file;
        // while a read is pending, loaded is null, so it clears and disables the editors.
        revertButton.Click += (_, _) => Populate(loaded);

        Show(null);
    }

    private T Row<T>(string label, T editor) where T : Control
    {
        // RowCount++ yields the old count, so the first row is 0 and each call appends a label in
        // column 0 and its editor in column 1.
        int row = fields.RowCount++;
        fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        fields.Controls.Add(new Label
        {
            Text = label, AutoSize = true, ForeColor = Theme.TextMuted, Font = Theme.Small,
            Margin = new Padding(0, 10, 10, 0), UseMnemonic = false
        }, 0, row);
        editor.Dock = DockStyle.Top;
        editor.Margin = new Padding(0, 3, 0, 3);
        fields.Controls.Add(editor, 1, row);
        return editor;
    }

    public bool Dirty => loaded is not null && Changes().Count > 0;
    public string? CurrentPath => path;

    /// <summary>Shows a different file. Offers to save unsaved changes first.</summary>
    public bool Show(string? newPath)
    {
        // Reselecting the same path (ignoring case) does nothing and keeps any unsaved edits.
        if (newPath is not null && path is not null && string.Equals(newPath, path, StringComparison.OrdinalIgnoreCase))
            return true;

        // The prompt appears only if the file still exists; declining discards the edits. A failed
        // write returns false and leaves the current file shown.
        if (Dirty && path is not null && File.Exists(path) &&
            MessageDialog.Confirm(FindForm(), "Save tag changes?",
                $"You changed the tags of {Path.GetFileName(path)}. Save them before moving on?", "Save", false))
        {
            // Unlike SaveAsync, this write runs synchronously on the UI thread.
            try { Write(path, Changes()); }
            catch (Exception ex) { MessageDialog.Error(FindForm(), "Couldn't save the tags", ex.Message); return false; }
        }

        path = newPath;
        loaded = null;
        // Bumping the token before the read makes any earlier LoadAsync still in flight discard
        // its result at the token check.
        int token = ++loadToken;
        Populate(null);
        if (newPath is null) { nameLabel.Text = ""; infoLabel.Text = "Select a photo to see and edit its tags."; return true; }

        nameLabel.Text = Path.GetFileName(newPath);
        infoLabel.Text = "Reading tags…";
        _ = LoadAsync(newPath, token);
        return true;
    }

    private async Task LoadAsync(string file, int token)
    {
        PhotoTags tags;
        // A read that throws becomes a PhotoTags carrying Error, which Populate shows in red as a
        // note.
        try { tags = await Task.Run(() => TagIO.Read(file)); }
        catch (Exception ex) { tags = new PhotoTags { Error = ex.Message }; }
        // Bail out if a newer Show or save has started its own load, or if the panel has been
        // disposed.
        if (token != loadToken || IsDisposed) return;

        loaded = tags;
        string size = File.Exists(file) ? FileOps.FormatSize(new FileInfo(file).Length) : "";
        // Produces the dimensions and size on the first line, as in "4000×3000  ·  " followed by
        // the size, then the folder on the second line; the dimension part is left out when Width
        // is 0.
        infoLabel.Text = (tags.Width > 0 ? $"{tags.Width}×{tags.Height}  ·  " : "") + size + "\n" + Path.GetDirectoryName(file);
        Populate(tags);
    }

    private void Populate(PhotoTags? t)
    {
        populating = true;
        // The display format matches the first entry of DateFormats, so ParseDate reads back what
        // is shown.
        date.Text = t?.DateTaken is { } dt ? dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "";
        title.Text = t?.Title ?? "";
        subject.Text = t?.Subject ?? "";
        keywords.Text = t?.Keywords ?? "";
        comment.Text = t?.Comment ?? "";
        author.Text = t?.Author ?? "";
        gps.Text = t is null ? "" : TagIO.FormatGps(t.Latitude, t.Longitude);
        rating.Value = t?.Rating ?? 0;
        rating.Mixed = false;

        // Editors are enabled only for loaded, writable tags; a null argument (reading, or nothing
        // selected) disables them all.
        bool writable = t is not null && t.Writable;
        foreach (Control box in new Control[] { date, title, subject, keywords, comment, author, gps, rating })
            box.Enabled = writable;

        noteLabel.Text = t is null ? ""
            : t.Error is not null ? "Couldn't read the tags: " + t.Error
            : !writable ? "Only JPEG and TIFF photos can be tagged. This one can only be viewed."
            : "";
        noteLabel.ForeColor = t?.Error is not null ? Theme.Danger : Theme.TextMuted;
        populating = false;
        // Run once after populating is cleared, to refresh validation and the buttons for the new
        // values.
        Changed();
    }

    private void Changed()
    {
        if (populating) return;
        // Empty date or location text is valid and means "clear"; only non-empty text that fails
        // to parse is marked as an error.
        date.Error = date.Text.Trim().Length > 0 && ParseDate(date.Text) is null;
        gps.Error = gps.Text.Trim().Length > 0 && !TagIO.TryParseGps(gps.Text.Trim(), out _, out _);
        bool dirty = Dirty;
        saveButton.Enabled = dirty && !date.Error && !gps.Error;
        revertButton.Enabled = dirty;
        Badge = dirty ? "unsaved changes" : null;
    }

    /// <summary>
    /// Matches exactly against DateFormats with the invariant culture; for example, "2023:07:14
    /// 09:30:00" parses through the colon format, while "14/07/2023" gives null.
    /// </summary>
    internal static DateTime? ParseDate(string text)
        => DateTime.TryParseExact(text.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : null;

    private Dictionary<TagField, object?> Changes()
    {
        var changes = new Dictionary<TagField, object?>();
        // Both sides are trimmed, so edits that only add or remove surrounding whitespace are not
        // changes, and the trimmed text is the value written.
        void CompareText(TagField f, InputBox box, string old) { if (box.Text.Trim() != old.Trim()) changes[f] = box.Text.Trim(); }

        var t = loaded;
        // Unloaded or read-only files report no changes, so Dirty stays false for them.
        if (t is null || !t.Writable) return changes;

        var wantedDate = date.Text.Trim().Length == 0 ? null : ParseDate(date.Text);
        if (wantedDate != t.DateTaken)
        {
            // Empty clears a wrong date; a date we couldn't parse is left alone rather than blanked.
            if (date.Text.Trim().Length == 0 || wantedDate is not null) changes[TagField.DateTaken] = wantedDate;
        }
        CompareText(TagField.Title, title, t.Title);
        CompareText(TagField.Subject, subject, t.Subject);
        CompareText(TagField.Keywords, keywords, t.Keywords);
        CompareText(TagField.Comment, comment, t.Comment);
        CompareText(TagField.Author, author, t.Author);
        if (rating.Value != t.Rating) changes[TagField.Rating] = rating.Value;

        // Location is compared as text against the formatted stored coordinates. Empty text maps
        // to null, and Changed keeps Save disabled while the text does not parse.
        string oldGps = TagIO.FormatGps(t.Latitude, t.Longitude);
        if (gps.Text.Trim() != oldGps.Trim())
        {
            changes[TagField.Gps] = gps.Text.Trim().Length == 0 ? null
                : TagIO.TryParseGps(gps.Text.Trim(), out double lat, out double lon) ? (object)(lat, lon) : null;
        }
        return changes;
    }

    private async Task SaveAsync()
    {
        if (path is null) return;
        var changes = Changes();
        if (changes.Count == 0) return;
        // The path is captured because the user may select another photo while the write is
        // awaited.
        string file = path;

        // Blocked during the write so a second click cannot start an overlapping save; Changed
        // re-enables it on failure. The panel isn't dirty while the write runs, so moving to another
        // photo can't write the same file again from Show.
        saveButton.Enabled = false;
        // Clearing loaded makes Dirty false during the write; before is restored on failure only
        // if the same file is still shown.
        var before = loaded;
        loaded = null;
        try { await Task.Run(() => Write(file, changes)); }
        catch (Exception ex) { if (file == path) loaded = before; MessageDialog.Error(FindForm(), "Couldn't save the tags", ex.Message); Changed(); return; }

        // If the user moved to another photo, that file's own load is already running and nothing
        // more is done here.
        if (file != path) return;   // they moved to another photo while it saved
        loaded = null;
        // A fresh token and reread refresh the editors to the stored values, which also clears the
        // dirty state.
        int token = ++loadToken;
        await LoadAsync(file, token);
        // Another photo is shown now, or the reload failed and says so.
        if (token != loadToken || loaded?.Error is not null) return;
        noteLabel.Text = "Saved.";
        noteLabel.ForeColor = Theme.Success;
    }

    /// <summary>
    /// Called from SaveAsync on a pool thread and from Show on the UI thread. Saved is raised
    /// through BeginInvoke so its handlers run on the UI thread.
    /// </summary>
    private void Write(string file, Dictionary<TagField, object?> changes)
    {
        TagIO.Write(file, changes, preserve.Checked);
        PhotoIndex.Shared.Touched(file);
        using var log = RunLog.TryDaily("Editor");
        // Logs the file path followed by the changed field names in parentheses, such as "(Title,
        // Rating)"; nothing is logged when TryDaily returns null.
        log?.Write("TAGS", file + "  (" + string.Join(", ", changes.Keys) + ")");
        BeginInvoke(() => Saved?.Invoke(this, file));
    }

    /// <summary>Formats you are likely to type. "YYYY-MM-DD HH:MM:SS" is what the fields in this app write.</summary>
    private static readonly string[] DateFormats =
    {
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
        "yyyy:MM:dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd"
    };
}
