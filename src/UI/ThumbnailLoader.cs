/*
 * Decodes thumbnails on a fixed number of background STA threads. Request queues a job under a
 * lock and releases the semaphore once; each worker waits on it, then takes the newest priority
 * job, else the newest regular job, so both queues run last-in first-out. Regular jobs are
 * deduplicated by size and path until a worker finishes them; priority jobs are not, and only they
 * may decode video. Callbacks run on the worker thread.
 */
using SortMyPics.Core;
using System.Drawing;

namespace SortMyPics.UI;

internal sealed class ThumbnailLoader : IDisposable
{
    private volatile bool disposed;
    private readonly object gate = new();
    private readonly List<Job> jobs = new();
    private readonly List<Job> priority = new();
    private readonly HashSet<string> keys = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim signal = new(0);
    public ThumbnailLoader(int threads = 3)
    {
        for (int i = 0; i < threads; i++)
        {
            var t = new Thread(Work) { IsBackground = true, Name = $"Thumbnails{i}", Priority = ThreadPriority.BelowNormal };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }
    }
    public void Request(string path, int size, bool bypassCache, Action<Bitmap?> done, bool isPriority = false)
    {
        string key = $"{size}|{path}";
        lock (gate)
        {
            if (isPriority)
            {
                priority.Add(new Job(key, path, size, bypassCache, done));
            }
            else
            {
                // Skips a regular request whose size and path are already queued or loading; its
                // callback is never called.
                if (!keys.Add(key)) return;
                jobs.Add(new Job(key, path, size, bypassCache, done));
                if (jobs.Count > 500)
                {
                    // Past 500 queued, drops the 150 oldest without calling their callbacks.
                    foreach (var j in jobs.Take(150)) keys.Remove(j.Key);
                    jobs.RemoveRange(0, 150);
                }
            }
        }
        signal.Release();
    }
    public void Clear()
    {
        // Priority jobs survive; leftover semaphore counts only wake workers that find nothing and
        // wait again.
        lock (gate) { jobs.Clear(); keys.Clear(); }
    }
    private void Work()
    {
        while (!disposed)
        {
            signal.Wait();
            Job? job = null;
            bool regular = false;
            lock (gate)
            {
                if (priority.Count > 0)
                {
                    job = priority[^1];
                    priority.RemoveAt(priority.Count - 1);
                }
                else if (jobs.Count > 0)
                {
                    job = jobs[^1];
                    jobs.RemoveAt(jobs.Count - 1);
                    regular = true;
                }
            }
            if (job == null) continue;
            Bitmap? bmp = null;
            try { bmp = ImageLoader.Load(job.Path, job.Size, job.Bypass, decodeVideo: !regular); } catch { }
            if (regular) lock (gate) keys.Remove(job.Key);
            // If the callback throws, the bitmap is disposed here.
            try { job.Done(bmp); } catch { bmp?.Dispose(); }
        }
    }
    public void Dispose()
    {
        disposed = true;
        signal.Release(16);
    }
    private sealed record Job(string Key, string Path, int Size, bool Bypass, Action<Bitmap?> Done);
}
