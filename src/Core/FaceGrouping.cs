using System.Numerics;

namespace SortMyPics.Core;

public sealed record FaceCluster(List<FaceRow> Faces);

/// <summary>
/// Groups confirmed face crops into unnamed people. Two stages:
///
/// 1. Suggest — each unnamed face gets pulled to its nearest named person's centroid when
///    their embedding is really close. This is name propagation, the whole point of tagging.
/// 2. Cluster — leftover unnamed faces are grouped greedily (highest-scoring faces first, each
///    joining the closest group that is close enough) without ever putting two faces from the
///    same photo in one group: one photo can't contain the same person twice.
///
/// ArcFace embeddings are L2-normalised, so the dot product is cosine similarity.
/// </summary>
public static class FaceGrouping
{
    /// <summary>Min cosine similarity for a face to be pulled to a named person's centroid.</summary>
    public const float SuggestLimit = 0.45f;

    public static (List<FaceCluster> Groups, List<FaceRow> Singles) Build(PhotoIndex index, CancellationToken ct)
    {
        var all = index.AllFaces();
        var named = index.People();

        // Centroid per named person, computed from their confirmed-and-named crops.
        var centroids = new Dictionary<long, float[]>();
        foreach (var p in named)
        {
            // A person with no confirmed crops gets no centroid and so can never be suggested.
            var fs = all.Where(f => f.PersonId == p.Id && f.State == FaceState.Confirmed).ToList();
            if (fs.Count > 0) centroids[p.Id] = Mean(fs.Select(f => f.Embedding));
        }

        var unnamed = all.Where(f => f.State == FaceState.Unreviewed && f.PersonId == null).ToList();

        // Stage 1: propagate names.
        if (centroids.Count > 0)
        {
            // These (photo, person) pairs already hold that person, so no second face in the same
            // photo may be suggested as them.
            var taken = all.Where(f => f.PersonId != null && f.State != FaceState.Rejected)
                            .Select(f => (f.PhotoId, f.PersonId!.Value)).ToHashSet();
            var best = new Dictionary<(long, long), (long Id, float Sim)>(); // (photo, person) → closest crop there
            foreach (var f in unnamed)
            {
                ct.ThrowIfCancellationRequested();
                // Starting at SuggestLimit means a centroid counts only if it reaches the limit.
                // The >= lets a later centroid with an equal score win.
                long who = -1; float bestSim = SuggestLimit;
                foreach (var (pid, c) in centroids)
                {
                    // NotPerson excludes a person this face was marked as not being.
                    if (pid == f.NotPerson || taken.Contains((f.PhotoId, pid))) continue;
                    float s = SimilarFinder.Dot(f.Embedding, c);
                    if (s >= bestSim) { bestSim = s; who = pid; }
                }
                if (who < 0) continue;
                // A photo with two lookalikes mustn't take the same person twice: keep the closer one.
                var key = (f.PhotoId, who);
                // When two faces in one photo tie, the first one kept stays, because the replace
                // test uses a strict >.
                if (!best.TryGetValue(key, out var cur) || bestSim > cur.Sim)
                    best[key] = (f.Id, bestSim);
            }
            foreach (var g in best.GroupBy(kv => kv.Key.Item2))
                index.Suggest(g.Select(kv => kv.Value.Id).ToList(), g.Key);
            var claimed = best.Values.Select(v => v.Id).ToHashSet();
            // Faces that lost the per-photo contest stay unnamed and go on to clustering.
            unnamed = unnamed.Where(f => !claimed.Contains(f.Id)).ToList();
        }

        // Stage 2: cluster what's left; each run keeps the sum of its embeddings.
        var runs = new List<(float[] Sum, List<FaceRow> Faces, HashSet<long> Photos)>();
        // The highest scores seed runs first, so clearer faces set each run's direction.
        foreach (var f in unnamed.OrderByDescending(f => f.Score))
        {
            ct.ThrowIfCancellationRequested();
            // The clustering limit, SamePerson, is lower than SuggestLimit.
            int into = -1; float bestSim = FaceEngine.SamePerson;
            for (int i = 0; i < runs.Count; i++)
            {
                if (runs[i].Photos.Contains(f.PhotoId)) continue;
                // A run stores the sum of its embeddings; dividing by the sum's norm gives cosine
                // against the run's mean direction without renormalising after every add.
                float s = SimilarFinder.Dot(f.Embedding, runs[i].Sum) / Norm(runs[i].Sum);
                if (s >= bestSim) { bestSim = s; into = i; }
            }
            // The embedding is copied so that the summing below does not change the face's own
            // vector.
            if (into < 0) { runs.Add((f.Embedding.ToArray(), new() { f }, new() { f.PhotoId })); continue; }
            var acc = runs[into].Sum;
            for (int i = 0; i < acc.Length; i++) acc[i] += f.Embedding[i];
            runs[into].Faces.Add(f); runs[into].Photos.Add(f.PhotoId);
        }
        var groups = runs.OrderByDescending(g => g.Faces.Count).Where(g => g.Faces.Count > 1)
            .Select(g => new FaceCluster(g.Faces)).ToList();
        var singles = runs.Where(g => g.Faces.Count == 1).Select(g => g.Faces[0]).ToList();
        return (groups, singles);
    }

    static float[] Mean(IEnumerable<float[]> vectors)
    {
        float[]? acc = null;
        foreach (var v in vectors)
        {
            acc ??= new float[v.Length];
            for (int i = 0; i < v.Length; i++) acc[i] += v[i];
        }
        // The callers only pass non-empty sequences; an empty one would leave acc null.
        float n = Norm(acc!);
        for (int i = 0; i < acc!.Length; i++) acc[i] /= n; // unit-length so Dot ranks as cosine
        return acc!;
    }

    /// <summary>
    /// The 1e-6 floor keeps a zero vector from dividing by zero.
    /// </summary>
    static float Norm(float[] v) => MathF.Max(1e-6f, MathF.Sqrt(SimilarFinder.Dot(v, v)));
}
