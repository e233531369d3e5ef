using System.Text.Json.Serialization;

namespace SortMyPics.Core;

public sealed record UndoEntry(string From, string To);

/// <summary>What a sort did, saved as run_*.json in the undo folder so the run can be reversed later.</summary>
public sealed class UndoJournal
{
    /// <summary>Where the run took its files from and where it put them; after an undo, emptied folders
    /// are pruned up to Destination.</summary>
    public string Source { get; set; } = "";
    public string Destination { get; set; } = "";

    public DateTime Started { get; set; }

    /// <summary>Copied and moved reverse themselves in opposite ways — a copy is undone by recycling the
    /// copies it made, a move by carrying things back — so the journal says which it was rather than
    /// leaving Undo to guess from the paths.</summary>
    public bool Copy { get; set; }

    public List<UndoEntry> Entries { get; set; } = new();

    [JsonIgnore] public string? FilePath { get; private set; }

    public void Save()
    {
        // The timestamp first makes file names sort by start time; the six-character suffix keeps
        // two runs started in the same second apart. FilePath is set only once, so saving again
        // rewrites the same file.
        FilePath ??= Path.Combine(AppPaths.UndoFolder, $"run_{Started:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}.json");
        File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this, Json));
        Prune();
    }

    private static void Prune()
    {
        // Names sort by start time, so the newest 25 journals stay and the rest are deleted. A
        // delete that fails is left for a later run.
        var old = new DirectoryInfo(AppPaths.UndoFolder).GetFiles("run_*.json").OrderByDescending(f => f.Name).Skip(Keep);
        foreach (var f in old) try { f.Delete(); } catch { }
    }
    private const int Keep = 25;

    public static List<UndoJournal> LoadAll()
    {
        var list = new List<UndoJournal>();
        // Files are listed newest first; one that cannot be read or parsed is skipped without
        // stopping the rest.
        foreach (var f in new DirectoryInfo(AppPaths.UndoFolder).GetFiles("run_*.json").OrderByDescending(f => f.Name))
        {
            try
            {
                var j = System.Text.Json.JsonSerializer.Deserialize<UndoJournal>(File.ReadAllText(f.FullName), Json);
                if (j is null) continue;
                j.FilePath = f.FullName;
                list.Add(j);
            }
            catch { }
        }
        return list;
    }

    public void Forget()
    {
        if (FilePath is not null && File.Exists(FilePath)) File.Delete(FilePath);
    }

    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>Returns (restored, errors). Anything that cannot be put back stays listed so the journal
    /// file can be tried again when the destination is reachable.</summary>
    public (int restored, int errors) Undo(RunLog? log, IProgress<int>? progress = null)
    {
        int restored = 0, errors = 0, done = 0;
        var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A copy cannot be undone by moving anything back — its whole purpose is that the source is
        // untouched — so it is undone by taking the copies away.
        var recycle = new List<string>();
        // Entries are undone last-first so a later step in the run is reversed before an earlier
        // one.
        for (int i = Entries.Count - 1; i >= 0; i--)
        {
            var e = Entries[i];
            try
            {
                // A file missing at its destination counts as an error but drops out of the
                // journal, since the retained list keeps only files that still exist.
                if (!File.Exists(e.To)) { errors++; log?.Write("MISSING", e.To + "  (no longer there, skipped)"); continue; }
                touched.Add(Path.GetDirectoryName(e.To)!);
                if (Copy) { recycle.Add(e.To); continue; }

                string dir = Path.GetDirectoryName(e.From)!;
                Directory.CreateDirectory(dir);
                // If something now occupies the original path, FreePath supplies a different name
                // in the same folder so nothing is overwritten.
                string target = File.Exists(e.From) ? PathUtil.FreePath(dir, Path.GetFileName(e.From)) : e.From;
                File.Move(e.To, target);
                PhotoIndex.NoteMove(e.To, target);
                restored++;
                log?.Write("RESTORED", e.To + "  ->  " + target);
            }
            catch (Exception ex) { errors++; log?.Write("ERROR", e.To + "  (" + ex.Message + ")"); }
            finally { progress?.Report(++done); }
        }
        if (recycle.Count > 0)
        {
            // Copies go to the recycle bin; whatever could not be recycled counts as an error and stays
            // in the journal.
            var failed = FileOps.Recycle(recycle).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var p in recycle)
            {
                if (failed.Contains(p)) { errors++; log?.Write("ERROR", p + "  (could not recycle)"); continue; }
                restored++;
                log?.Write("RECYCLED", p);
            }
        }
        // Deepest folders go first, so a parent left empty by a child being removed can be pruned
        // as well.
        foreach (var d in touched.OrderByDescending(d => d.Length)) FileOps.PruneEmptyParents(d, Destination);

        if (errors == 0) Forget();
        else
        {
            // Only entries whose destination file still exists are kept for another try; when none
            // remain the journal is deleted.
            Entries = Entries.Where(e => File.Exists(e.To)).ToList();
            if (Entries.Count == 0) Forget(); else Save();
        }
        return (restored, errors);
    }

    [JsonIgnore]
    public string Summary =>
        $"{(Copy ? "Copied" : "Moved")} {Entries.Count:N0} file{(Entries.Count == 1 ? "" : "s")}";
}
