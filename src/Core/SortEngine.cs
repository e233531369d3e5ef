using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SortMyPics.Core;

/// <summary>Sorts one folder of photos and videos into another.</summary>
///
/// <remarks>
/// The engine owns no UI and no logging policy. It calls <c>emit</c> for every file it handles and
/// writes a running log if one is supplied; the caller decides how to show those.
///
/// <para>
/// Moving: every file is moved into the tree given by <c>FolderPattern</c>.
/// </para>
///
/// <para>
/// Anything already living under the destination is not moved again and not reported as a duplicate;
/// it is indexed first, so a second run recognises what an earlier run already sorted.
/// </para>
/// </remarks>
public sealed class SortEngine
{
    private readonly SortOptions o;
    private readonly RunLog? log;
    private readonly Action<SortEvent> emit;
    private readonly DuplicateIndex index = new();
    private readonly string src, dest, untagged, dupDir, shotsDir, tagRoot;
    /// <summary>
    /// Every target path handed out in this run, so two files never get the same name; in a preview
    /// nothing lands on disk, so this set alone keeps the planned names apart.
    /// </summary>
    private readonly HashSet<string> reserved = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> excluded = new();
    /// <summary>
    /// Files that had folder tags to add but aren't JPEG or TIFF; reported once at the end rather
    /// than per file.
    /// </summary>
    private int notTaggable;

    /// <summary>Files moved or copied by the run so far.</summary>
    public UndoJournal Journal { get; }
    public SortCounters Counters { get; } = new();
    public string SourceRoot => src;
    public string DestinationRoot => dest;

    public SortEngine(SortOptions options, RunLog? log, Action<SortEvent> emit)
    {
        o = options;
        this.log = log;
        this.emit = emit;
        src = PathUtil.Normalize(o.Source);
        dest = PathUtil.Normalize(o.Destination);
        untagged = Path.Combine(dest, "Untagged");
        dupDir = Path.Combine(dest, "Duplicates");
        shotsDir = Path.Combine(dest, "Screenshots");
        // Folder tags are taken relative to this root; with no tag root set, the source's own
        // subfolder names become the tags.
        tagRoot = string.IsNullOrWhiteSpace(o.FolderTagRoot) ? src : PathUtil.Normalize(o.FolderTagRoot);
        Journal = new UndoJournal
        {
            Started = DateTime.Now,
            Copy = o.Mode == TransferMode.Copy,
            Source = src,
            Destination = dest
        };
    }

    /// <summary>Says what is wrong with <paramref name="o"/>, or returns null if nothing is.</summary>
    public static string? Validate(SortOptions o, bool explicitFiles = false)
    {
        if (string.IsNullOrWhiteSpace(o.Source)) return "Choose a source folder.";
        if (string.IsNullOrWhiteSpace(o.Destination)) return "Choose a destination folder.";
        string s, d;
        try { s = PathUtil.Normalize(o.Source); d = PathUtil.Normalize(o.Destination); }
        catch (Exception e) { return "That folder path isn't valid: " + e.Message; }
        if (!Directory.Exists(s)) return "The source folder doesn't exist:\n" + s;
        var driveRoot = Path.GetPathRoot(d);
        if (string.IsNullOrEmpty(driveRoot) || !Directory.Exists(driveRoot))
            return "The destination drive isn't available:\n" + driveRoot;
        // A run given explicit files may target its own source folder, because it never scans the
        // source and so can't pick up what it sorted.
        if (!explicitFiles && string.Equals(s, d, StringComparison.OrdinalIgnoreCase))
            return "The source and destination are the same folder.\n\n" +
                   "Pick a different destination, such as a \"Sorted\" folder inside the source. " +
                   "Files already in the destination are never re-sorted.";
        if (!o.IncludePhotos && !o.IncludeRaw && !o.IncludeVideos)
            return "Turn on at least one file type (Photos, RAW or Videos).";
        return null;
    }

    /// <summary>Runs the sort. Returns <c>false</c> if it was cancelled.</summary>
    public bool Run(CancellationToken ct, IReadOnlyList<string>? explicitFiles = null)
    {
        try
        {
            // Prepare must come before indexing and scanning: it fills the exclusion list that
            // Scan and the empty-folder cleanup rely on.
            Prepare(explicitFiles != null);
            // The destination is indexed before any file is processed, so files sorted by earlier
            // runs count as originals rather than as new duplicates.
            IndexDestination(ct, explicitFiles);
            var files = explicitFiles != null
                ? explicitFiles.Select(p => new FileInfo(p))
                               .Where(f => f.Exists && !CloudFiles.Skips(f.Attributes)).ToList()
                : Scan(ct);
            Counters.Total = files.Count;
            Counters.Phase = o.Preview ? "Previewing" : (o.Mode == TransferMode.Move ? "Moving" : "Copying");
            Info($"{files.Count:N0} file{(files.Count == 1 ? "" : "s")} to process.");
            // Say it before the first download, so nobody has to notice a heap of downloads after the fact.
            var online = CloudFiles.Enabled ? files.Count(x => CloudFiles.IsOnlineOnly(x.Attributes)) : 0;
            if (online > 0) Info($"{online:N0} of them {(online == 1 ? "is" : "are")} online-only in OneDrive. " +
                                 "Each is downloaded while it's read, then set back to online-only.");
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                Process(f, ct);
                Counters.Processed++;
            }
            // Empty-folder removal only runs after a real move of a scanned source; a copy or a
            // preview leaves every folder full, and explicit files don't cover a whole tree.
            if (o.DeleteEmptyFolders && o.Mode == TransferMode.Move && !o.Preview && explicitFiles == null)
            {
                Counters.Phase = "Removing empty folders";
                // IsExcluded keeps destination folders inside the source from being removed even
                // when they are empty.
                var removed = FileOps.RemoveEmptyDirectories(src, IsExcluded);
                if (removed > 0) Info($"Removed {removed:N0} empty folder{(removed == 1 ? "" : "s")} from the source.");
            }
            if (notTaggable > 0)
                Info($"{notTaggable:N0} file{(notTaggable == 1 ? " was" : "s were")} sorted without folder tags: " +
                     "only JPEG and TIFF files can be tagged.");
            if (online > 0)
            {
                var pending = CloudFiles.PendingCount;
                if (pending > 0)
                    Info($"OneDrive is still freeing {pending:N0} downloaded file{(pending == 1 ? "" : "s")}. " +
                         "That finishes on its own, even if you close SortMyPics.");
            }
            Counters.Phase = o.Preview ? "Preview complete" : "Done";
            return true;
        }
        catch (OperationCanceledException)
        {
            Counters.Phase = "Cancelled";
            Emit(SortStatus.Warning, "", null, "Cancelled. Files already processed stay where they were put.");
            return false;
        }
        finally
        {
            Counters.Current = null;
            // A preview moves nothing, so saving an empty journal would erase what the last
            // real run could undo.
            if (!o.Preview && Journal.Entries.Count > 0)
            {
                try { Journal.Save(); }
                catch (Exception e) { Emit(SortStatus.Warning, "", null, $"Couldn't save undo history: {e.Message}"); }
            }
        }
    }

    // ------------------------------------------------------------------
    // Setup
    // ------------------------------------------------------------------

    private void Prepare(bool explicitFiles)
    {
        Counters.Phase = "Preparing";
        // Destination subfolders are excluded from the source scan as well as from deletion,
        // so a second run can't sort them again.
        foreach (var f in new[] { dest, untagged, dupDir, shotsDir })
            if (!PathUtil.IsSameOrUnder(src, f)) excluded.Add(f);
        log?.Write("START", (o.Preview ? "PREVIEW " : "") + $"{o.Mode} {src}  ->  {dest}");
        log?.Write("OPTIONS", $"folders='{o.FolderPattern}' rename='{o.RenamePattern}' subfolders={o.IncludeSubfolders} " +
            $"photos={o.IncludePhotos} raw={o.IncludeRaw} videos={o.IncludeVideos} nameDate={o.UseFileNameDate} " +
            $"modifiedDate={o.UseFileModifiedDate} duplicates={o.Duplicates} sidecars={o.MoveSidecars} " +
            $"screenshots={o.ScreenshotsToFolder} folderTags={o.TagWithFolders} " +
            $"minSize={o.MinSizeBytes} minYear={o.MinYear}");
        if (o.Preview) Info("Preview only. Nothing will be moved or copied.");
        if (!explicitFiles && PathUtil.IsSameOrUnder(dest, src))
            Info("The destination is inside the source. It will be skipped, so sorted files are never re-sorted.");
        if (!o.Preview) Directory.CreateDirectory(dest);
    }

    private bool IsExcluded(string dir) => excluded.Any(x => PathUtil.IsSameOrUnder(dir, x));

    /// <summary>
    /// Indexes what is already in the destination so a rerun recognises it
    /// and so a new copy is checked against the copies made earlier in the same run.
    /// </summary>
    private void IndexDestination(CancellationToken ct, IReadOnlyList<string>? listed = null)
    {
        if (!Directory.Exists(dest)) return;
        Counters.Phase = "Indexing destination";
        // A source that is the destination itself skips nothing; the files this run sorts are left
        // out instead, so none of them can match itself.
        var srcInsideDest = !PathUtil.Same(src, dest) && PathUtil.IsSameOrUnder(src, dest);
        var own = new HashSet<string>((listed ?? Array.Empty<string>()).Select(PathUtil.Normalize), StringComparer.OrdinalIgnoreCase);
        int n = 0, skippedCloud = 0;
        foreach (var f in Walk(dest, true,
            dir => PathUtil.IsSameOrUnder(dir, dupDir) || (srcInsideDest && PathUtil.IsSameOrUnder(dir, src)), ct))
        {
            if (MediaTypes.Classify(f.Name) == null || own.Contains(f.FullName)) continue;
            // Reading a never-downloaded destination would pull everything back down.
            if (CloudFiles.Skips(f.Attributes)) { skippedCloud++; continue; }
            index.Add(f.FullName, f.Length);
            n++;
            if (n % 1000 == 0) Counters.Phase = $"Indexing destination ({n:N0})";
        }
        Info($"{n:N0} file{(n == 1 ? "" : "s")} already in the destination will be checked for duplicates.");
        if (skippedCloud > 0)
            Info($"{skippedCloud:N0} online-only file{(skippedCloud == 1 ? "" : "s")} in the destination can't be checked " +
                 "for duplicates (Skip online-only files is on), so copies of them may be sorted in again.");
    }

    /// <summary>
    /// Finds the files to sort: every included photo, RAW and video under the source, minus anything
    /// already under the destination, minus anything smaller than <c>MinSizeBytes</c>.
    /// </summary>
    private List<FileInfo> Scan(CancellationToken ct)
    {
        Counters.Phase = "Scanning source";
        int tooSmall = 0, cloud = 0;
        var found = new List<FileInfo>();
        foreach (var f in Walk(src, o.IncludeSubfolders, IsExcluded, ct))
        {
            if (MediaTypes.Classify(f.Name) is not { } kind || !o.Includes(kind)) continue;
            if (CloudFiles.Skips(f.Attributes)) { cloud++; continue; }
            if (f.Length < o.MinSizeBytes) { tooSmall++; continue; }
            found.Add(f);
            if (found.Count % 500 == 0) Counters.Phase = $"Scanning source ({found.Count:N0} found)";
        }
        // Walk returns files in stack order; sorting by path makes the run order, and so which of
        // two identical files counts as the original, the same on every run.
        found.Sort((a, b) => string.Compare(a.FullName, b.FullName, StringComparison.OrdinalIgnoreCase));
        // Integer division, so a limit of 10240 bytes shows as 10 KB and 1500 bytes as 1 KB.
        if (tooSmall > 0) Info($"Skipped {tooSmall:N0} file{(tooSmall == 1 ? "" : "s")} smaller than {o.MinSizeBytes / 1024:N0} KB.");
        if (cloud > 0)
            Info($"Skipped {cloud:N0} online-only file{(cloud == 1 ? "" : "s")} (Skip online-only files is on). " +
                 "They stay where they are, untouched.");
        return found;
    }

    /// <summary>The source or destination tree; a folder it can't read is reported and skipped.</summary>
    private IEnumerable<FileInfo> Walk(string root, bool recurse, Func<string, bool> skipDir, CancellationToken ct) =>
        PathUtil.EnumerateFiles(root, recurse, true, ct, skipDir,
            (dir, e) => Emit(SortStatus.Warning, dir, null, "Can't read folder: " + e.Message));

    private void Process(FileInfo f, CancellationToken ct)
    {
        var path = f.FullName;
        Counters.Current = path;
        CloudFiles.Lease? cloud = null;                // always released in the finally below
        try
        {
            // The lease must be held before reading the length or hashing, because both read the
            // file.
            cloud = CloudFiles.Fetch(path, ct, true);
            var length = f.Length;
            var dupOf = index.Check(path, length, out var hash);
            if (dupOf is not null) { HandleDuplicate(f, dupOf, cloud); return; }
            var folderTags = o.TagWithFolders && !PathUtil.IsSameOrUnder(path, dest)
                ? PathUtil.FolderNames(tagRoot, path) : Array.Empty<string>();
            // A file about to be tagged is hashed now, while it is still unchanged; adding
            // keywords changes its bytes, so a later hash would no longer match its copies.
            if (folderTags.Length > 0 && !o.Preview && hash == null && MediaTypes.CanWriteTags(path))
                hash = FileOps.Hash(path);

            if (o.ScreenshotsToFolder && MediaTypes.IsWindowsScreenshot(f.Name))
            {
                var shotPath = Transfer(path, shotsDir, f.Name, out var inPlace, cloud);
                // In a preview nothing moves, so the source path is registered; that way later
                // identical files in the same preview are still reported as duplicates.
                index.Register(o.Preview || inPlace ? path : shotPath, length, hash);
                if (inPlace) { Counters.InPlace++; Emit(SortStatus.InPlace, path, shotPath, "already in Screenshots"); return; }
                Counters.Sorted++;
                Emit(SortStatus.Sorted, path, shotPath, "Windows screenshot" + TagFolders(path, shotPath, folderTags));
                if (o.MoveSidecars) MoveSidecars(path, shotPath);
                return;
            }

            var info = DateExtractor.Read(path, o.MinYear);
            DateTime? date = info.Date;
            var source = info.Source;
            // Fallback order: metadata date first, then a date in the file name, then the modified
            // time; each step runs only if the earlier ones found nothing.
            if (date == null && o.UseFileNameDate && DateExtractor.FromFileName(f.Name, o.MinYear) is { } named)
            { date = named; source = DateSource.FileName; }
            if (date == null && o.UseFileModifiedDate && DateExtractor.IsValid(f.LastWriteTime, o.MinYear))
            { date = f.LastWriteTime; source = DateSource.FileModified; }
            string target, name;
            if (date is { } d)
            {
                target = Path.Combine(dest, PathPattern.ExpandFolder(o.FolderPattern, d, path, info));
                // The original extension is always kept, so a rename pattern only sets the base
                // name.
                name = string.IsNullOrWhiteSpace(o.RenamePattern) ? f.Name : PathPattern.ExpandFileName(o.RenamePattern, d, path, info) + f.Extension;
            }
            else
            {
                target = untagged; name = f.Name;
            }
            var final = Transfer(path, target, name, out var alreadyThere, cloud);
            // Registered after the transfer so later identical files in the run are caught as
            // duplicates of this one.
            index.Register(o.Preview || alreadyThere ? path : final, length, hash);
            if (alreadyThere) { Counters.InPlace++; Emit(SortStatus.InPlace, path, final, "already in the right place"); return; }
            var tagged = TagFolders(path, final, folderTags);
            if (date != null) { Counters.Sorted++; Emit(SortStatus.Sorted, path, final, $"{DateExtractor.Describe(source)} {date:yyyy-MM-dd HH:mm}{tagged}"); }
            else { Counters.Untagged++; Emit(SortStatus.Untagged, path, final, "no date found" + tagged); }
            // Sidecars follow the final name, so a renamed photo keeps its sidecars matched.
            if (o.MoveSidecars) MoveSidecars(path, final);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Counters.Errors++;
            Emit(SortStatus.Error, path, null, e.Message);
        }
        finally { cloud?.Release(0); }
    }

    /// <summary>Tags the sorted copy with its folder names. A file that couldn't be tagged is
    /// still sorted, with a warning saying so.</summary>
    private string TagFolders(string original, string final, string[] names)
    {
        if (names.Length == 0) return "";
        // The check uses the original path; its extension is the same as the final one.
        if (!MediaTypes.CanWriteTags(original)) { notTaggable++; return ""; }
        if (o.Preview) return ", would be tagged " + string.Join(", ", names);
        try
        {
            var added = TagIO.AddKeywords(final, names, preserveModified: true);
            return added.Count == 0 ? ", already tagged " + string.Join(", ", names)
                                    : ", tagged " + string.Join(", ", added);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Emit(SortStatus.Warning, final, null, "sorted, but the folder tags couldn't be added: " + e.Message);
            return "";
        }
    }

    private void HandleDuplicate(FileInfo f, string dupOf, CloudFiles.Lease? cloud)
    {
        Counters.Duplicates++;
        // The match may be in the destination or earlier in this run's source, so the name shown
        // is relative to whichever root holds it.
        var original = PathUtil.IsSameOrUnder(dupOf, dest) ? PathUtil.Relative(dest, dupOf)
                                                           : PathUtil.Relative(src, dupOf);
        switch (o.Duplicates)
        {
            case DuplicateAction.Skip:
                Emit(SortStatus.Duplicate, f.FullName, null, "left in place, same as " + original);
                return;
            case DuplicateAction.Recycle:
                RecycleDuplicate(f.FullName, dupOf, original, cloud);
                return;
            default:
                var dupPath = Transfer(f.FullName, dupDir, f.Name, out _, cloud);
                Emit(SortStatus.Duplicate, f.FullName, dupPath, "same as " + original);
                return;
        }
    }

    /// <summary>
    /// Sends a file whose copy already exists to the Recycle Bin. A copy run never touches the
    /// source, so the setting is ignored there, as is a file whose "copy" turns out to be the
    /// file itself or is no longer there.
    /// </summary>
    private void RecycleDuplicate(string path, string keptCopy, string original, CloudFiles.Lease? cloud)
    {
        if (o.Mode == TransferMode.Copy)
        { Emit(SortStatus.Duplicate, path, null, "not copied, same as " + original + " (copy runs never delete from the source)"); return; }
        // If the matching copy is the file itself or has gone, recycling would lose the only copy,
        // so the file is kept.
        if (PathUtil.Same(path, keptCopy) || !File.Exists(keptCopy))
        { Emit(SortStatus.Warning, path, null, "duplicate kept: the matching copy " + original + " isn't there any more"); return; }
        if (o.Preview)
        { Emit(SortStatus.Duplicate, path, null, "would go to the Recycle Bin, same as " + original); return; }
        // Let the source's download go before sending the file to the Recycle Bin.
        cloud?.Release(15000);
        // Recycle returns the paths it couldn't send, so a non-empty result means a failure.
        if (FileOps.Recycle(new[] { path }).Count > 0)
        { Counters.Errors++; Emit(SortStatus.Error, path, null, "couldn't send the duplicate to the Recycle Bin (is it open in another program?)"); return; }
        Emit(SortStatus.Duplicate, path, null, "sent to the Recycle Bin, same as " + original);
    }

    private string Transfer(string path, string dir, string name, out bool inPlace, CloudFiles.Lease? cloud = null)
    {
        // A file already at its target name in its target folder isn't moved, and no journal entry
        // is written for it.
        inPlace = PathUtil.Same(Path.GetDirectoryName(path), dir) && string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase);
        if (inPlace) return path;
        // FreePath finds a name that isn't taken on disk and isn't in the reserved set, so nothing
        // is ever overwritten.
        var target = PathUtil.FreePath(dir, name, reserved);
        if (o.Preview) { reserved.Add(target); return target; }
        Directory.CreateDirectory(dir);
        if (o.Mode == TransferMode.Move) { File.Move(path, target); cloud?.MovedTo(target); PhotoIndex.NoteMove(path, target); }
        else { File.Copy(path, target); FileOps.TryCopyCreationTime(path, target); cloud?.AlsoFree(target); }
        // Journal entries are only added on real transfers; previews and in-place files return
        // before this point.
        Journal.Entries.Add(new UndoEntry(path, target));
        return target;
    }

    private void MoveSidecars(string originalPath, string finalPath)
    {
        var srcDir = Path.GetDirectoryName(originalPath)!;
        var bare = Path.GetFileNameWithoutExtension(originalPath);
        var full = Path.GetFileName(originalPath);
        var bareNew = Path.GetFileNameWithoutExtension(finalPath);
        var fullNew = Path.GetFileName(finalPath);
        var destDir = Path.GetDirectoryName(finalPath)!;
        foreach (var ext in MediaTypes.Sidecar)
        {
            // Both sidecar styles are tried: photo.xmp and photo.jpg.xmp for photo.jpg.
            foreach (var (side, ideal) in new[] { (bare + ext, bareNew + ext), (full + ext, fullNew + ext) })
            {
                var path = Path.Combine(srcDir, side);
                // In a preview the source file never moves, so a sidecar already reserved as a
                // target is skipped to avoid reporting it twice.
                if (!File.Exists(path) || (o.Preview && reserved.Contains(path))) continue;
                try { var moved = Transfer(path, destDir, ideal, out var inPlace); if (!inPlace) Emit(SortStatus.Sidecar, path, moved, "kept with its photo"); }
                catch (Exception e) { Emit(SortStatus.Warning, path, null, "sidecar not moved: " + e.Message); }
            }
        }
    }

    // ------------------------------------------------------------------
    // Reporting
    // ------------------------------------------------------------------

    private void Info(string message) => Emit(SortStatus.Info, "", null, message);

    private void Emit(SortStatus status, string source, string? target, string detail)
    {
        emit(new SortEvent(status, source, target, detail));
        if (log == null) return;
        var verb = status switch
        {
            SortStatus.Sorted => o.Preview ? "WOULD " + (o.Mode == TransferMode.Move ? "MOVE" : "COPY")
                                           : (o.Mode == TransferMode.Move ? "MOVED" : "COPIED"),
            SortStatus.Untagged => "UNTAGGED", SortStatus.Duplicate => "DUPLICATE",
            SortStatus.InPlace => "IN PLACE", SortStatus.Sidecar => "SIDECAR",
            SortStatus.Warning => "WARNING", SortStatus.Error => "ERROR", _ => "INFO"
        };
        // Run-level messages have an empty source and are logged as the detail alone.
        var extra = source.Length == 0 ? detail : $"{source}{(target != null ? "  ->  " + target : "")}  ({detail})";
        log.Write(verb, extra);
    }

    /// <summary>
    /// Everything already in the destination, so a rerun recognises it
    /// and so a new copy is checked against the copies made earlier in the same run.
    /// </summary>
    /// <remarks>
    /// Files are grouped by size. The files waiting in a size bucket are hashed only once another file
    /// of that size is checked; a file that can't be read is left out of the index.
    /// </remarks>
    internal sealed class DuplicateIndex
    {
        private sealed class Bucket
        {
            public readonly List<string> Pending = new();
            public readonly Dictionary<string, string> ByHash = new(StringComparer.Ordinal);
        }
        private readonly Dictionary<long, Bucket> buckets = new();

        public void Add(string path, long size) => Get(size).Pending.Add(path);

        /// <summary>
        /// Returns the path of an indexed file with the same size and content, or null; hash is set
        /// only if the file was actually hashed.
        /// </summary>
        public string? Check(string path, long size, out string? hash)
        {
            hash = null;
            if (!buckets.TryGetValue(size, out var b)) return null;
            if (b.Pending.Count > 0)
            {
                foreach (var pending in b.Pending)
                {
                    // Two pending files with the same content keep the first; a file that can't be
                    // read is dropped without an error.
                    try { b.ByHash.TryAdd(FileOps.Hash(pending), pending); }
                    catch { }
                }
                b.Pending.Clear();
            }
            if (b.ByHash.Count == 0) return null;                 // nothing indexed here yet; no I/O at all
            hash = FileOps.Hash(path);
            return b.ByHash.TryGetValue(hash, out var other) ? other : null;
        }

        public void Register(string path, long size, string? hash)
        {
            var b = Get(size);
            if (hash != null) b.ByHash.TryAdd(hash, path);
            else b.Pending.Add(path);
        }

        private Bucket Get(long size) => buckets.TryGetValue(size, out var b) ? b : buckets[size] = new Bucket();
    }
}
