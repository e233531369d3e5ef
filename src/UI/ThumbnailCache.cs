/*
 * Holds bitmaps keyed by path, ignoring case, in least-recently-used order, plus paths whose load
 * gave no bitmap; the dictionary points into the list, whose front is the newest use, and evicted
 * or removed bitmaps are disposed.
 */
using System.Drawing;

namespace SortMyPics.UI;

internal sealed class ThumbnailCache
{
    private readonly int capacity;
    private readonly Dictionary<string, LinkedListNode<(string Path, Bitmap Img)>> map = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<(string Path, Bitmap Img)> order = new();
    private readonly HashSet<string> failed = new(StringComparer.OrdinalIgnoreCase);
    public ThumbnailCache(int capacity) => this.capacity = capacity;
    public Bitmap? Get(string path)
    {
        if (!map.TryGetValue(path, out var n)) return null;
        // Moving the node to the front marks it most recently used, so eviction spares it.
        order.Remove(n);
        order.AddFirst(n);
        return n.Value.Img;
    }
    public bool HasFailed(string path) => failed.Contains(path);
    public void Add(string path, Bitmap? bmp)
    {
        Remove(path);
        if (bmp == null) { failed.Add(path); return; }
        failed.Remove(path);
        map[path] = order.AddFirst((path, bmp));
        // Evicts from the back; with capacity 0 the bitmap just added is itself disposed.
        while (order.Count > capacity)
        {
            var last = order.Last!;
            order.RemoveLast();
            map.Remove(last.Value.Path);
            last.Value.Img.Dispose();
        }
    }
    public void Remove(string path)
    {
        failed.Remove(path);
        if (!map.Remove(path, out var n)) return;
        order.Remove(n);
        n.Value.Img.Dispose();
    }
    public void Clear()
    {
        foreach (var item in order) item.Img.Dispose();
        order.Clear();
        map.Clear();
        failed.Clear();
    }
}
