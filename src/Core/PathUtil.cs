using System.IO;
using System.Threading;

namespace SortMyPics.Core;

/// <summary>Path helpers. Paths are compared case-insensitively, as Windows does.</summary>
public static class PathUtil
{
    private static readonly StringComparison Cmp = StringComparison.OrdinalIgnoreCase;

    /// <summary>The full path without a trailing separator (a drive or file-system root keeps its own).</summary>
    public static string Normalize(string path)
    {
        var full = Path.GetFullPath(path.Trim());
        var root = Path.GetPathRoot(full) ?? "";
        return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
    }

    public static bool IsSameOrUnder(string path, string root)
    {
        string p = Normalize(path), r = Normalize(root);
        if (p.Equals(r, Cmp)) return true;
        if (!r.EndsWith(Path.DirectorySeparatorChar.ToString())) r += Path.DirectorySeparatorChar;
        return p.StartsWith(r, Cmp);
    }

    /// <summary><paramref name="path"/> relative to <paramref name="root"/>, or the whole path when it isn't under it.</summary>
    public static string Relative(string root, string path)
    {
        string p = Normalize(path), r = Normalize(root);
        if (!IsSameOrUnder(p, r)) return p;
        return p.Length == r.Length ? "" : p.Substring(r.Length).TrimStart(Path.DirectorySeparatorChar);
    }

    public static bool Same(string? a, string b) => a != null && Normalize(a).Equals(Normalize(b), Cmp);

    /// <summary>
    /// <paramref name="dir"/>\<paramref name="name"/>, or name_1, name_2… when that is taken on disk
    /// or already in <paramref name="reserved"/>, so nothing is ever overwritten.
    /// </summary>
    public static string FreePath(string dir, string name, HashSet<string>? reserved = null)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var path = Path.Combine(dir, name);
        for (int i = 1; File.Exists(path) || Directory.Exists(path) || reserved?.Contains(path) == true; i++)
            path = Path.Combine(dir, $"{stem}_{i}{ext}");
        return path;
    }

    /// <summary>The folder names between <paramref name="root"/> and the file, outermost first.</summary>
    public static string[] FolderNames(string root, string file)
    {
        var dir = Path.GetDirectoryName(Normalize(file));
        if (dir == null || !IsSameOrUnder(dir, root)) return Array.Empty<string>();
        return Relative(root, dir).Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
    }

    public static bool IsLink(DirectoryInfo dir) => (dir.Attributes & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// Lists files depth first and unsorted. Unlike <c>SearchOption.AllDirectories</c> this skips
    /// folders that are both hidden and system (when <paramref name="skipHidden"/> is set), reports
    /// a folder it can't read and carries on, and does not follow links.
    /// </summary>
    public static IEnumerable<FileInfo> EnumerateFiles(string root, bool recurse, bool skipHidden, CancellationToken ct,
        Func<string, bool>? skipDir = null, Action<string, Exception>? cantRead = null)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = stack.Pop();
            FileSystemInfo[] entries;
            try { entries = new DirectoryInfo(dir).GetFileSystemInfos(); }
            catch (Exception e) { cantRead?.Invoke(dir, e); continue; }
            foreach (var e in entries)
            {
                if (e is DirectoryInfo sub)
                {
                    if (!recurse) continue;
                    var a = sub.Attributes;
                    // Links are skipped so a junction can't lead the walk into a loop or out of
                    // the tree.
                    if (IsLink(sub) || (skipHidden && (a & FileAttributes.Hidden) != 0 && (a & FileAttributes.System) != 0)) continue;
                    if (skipDir?.Invoke(sub.FullName) == true) continue;
                    stack.Push(sub.FullName);
                }
                else if (e is FileInfo f)
                    yield return f;
            }
        }
    }
}
