using System.Numerics;

namespace SortMyPics.Core;

/// <summary>
/// Groups near-duplicate photos, either by perceptual hash (same picture, resized/re-compressed)
/// or by CLIP scene embedding (same scene, different shot). Pairs are union-found into
/// components, so chains merge transitively.
/// </summary>
public static class SimilarFinder
{
    // Max Hamming distance of the 64-bit perceptual hash, per strictness level.
    public static int HashLimit(Strictness s) => s switch
    {
        Strictness.Strict => 4,
        Strictness.Loose => 12,
        _ => 8,
    };

    // Min cosine similarity of CLIP image embeddings, per strictness level.
    public static float SceneLimit(Strictness s) => s switch
    {
        Strictness.Strict => 0.93f,
        Strictness.Loose => 0.83f,
        _ => 0.88f,
    };

    /// <summary>
    /// Returns groups of similar photos (at least two each), best-quality-first.
    /// <paramref name="scene"/> loads a photo's embedding; only consulted for
    /// <see cref="SimilarMode.SameScene"/>.
    /// </summary>
    public static List<List<IndexedPhoto>> Find(
        IReadOnlyList<IndexedPhoto> photos,
        SimilarMode mode,
        Strictness strictness,
        Func<long, float[]> scene,
        IProgress<string>? progress,
        CancellationToken ct,
        IProgress<double>? fraction = null)
    {
        // Parallel rows call Union under a lock on this instance; Find runs only after
        // Parallel.For returns, so grouping reads a settled forest.
        var uf = new UnionFind(photos.Count);
        int rows = 0;
        int n = photos.Count;
        // With 250 photos, step is 2, so progress reports every second finished row plus the final
        // row.
        int step = Math.Max(1, n / 100); // ~100 progress ticks, not one per photo
        void rowDone()
        {
            // Rows finish out of order across threads, so the count is shared and bumped
            // atomically rather than taken from i.
            int r = Interlocked.Increment(ref rows);
            // Rows shrink as i grows, so the squared ease tracks comparison work: at half the
            // rows, 1 - 0.5² = 0.75.
            if (fraction != null && (r % step == 0 || r == n))
                fraction.Report(1.0 - Math.Pow((double)(n - r) / n, 2)); // ease out, hover near the end
        }

        if (mode == SimilarMode.NearDuplicate)
        {
            // Photos without a hash get 0 only to keep indexes aligned; the has array keeps them
            // out of every comparison.
            var hashes = photos.Select(p => p.Phash ?? 0).ToArray();
            var has = photos.Select(p => p.Phash != null).ToArray();
            var limit = HashLimit(strictness);
            Parallel.For(0, photos.Count, new ParallelOptions { CancellationToken = ct }, i =>
            {
                // Only j > i is checked, so each pair is compared once and the work per row falls
                // as i grows.
                if (has[i])
                    for (int j = i + 1; j < hashes.Length; j++)
                        if (has[j] && BitOperations.PopCount(hashes[i] ^ hashes[j]) <= limit)
                            lock (uf) uf.Union(i, j);
                rowDone();
            });
        }
        else
        {
            progress?.Report("Loading scene fingerprints…");
            // The embeddings are loaded up front and indexed like photos; null marks a photo with
            // no scene fingerprint.
            var vecs = photos.Select(p => p.HasScene ? scene(p.Id) : null).ToArray();
            var limit = SceneLimit(strictness);
            progress?.Report($"Comparing {photos.Count:N0} photos…");
            Parallel.For(0, photos.Count, new ParallelOptions { CancellationToken = ct }, i =>
            {
                var a = vecs[i];
                if (a != null)
                    for (int j = i + 1; j < vecs.Length; j++)
                    {
                        var b = vecs[j];
                        if (b != null && Dot(a, b) >= limit)
                            lock (uf) uf.Union(i, j);
                    }
                rowDone();
            });
        }

        // Groups are keyed by the root index, and singletons are dropped. Inside a group the best
        // quality comes first and the shorter path breaks ties. Larger groups come first, and then
        // the groups with more total bytes.
        return Enumerable.Range(0, photos.Count)
            .GroupBy(uf.Find)
            .Where(g => g.Count() > 1)
            .Select(g => g.OrderByDescending(i => Quality(photos[i])).ThenBy(i => photos[i].Path.Length)
                          .Select(i => photos[i]).ToList())
            .OrderByDescending(g => g.Count)
            .ThenByDescending(g => g.Sum(p => p.Size))
            .ToList();
    }

    /// <summary>Higher-resolution copy wins the keep-badge; size as tiebreaker.</summary>
    public static double Quality(IndexedPhoto p) => (double)p.Width * p.Height * 1000 + p.Size / 1e6;

    /// <summary>SIMD dot product — embeddings are unit-length, so this is cosine similarity.</summary>
    public static float Dot(float[] a, float[] b)
    {
        var acc = Vector<float>.Zero;
        int i = 0, step = Vector<float>.Count;
        // Whole SIMD blocks come first; the scalar loop adds the tail when the length isn't a
        // multiple of Vector<float>.Count. The caller must pass b at least as long as a.
        for (; i <= a.Length - step; i += step)
            acc += new Vector<float>(a, i) * new Vector<float>(b, i);
        float s = Vector.Sum(acc);
        for (; i < a.Length; i++) s += a[i] * b[i];
        return s;
    }

    sealed class UnionFind
    {
        readonly int[] parent;
        public UnionFind(int n) { parent = new int[n]; for (int i = 0; i < n; i++) parent[i] = i; }
        /// <summary>
        /// Path halving shortens chains as it walks, so repeated finds stay cheap.
        /// </summary>
        public int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        public void Union(int a, int b)
        {
            a = Find(a); b = Find(b);
            // The smaller index always becomes the root, so a group's root is its lowest photo
            // index.
            if (a != b) parent[Math.Max(a, b)] = Math.Min(a, b);
        }
    }
}
