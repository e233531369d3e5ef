/*
 * Keeps on-demand cloud files local only while they are needed. Fetch returns a Lease for an
 * online-only file once free disk space and the bytes of earlier, not yet evicted downloads allow
 * it, and records the file in an active set and a journal file. Releasing the lease unpins the
 * file and any copies so they can be evicted, and counts their sizes as pending until they turn
 * online-only again. Recover unpins paths left in the journal. All shared state is guarded by
 * gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace SortMyPics.Core;

public static class CloudFiles
{
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes Pinned = (FileAttributes)0x80000;
    private const FileAttributes Unpinned = (FileAttributes)0x100000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// The default is 1 GiB. WaitForRoom applies this cap only when something is already pending,
    /// so a single file larger than the cap can still proceed.
    /// </summary>
    public static long MaxPendingBytes { get; set; } = 1L << 30;

    public static long ReserveBytes { get; set; } = 1L << 30;

    public static TimeSpan MaxWait { get; set; } = TimeSpan.FromMinutes(10);

    public static bool SkipOnlineOnly { get; set; } = false;

    public static bool Skips(FileAttributes a) => SkipOnlineOnly && IsOnlineOnly(a);

    private static readonly object gate = new();
    /// <summary>
    /// Both dictionaries are keyed by full path, ignoring case. The pending dictionary maps
    /// released paths to the bytes still expected to be evicted.
    /// </summary>
    private static readonly Dictionary<string, Lease> active = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, long> pending = new(StringComparer.OrdinalIgnoreCase);

    private static string JournalFile => Path.Combine(AppPaths.DataFolder, "cloud-downloads.txt");

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    private static extern int CfGetSyncRootInfoByPath(string filePath, int infoClass,
                                                      out long info, int infoLength, out int returnedLength);

    public static bool IsOnlineOnly(FileAttributes a) => (a & RecallMask) != 0;

    public static bool IsOnlineOnly(string path)
    {
        try { return IsOnlineOnly(File.GetAttributes(path)); }
        catch { return false; }
    }

    private const FileAttributes RecallMask = RecallOnOpen | RecallOnDataAccess;

    public static int PendingCount
    {
        get { lock (gate) { Prune(); return pending.Count; } }
    }

    /// <summary>
    /// Returns null, meaning no lease, when the feature is disabled or the file is missing, already
    /// local or already leased. The active check repeats after WaitForRoom because another thread
    /// may have leased the same path while this one waited.
    /// </summary>
    public static Lease? Fetch(string path, CancellationToken ct = default, bool wait = true)
    {
        if (!Enabled) return null;
        FileInfo fi;
        try
        {
            fi = new FileInfo(path);
            if (!fi.Exists || !IsOnlineOnly(fi.Attributes)) return null;
        }
        catch { return null; }

        lock (gate) { if (active.ContainsKey(fi.FullName)) return null; }

        WaitForRoom(fi.FullName, fi.Length, ct, wait);

        lock (gate)
        {
            if (active.ContainsKey(fi.FullName)) return null;
            Lease lease = new(fi.FullName, fi.Length);
            active[fi.FullName] = lease;
            SaveJournal();
            return lease;
        }
    }

    private static void WaitForRoom(string path, long size, CancellationToken ct, bool wait)
    {
        DateTime since = DateTime.UtcNow;
        for (;;)
        {
            long pendingBytes;
            lock (gate) { Prune(); pendingBytes = pending.Values.Sum(); }

            long free = FreeSpace(path);
            // A negative value means the drive couldn't be queried, and that counts as enough
            // space. Example: 3 GiB free minus a 1.5 GiB file leaves 1.5 GiB, which is above the 1
            // GiB reserve.
            bool diskOk = free < 0 || free - size >= ReserveBytes;
            if (diskOk && (pendingBytes == 0 || pendingBytes + size <= MaxPendingBytes))
                return;

            // With nothing pending, waiting cannot free any space, so this case fails at once.
            if (!diskOk && pendingBytes == 0)
                throw new IOException($"Not enough free disk space to download it from OneDrive " +
                                      $"({FileOps.FormatSize(size)} needed, " +
                                      $"{FileOps.FormatSize(Math.Max(0, free - ReserveBytes))} available).");

            // Gives up when wait is false or MaxWait has passed. Otherwise it polls every 250 ms
            // and checks for cancellation each round.
            if (!wait || DateTime.UtcNow - since > MaxWait)
                throw new IOException("Still waiting for OneDrive to free " +
                                      FileOps.FormatSize(pendingBytes) + " of earlier downloads, " +
                                      "so this file wasn't downloaded.");

            ct.ThrowIfCancellationRequested();
            Thread.Sleep(250);
        }
    }

    private static long FreeSpace(string path)
    {
        try { return new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace; }
        catch { return -1; }
    }

    /// <summary>
    /// Drops entries whose files are gone, online-only again, or have attributes that can't be
    /// read.
    /// </summary>
    private static void Prune()
    {
        if (pending.Count == 0) return;
        foreach (string p in pending.Keys.ToList())
        {
            try { if (!File.Exists(p) || IsOnlineOnly(File.GetAttributes(p))) pending.Remove(p); }
            catch { pending.Remove(p); }
        }
    }

    /// <summary>
    /// Returns true when the file is in a sync root and is either already online-only or now marked
    /// Unpinned. Release counts a path as pending only in that case.
    /// </summary>
    private static bool Unpin(string path)
    {
        try
        {
            if (!File.Exists(path) || !InSyncRoot(path)) return false;
            FileAttributes a = File.GetAttributes(path);
            if (IsOnlineOnly(a)) return true;
            File.SetAttributes(path, (a & ~Pinned) | Unpinned);
            return true;
        }
        catch { return false; }
    }

    private static bool InSyncRoot(string path)
    {
        try { return CfGetSyncRootInfoByPath(path, 0, out _, 8, out _) >= 0; }
        catch { return false; }
    }

    /// <summary>
    /// Any error ends recovery silently, and the journal stays in place if deletion wasn't reached.
    /// </summary>
    public static void Recover()
    {
        try
        {
            if (!File.Exists(JournalFile)) return;
            foreach (string line in File.ReadAllLines(JournalFile))
                if (line.Length > 0) Unpin(line);
            File.Delete(JournalFile);
        }
        catch { }
    }

    private static void SaveJournal()
    {
        try
        {
            if (active.Count == 0) { File.Delete(JournalFile); return; }
            File.WriteAllLines(JournalFile, active.Keys);
        }
        catch { }
    }

    public sealed class Lease : IDisposable
    {
        private bool released;
        private readonly List<string> extra = new();

        public string Path { get; private set; }
        public long Size { get; }

        internal Lease(string path, long size) { Path = path; Size = size; }

        /// <summary>
        /// Re-keys the lease under the new full path so the journal and Release follow a moved
        /// file.
        /// </summary>
        public void MovedTo(string newPath)
        {
            lock (gate)
            {
                if (released) return;
                active.Remove(Path);
                Path = System.IO.Path.GetFullPath(newPath);
                active[Path] = this;
                SaveJournal();
            }
        }

        public void AlsoFree(string copyPath)
        {
            lock (gate) { if (!released) extra.Add(copyPath); }
        }

        /// <summary>
        /// Only the first call removes the lease and unpins its files; later calls return true.
        /// Unpinning runs outside the lock. With waitMs, it polls every 100 ms until the file is
        /// online-only or time runs out, then returns whether it is.
        /// </summary>
        public bool Release(int waitMs = 0)
        {
            string[] paths;
            lock (gate)
            {
                if (released) return true;
                released = true;
                active.Remove(Path);
                SaveJournal();
                paths = new[] { Path }.Concat(extra).ToArray();
            }

            foreach (string p in paths)
                if (Unpin(p))
                {
                    long counted = p == Path ? Size : SafeLength(p);
                    lock (gate) pending[p] = counted;
                }

            if (waitMs > 0)
            {
                long deadline = Environment.TickCount64 + waitMs;
                while (!IsOnlineOnly(Path) && Environment.TickCount64 < deadline) Thread.Sleep(100);
            }
            return IsOnlineOnly(Path);
        }

        public void Dispose() => Release(0);

        private static long SafeLength(string p)
        {
            try { return new FileInfo(p).Length; } catch { return 0; }
        }
    }
}
