using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SortMyPics.Core;

public static class AiModels
{
    /// <summary>
    /// The scene tagger is a quantized CLIP-ViT-B/32 image encoder: it turns a photo into a 512-value fingerprint that can
    /// be compared against text descriptions of arbitrary concepts ("an aerial view", "cherry blossoms", ...). One model
    /// backs both the "tag with AI" picker and scene search, so a sort that tags and a later scene search agree.
    /// It's too big to embed, so it's downloaded on demand — see <see cref="DownloadSceneAsync"/>.
    /// </summary>
    public const string SceneFileName = "clip-vit-b32-vision-q8.onnx";

    public const string SceneUrl =
        "https://models.example/downloads/sortmypics/clip-vit-b32-vision-q8.onnx";

    /// <summary>
    /// The scene model's SHA-256, checked before it's used: it's a download, and it runs arbitrary code as whoever launches
    /// the app, so a file that doesn't match what was published is refused rather than loaded.
    /// </summary>
    public const string SceneSha256 = "583fd1110a514667812fee7d684952aaf82a99b959760c8d7dca7e0ab9839299";

    /// <summary>The scene model's exact size in bytes; a match is what "it's fully installed" means.</summary>
    public const long SceneBytes = 89_117_001;

    /// <summary>
    /// The scene engine if its model is installed, otherwise null. Loaded when the file appears, so installing it in a
    /// running session is enough, with no restart: the install dialog, the tagger, and scene search all call this rather
    /// than holding a copy.
    /// </summary>
    public static SceneEngine? Scene
    {
        get
        {
            lock (sceneGate)
            {
                // A null result isn't cached, so each call re-checks the disk until the file with
                // the exact size shows up, and the engine is then built once and kept.
                if (scene is null && SceneInstalled)
                    scene = new SceneEngine(ScenePath);
                return scene;
            }
        }
    }

    private static SceneEngine? scene;
    private static readonly object sceneGate = new();

    public static string ScenePath => Path.Combine(AppPaths.ModelsFolder, SceneFileName);

    /// <summary>
    /// A size check alone is used here and not the hash, because this runs on every Scene read
    /// until the model appears and hashing ~89 MB each time would be costly.
    /// </summary>
    public static bool SceneInstalled =>
        File.Exists(ScenePath) && new FileInfo(ScenePath).Length == SceneBytes;

    /// <summary>The face engine, built the first time something needs it — most of the app sorts other things.</summary>
    public static FaceEngine Faces => faces.Value;

    private static readonly Lazy<FaceEngine> faces = new(() =>
        new FaceEngine(Resource("face_detection_yunet_2023mar.onnx"), Resource("face_recognition_sface_2021dec.onnx")));

    /// <summary>
    /// Created fresh per model session rather than shared: an <c>InferenceSession</c> is thread-safe to run concurrently,
    /// but nodes with a thread pool of their own (attention, the big convolutions) would then run several at once on each
    /// core — across sessions when several engines each spin up their own, and under an installer still holding a CPU.
    /// Letting one session use most of the cores and queueing the engines for it is what the benchmark preferred.
    /// </summary>
    internal static SessionOptions SessionOptions() => new()
    {
        LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR,
        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 8),
    };

    private static byte[] Resource(string name)
    {
        // Models are embedded as resources named "SortMyPics.Models." plus the file name, so
        // renaming a model file means changing the name passed here too.
        using var stream = typeof(AiModels).Assembly.GetManifestResourceStream("SortMyPics.Models." + name)
            ?? throw new InvalidOperationException($"Model {name} is missing from this build.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Downloads the model into the models folder, verified against <see cref="SceneSha256"/>, then the caller uses it.
    /// Restarting isn't needed: <see cref="Scene"/> reads the file when something asks.
    /// </summary>
    public static async Task DownloadSceneAsync(IProgress<double> progress, CancellationToken ct)
    {
        // The download goes to a side file, so ScenePath only ever holds a file that passed the
        // hash check; SceneInstalled never sees a half-written model at the final path.
        var part = ScenePath + ".part";
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"SortMyPics/{typeof(AiModels).Assembly.GetName().Version}");
        using var response = await http.GetAsync(SceneUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // When the server sends no Content-Length, the published size stands in as the total, so
        // progress still moves toward 1; the Math.Min below caps it if more bytes arrive than
        // expected.
        var total = response.Content.Headers.ContentLength ?? SceneBytes;
        using var src = await response.Content.ReadAsStreamAsync(ct);
        // The write stream is closed by the end of this block, before Install hashes and moves the
        // file, so the hash covers every byte and the file isn't still held open when it's moved.
        using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
        {
            var buffer = new byte[64 * 1024];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                done += n;
                progress.Report(Math.Min(1d, done / (double)total));
            }
        }
        Install(part, deleteSource: true);
    }

    /// <summary>
    /// Installs a .onnx that's already on the computer — e.g. one handed over as the scene-model installer's first argument,
    /// so when that installer is cancelled the model still arrives, or to copy one from another install. The same SHA-256
    /// check as the download: a file that doesn't match what was published is refused, since this file runs arbitrary code.
    /// </summary>
    public static void InstallSceneFrom(string file) => Install(file, deleteSource: false);

    private static void Install(string file, bool deleteSource)
    {
        string hash;
        using (var fs = File.OpenRead(file))
            hash = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        // The expected hash is lowercase and ToHexString returns uppercase, so the lowercasing
        // above is required for this comparison to ever match.
        if (hash != SceneSha256)
        {
            if (deleteSource) File.Delete(file);
            throw new InvalidDataException("The downloaded model doesn't match the expected file (SHA-256 mismatch), so it wasn't installed.");
        }
        // A downloaded file is moved into place, while a user's own file is copied so their
        // original stays where it was.
        if (deleteSource) File.Move(file, ScenePath, overwrite: true);
        else File.Copy(file, ScenePath, overwrite: true);
    }
}
