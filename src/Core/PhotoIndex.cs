/*
 * Keeps a SQLite record of each photo, the faces found in it and the people those faces are tied
 * to. A caller registers a file with Track, stores what it extracts with SaveBasics, SaveScene and
 * SaveFaces, and keeps a record in step with the disk through Accept, Reset, Touched and Moved.
 * Faces move between open, confirmed and ignored through Assign, Suggest, Reject, Ignore and
 * Unignore, and ConfirmedNamesByPhoto reads back only the confirmed ones. After construction,
 * public methods hold one lock while they use the single connection, and batch changes run in a
 * transaction so they land whole or not at all.
 */
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace SortMyPics.Core;

/// <summary>
/// Everything SortMyPics knows about one photo, keyed by its full path.
/// `name|size|mtime` identifies a file, which is how a file that turns up at a new path
/// is recognised as the same photo.
/// </summary>
public sealed class PhotoIndex : IDisposable
{
    /// <summary>
    /// Column list shared by every photo query so Many can read rows by column name; has_scene only
    /// reports whether an embedding is stored, so the scene blob isn't loaded for each row.
    /// </summary>
    private const string Cols =
        "id, path, size, mtime, width, height, phash, faces_done, " +
        "(scene IS NOT NULL) AS has_scene";

    /// <summary>
    /// Process-wide index on AppPaths.IndexFile, built on first use; Lazy's default mode builds it
    /// once even if several threads ask at the same moment.
    /// </summary>
    public static PhotoIndex Shared => shared.Value;

    /// <summary>Closes <see cref="Shared"/>'s connection, if anything has opened one.</summary>
    public static void CloseShared()
    {
        // Checking IsValueCreated first avoids opening the database just to close it.
        if (shared.IsValueCreated) shared.Value.Dispose();
    }

    /// <summary>
    /// Records a move in <see cref="Shared"/>; a no-op when the index has not been created yet.
    /// </summary>
    public static void NoteMove(string from, string to)
    {
        // Any failure is swallowed, so callers never see an error from this bookkeeping.
        try
        {
            // With no open index and no index file, there is nothing to update, and returning here
            // keeps a move from creating a database file.
            if (!shared.IsValueCreated && !File.Exists(AppPaths.IndexFile)) return;
            Shared.Moved(from, to);
        }
        catch { }
    }

    /// <summary>A face neither confirmed nor ignored.</summary>
    public const int StateOpen = 0;

    /// <summary>A face the user named.</summary>
    public const int StateConfirmed = 1;

    /// <summary>A face the user chose to ignore.</summary>
    public const int StateIgnored = 2;

    /// <summary>
    /// A single connection for the object's lifetime; a SqliteConnection can't serve concurrent
    /// commands, so later access goes through gate.
    /// </summary>
    private readonly SqliteConnection db;
    private readonly object gate = new();

    // Microsoft.Data.Sqlite.Core brings no provider of its own: the e_sqlite3 one is set once.
    static PhotoIndex() => SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());

    public PhotoIndex(string file)
    {
        // With pooling off, Dispose really closes the file instead of parking the connection in a
        // pool.
        db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Pooling = false,
        }.ToString());
        db.Open();
        // WAL lets reads proceed during a write; foreign_keys must be enabled on each connection,
        // or the ON DELETE CASCADE and SET NULL clauses below would do nothing.
        Exec("PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA synchronous=NORMAL;");
        // Idempotent schema. Paths are unique regardless of case, and photos_ident backs Track's
        // search by name, size and mtime. Deleting a photo deletes its faces, and deleting a
        // person sets faces.person_id to NULL; not_person holds a rejected person's id with no
        // foreign key.
        Exec("""
            CREATE TABLE IF NOT EXISTS photos(
              id INTEGER PRIMARY KEY,
              path TEXT NOT NULL UNIQUE COLLATE NOCASE,
              name TEXT NOT NULL COLLATE NOCASE,
              size INTEGER NOT NULL,
              mtime INTEGER NOT NULL,
              width INTEGER NOT NULL DEFAULT 0,
              height INTEGER NOT NULL DEFAULT 0,
              phash INTEGER,
              faces_done INTEGER NOT NULL DEFAULT 0,
              scene BLOB);
            CREATE INDEX IF NOT EXISTS photos_ident ON photos(name, size, mtime);
            CREATE TABLE IF NOT EXISTS people(
              id INTEGER PRIMARY KEY,
              name TEXT NOT NULL UNIQUE COLLATE NOCASE);
            CREATE TABLE IF NOT EXISTS faces(
              id INTEGER PRIMARY KEY,
              photo_id INTEGER NOT NULL REFERENCES photos(id) ON DELETE CASCADE,
              x REAL NOT NULL, y REAL NOT NULL, w REAL NOT NULL, h REAL NOT NULL,
              score REAL NOT NULL,
              emb BLOB NOT NULL,
              thumb BLOB,
              person_id INTEGER REFERENCES people(id) ON DELETE SET NULL,
              state INTEGER NOT NULL DEFAULT 0,
              not_person INTEGER);
            CREATE INDEX IF NOT EXISTS faces_photo ON faces(photo_id);
            CREATE INDEX IF NOT EXISTS faces_person ON faces(person_id);
            """);
    }

    /// <summary>
    /// Taking the lock stops the connection from closing in the middle of another thread's query.
    /// </summary>
    public void Dispose() { lock (gate) db.Dispose(); }

    /// <summary>Finds the photo at `path`, or registers a new one. If a row has the same name,
    /// size and timestamp under a path that no longer exists, that row is the file, moved.</summary>
    public IndexedPhoto Track(string path, long size, long mtime)
    {
        lock (gate)
        {
            // An exact path match wins. If its size or mtime differ, the row comes back flagged
            // Stale and unchanged, and the caller chooses between Accept and Reset.
            var at = One($"SELECT {Cols} FROM photos WHERE path=$p", ("$p", path));
            if (at != null) return at.Size == size && at.Mtime == mtime ? at : at with { Stale = true };
            var name = Path.GetFileName(path);
            // Otherwise, rows with the same name, size and mtime are candidates; the first whose
            // old path is gone from disk is this file moved, and it keeps its faces and extracted
            // data. If every match still exists, they are copies and a new row is inserted.
            foreach (var known in Many($"SELECT {Cols} FROM photos WHERE name=$n AND size=$s AND mtime=$m",
                ("$n", name), ("$s", size), ("$m", mtime)))
                if (!File.Exists(known.Path))
                {
                    Exec("UPDATE photos SET path=$p WHERE id=$id", ("$p", path), ("$id", known.Id));
                    return known with { Path = path };
                }
            Exec("INSERT INTO photos(path, name, size, mtime) VALUES($p, $n, $s, $m)",
                ("$p", path), ("$n", name), ("$s", size), ("$m", mtime));
            // A new row has nothing extracted yet, in line with the schema defaults; LastId reads
            // this insert's id, and the lock stops another insert from coming in between.
            return new IndexedPhoto(LastId(), path, size, mtime, 0, 0, null, false, false, false);
        }
    }

    /// <summary>Takes on the size and timestamp of the bytes now at this photo's path.</summary>
    public void Accept(long id, long size, long mtime)
    {
        // Unlike Reset, this keeps faces, dimensions, hash and scene.
        lock (gate) Exec("UPDATE photos SET size=$s, mtime=$m WHERE id=$id",
            ("$s", size), ("$m", mtime), ("$id", id));
    }

    /// <summary>The bytes at this photo's path aren't what its record describes: forget what was
    /// extracted from the old ones, and take on the size and timestamp of the new ones.</summary>
    public void Reset(long id, long size, long mtime)
    {
        // Faces are deleted explicitly because the cascade only fires when the photo row itself
        // goes; the photo row then looks as if it had just been tracked.
        lock (gate) Exec("""
            DELETE FROM faces WHERE photo_id=$id;
            UPDATE photos SET size=$s, mtime=$m, width=0, height=0, phash=NULL, faces_done=0, scene=NULL
            WHERE id=$id
            """, ("$id", id), ("$s", size), ("$m", mtime));
    }

    /// <summary>The bytes at this path changed, so the record follows them.</summary>
    public void Touched(string path)
    {
        try
        {
            // mtime is stored as UTC ticks, so Track's identity match only works if callers pass
            // mtime in the same unit. A missing file or any other failure is ignored.
            var info = new FileInfo(path);
            lock (gate) Exec("UPDATE photos SET size=$s, mtime=$m WHERE path=$p",
                ("$s", info.Length), ("$m", info.LastWriteTimeUtc.Ticks), ("$p", path));
        }
        catch { }
    }

    public void SaveBasics(long id, int width, int height, ulong phash)
    {
        // SQLite integers are signed, so phash is stored as long, and Many casts it back to ulong;
        // hashes with the top bit set survive the round trip.
        lock (gate) Exec("UPDATE photos SET width=$w, height=$h, phash=$ph WHERE id=$id",
            ("$w", width), ("$h", height), ("$ph", (long)phash), ("$id", id));
    }

    public void SaveScene(long id, float[] embedding)
    {
        // Stored as raw float bytes in machine byte order; Scene decodes it with Floats.
        lock (gate) Exec("UPDATE photos SET scene=$e WHERE id=$id", ("$e", Blob(embedding)), ("$id", id));
    }

    public void SaveFaces(long id, IReadOnlyList<(DetectedFace Face, byte[] Thumb)> faces)
    {
        lock (gate)
        {
            // Old faces are replaced in full, so any names or states on earlier faces of this
            // photo are lost; faces_done is set only if every insert succeeds, and an empty list
            // still sets it.
            using var tx = db.BeginTransaction();
            Exec("DELETE FROM faces WHERE photo_id=$id", ("$id", id));
            foreach (var (f, thumb) in faces)
                Exec("""
                    INSERT INTO faces(photo_id, x, y, w, h, score, emb, thumb)
                    VALUES($id, $x, $y, $w, $h, $sc, $e, $t)
                    """, ("$id", id), ("$x", f.X), ("$y", f.Y), ("$w", f.W), ("$h", f.H),
                    ("$sc", f.Score), ("$e", Blob(f.Embedding)), ("$t", thumb));
            Exec("UPDATE photos SET faces_done=1 WHERE id=$id", ("$id", id));
            tx.Commit();
        }
    }

    /// <summary>The photos indexed under `root`, directly or, with `recurse`, at any depth.</summary>
    public List<IndexedPhoto> PhotosUnder(string root, bool recurse)
    {
        // The trailing separator keeps a sibling folder out: root C:\Pics becomes C:\Pics\, which
        // matches C:\Pics\a.jpg but not C:\Pics2\a.jpg.
        var under = PathUtil.Normalize(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        lock (gate)
        {
            // Like escapes %, _ and | so the prefix matches literally; SQLite's LIKE ignores ASCII
            // case.
            var all = Many($"SELECT {Cols} FROM photos WHERE path LIKE $p ESCAPE '|'",
                ("$p", Like(under) + "%"));
            // Without recurse, a path is kept only if no separator follows the root prefix, which
            // leaves just the files directly in the folder.
            return recurse ? all
                : [.. all.Where(p => p.Path.AsSpan(under.Length).IndexOf(Path.DirectorySeparatorChar) < 0)];
        }
    }

    public float[]? Scene(long id)
    {
        // Null when no embedding is stored or no row has this id.
        lock (gate)
        using (var q = Cmd("SELECT scene FROM photos WHERE id=$id", ("$id", id)))
            return q.ExecuteScalar() is byte[] b ? Floats(b) : null;
    }

    /// <summary>Drops these photos' records, and their faces with them.</summary>
    public void Forget(IEnumerable<long> photoIds)
    {
        lock (gate)
        {
            // One transaction for the batch; the cascade removes each photo's faces, and an
            // unknown id deletes nothing.
            using var tx = db.BeginTransaction();
            foreach (var id in photoIds) Exec("DELETE FROM photos WHERE id=$id", ("$id", id));
            tx.Commit();
        }
    }

    /// <summary>A photo moved: its record follows, unless the new path already has one.</summary>
    public void Moved(string oldPath, string newPath)
    {
        // OR IGNORE turns the update into a no-op when newPath already belongs to another row,
        // which leaves the old row where it was; name is updated as well so Track's identity
        // search still finds it.
        lock (gate) Exec("UPDATE OR IGNORE photos SET path=$n, name=$nm WHERE path=$o",
            ("$n", newPath), ("$nm", Path.GetFileName(newPath)), ("$o", oldPath));
    }

    // ---- faces & people ------------------------------------------------------------

    public List<FaceRow> AllFaces()
    {
        lock (gate)
        using (var q = Cmd("SELECT f.id, f.photo_id, p.path, f.score, f.emb, f.person_id, f.state, " +
            "f.not_person FROM faces f JOIN photos p ON p.id = f.photo_id"))
        using (var r = q.ExecuteReader())
        {
            var all = new List<FaceRow>();
            // Embeddings are decoded from bytes; person_id and not_person come back null when
            // unset. Thumbnails are left out here and read one at a time through FaceThumb.
            while (r.Read()) all.Add(new FaceRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetFloat(3),
                Floats((byte[])r[4]), r.IsDBNull(5) ? null : r.GetInt64(5), r.GetInt32(6),
                r.IsDBNull(7) ? null : r.GetInt64(7)));
            return all;
        }
    }

    public byte[]? FaceThumb(long faceId)
    {
        // Null when the face has no thumbnail or doesn't exist.
        lock (gate)
        using (var q = Cmd("SELECT thumb FROM faces WHERE id=$id", ("$id", faceId)))
            return q.ExecuteScalar() as byte[];
    }

    public List<Person> People()
    {
        lock (gate)
        using (var q = Cmd("SELECT id, name FROM people ORDER BY name COLLATE NOCASE"))
        using (var r = q.ExecuteReader())
        {
            var all = new List<Person>();
            while (r.Read()) all.Add(new Person(r.GetInt64(0), r.GetString(1)));
            return all;
        }
    }

    /// <summary>The person with this name, added if there is none yet.</summary>
    public Person PersonNamed(string name)
    {
        // Trimmed so names that differ only in surrounding spaces map to one person.
        name = name.Trim();
        lock (gate)
        {
            // The unique NOCASE name makes this a no-op when "alice" meets an existing "Alice",
            // and the select then returns the stored spelling.
            Exec("INSERT OR IGNORE INTO people(name) VALUES($n)", ("$n", name));
            using var q = Cmd("SELECT id, name FROM people WHERE name=$n COLLATE NOCASE", ("$n", name));
            using var r = q.ExecuteReader();
            r.Read();
            return new Person(r.GetInt64(0), r.GetString(1));
        }
    }

    public void Rename(long personId, string newName)
    {
        newName = newName.Trim();
        lock (gate)
        {
            using var tx = db.BeginTransaction();
            // Looks for another person who already has the new name, ignoring case. The person
            // itself is excluded, so a change of case alone goes to the plain rename in the else
            // branch.
            using var q = Cmd("SELECT id FROM people WHERE name=$n COLLATE NOCASE AND id<>$id",
                ("$n", newName), ("$id", personId));
            if (q.ExecuteScalar() is long other)
            {
                // Renaming onto an existing person merges the two.
                Exec("UPDATE faces SET person_id=$o WHERE person_id=$id", ("$o", other), ("$id", personId));
                // Rejections follow the merge too, so a face rejected for either person stays
                // rejected for the person who remains.
                Exec("UPDATE faces SET not_person=$o WHERE not_person=$id", ("$o", other), ("$id", personId));
                Exec("DELETE FROM people WHERE id=$id", ("$id", personId));
            }
            else Exec("UPDATE people SET name=$n WHERE id=$id", ("$n", newName), ("$id", personId));
            tx.Commit();
        }
    }

    public void DeletePerson(long personId)
    {
        lock (gate)
        {
            using var tx = db.BeginTransaction();
            // Their matches go back to unverified guesses, to be found and reviewed again.
            Exec("UPDATE faces SET state=0 WHERE person_id=$id AND state=1", ("$id", personId));
            // Rejections that point at the deleted person are cleared, since they would refer to
            // nobody.
            Exec("UPDATE faces SET not_person=NULL WHERE not_person=$id", ("$id", personId));
            Exec("DELETE FROM people WHERE id=$id", ("$id", personId));   // faces.person_id sets NULL
            tx.Commit();
        }
    }

    /// <summary>
    /// Confirms each face as this person, whatever its state was, ignored included. It clears a
    /// rejection of this same person and keeps a rejection of anyone else.
    /// </summary>
    public void Assign(IEnumerable<long> faceIds, long personId) => Update(faceIds,
        "UPDATE faces SET person_id=$p, state=1, not_person=CASE WHEN not_person=$p THEN NULL ELSE not_person END " +
        "WHERE id=$id", personId);

    /// <summary>
    /// Only open faces take the guess, so a confirmed or ignored face is never overwritten by a
    /// suggestion.
    /// </summary>
    public void Suggest(IEnumerable<long> faceIds, long personId) => Update(faceIds,
        "UPDATE faces SET person_id=$p, state=0 WHERE id=$id AND state=0", personId);

    /// <summary>
    /// The current person moves into not_person and the face returns to open. A face with no person
    /// sets not_person to NULL, which wipes any earlier rejection.
    /// </summary>
    public void Reject(IEnumerable<long> faceIds) => Update(faceIds,
        "UPDATE faces SET not_person=person_id, person_id=NULL, state=0 WHERE id=$id");

    /// <summary>
    /// The person is cleared but not_person is kept.
    /// </summary>
    public void Ignore(IEnumerable<long> faceIds) => Update(faceIds,
        "UPDATE faces SET person_id=NULL, state=2 WHERE id=$id");

    /// <summary>
    /// Only ignored faces reopen, and they have no person because Ignore cleared it.
    /// </summary>
    public void Unignore(IEnumerable<long> faceIds) => Update(faceIds,
        "UPDATE faces SET state=0 WHERE id=$id AND state=2");

    /// <summary>
    /// One transaction and one statement per id; $p is bound only when a person is given, because
    /// the Reject, Ignore and Unignore statements have no $p.
    /// </summary>
    private void Update(IEnumerable<long> faceIds, string sql, long? personId = null)
    {
        lock (gate)
        {
            using var tx = db.BeginTransaction();
            foreach (var id in faceIds)
                if (personId is { } p) Exec(sql, ("$id", id), ("$p", p));
                else Exec(sql, ("$id", id));
            tx.Commit();
        }
    }

    // ---- confirmed names -----------------------------------------------------

    /// <summary>Photo path → the people confirmed in it. State 1 only: a suggested name
    /// hasn't been verified.</summary>
    public Dictionary<string, List<string>> ConfirmedNamesByPhoto(long? onlyPerson = null)
    {
        // Binding $only as NULL makes the filter match every person.
        lock (gate)
        using (var q = Cmd("""
            SELECT p.path, pe.name FROM faces f
            JOIN photos p ON p.id = f.photo_id JOIN people pe ON pe.id = f.person_id
            WHERE f.state = 1 AND ($only IS NULL OR f.person_id = $only)
            """, ("$only", onlyPerson)))
        using (var r = q.ExecuteReader())
        {
            // Keys ignore case, like the path column.
            var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            while (r.Read())
            {
                if (!map.TryGetValue(r.GetString(0), out var names)) map[r.GetString(0)] = names = [];
                // A person with several confirmed faces in one photo is listed once: two confirmed
                // faces of Ann in a.jpg give a single entry.
                if (!names.Contains(r.GetString(1), StringComparer.OrdinalIgnoreCase)) names.Add(r.GetString(1));
            }
            return map;
        }
    }

    // ---- internals -----------------------------------------------------------

    private SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        // The caller owns and disposes the command.
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // A null becomes DBNull, which ADO.NET needs in order to send SQL NULL.
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd;
    }

    private void Exec(string sql, params (string, object?)[] args)
    {
        using var cmd = Cmd(sql, args);
        cmd.ExecuteNonQuery();
    }

    private long LastId()
    {
        // last_insert_rowid belongs to the connection, so it has to be read under the same lock as
        // the insert.
        using var q = Cmd("SELECT last_insert_rowid()");
        return (long)q.ExecuteScalar()!;
    }

    private IndexedPhoto? One(string sql, params (string, object?)[] args) => Many(sql, args).FirstOrDefault();

    private List<IndexedPhoto> Many(string sql, params (string, object?)[] args)
    {
        using var q = Cmd(sql, args);
        using var r = q.ExecuteReader();
        var all = new List<IndexedPhoto>();
        // Ordinals are looked up by name once, so the order within Cols doesn't matter. Stale
        // always comes back false here, and only Track sets it.
        int iId = r.GetOrdinal("id"), iPath = r.GetOrdinal("path"), iSize = r.GetOrdinal("size"),
            iMtime = r.GetOrdinal("mtime"), iW = r.GetOrdinal("width"), iH = r.GetOrdinal("height"),
            iPhash = r.GetOrdinal("phash"), iFaces = r.GetOrdinal("faces_done"), iScene = r.GetOrdinal("has_scene");
        while (r.Read()) all.Add(new IndexedPhoto(r.GetInt64(iId), r.GetString(iPath), r.GetInt64(iSize),
            r.GetInt64(iMtime), r.GetInt32(iW), r.GetInt32(iH),
            r.IsDBNull(iPhash) ? null : (ulong)r.GetInt64(iPhash), r.GetInt32(iFaces) != 0,
            r.GetInt32(iScene) != 0, false));
        return all;
    }

    /// <summary>
    /// Matches ESCAPE '|' in PhotosUnder. | is doubled first so the escapes added afterwards aren't
    /// escaped again: "a_b%" becomes "a|_b|%".
    /// </summary>
    private static string Like(string s) => s.Replace("|", "||").Replace("%", "|%").Replace("_", "|_");

    /// <summary>
    /// Four bytes per float in machine order: a 512-float vector is 2048 bytes, and Floats turns
    /// the bytes back into floats.
    /// </summary>
    private static byte[] Blob(float[] v) => MemoryMarshal.AsBytes(v.AsSpan()).ToArray();
    private static float[] Floats(byte[] b) => MemoryMarshal.Cast<byte, float>(b).ToArray();

    private static readonly Lazy<PhotoIndex> shared = new(() => new PhotoIndex(AppPaths.IndexFile));
}
