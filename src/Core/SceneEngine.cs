/*
 * Turns a bitmap into a unit-length CLIP image embedding with ONNX Runtime and compares two such
 * embeddings. Embed scales and crops the photo to 224 pixels square and packs it into a
 * 1×3×224×224 tensor of R, G and B planes. It then runs the model under a lock and divides the
 * output by its length, so Similarity is a plain dot product.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SortMyPics.Core;

/// <summary>
/// What a photo shows, as a CLIP image embedding — a unit vector, so "similar scene" search is a
/// dot product.
/// </summary>
public sealed class SceneEngine : IDisposable
{
    private const int Size = 224;
    /// <summary>
    /// Per-channel values in R, G, B order, applied after pixels are scaled to 0..1.
    /// </summary>
    private static readonly float[] Mean = [0.48145466f, 0.4578275f, 0.40821073f];
    private static readonly float[] Std = [0.26862954f, 0.26130258f, 0.27577711f];

    private readonly InferenceSession session;
    private readonly string inputName;
    private readonly string outputName;
    /// <summary>
    /// Calls to Run on the shared session are serialised through this lock.
    /// </summary>
    private readonly object gate = new();

    public SceneEngine(string model)
    {
        using var options = AiModels.SessionOptions();
        session = new InferenceSession(model, options);
        // The first declared input is taken as the pixel tensor.
        inputName = session.InputMetadata.Keys.First();
        // Two embeddings come out — one for the picture, one for the caption. Only the picture's is wanted.
        outputName = session.OutputMetadata.Keys.FirstOrDefault(k => k == "image_embeds") ?? session.OutputMetadata.Keys.First();
    }

    public void Dispose() => session.Dispose();

    /// <summary>CLIP's own preprocessing: short side scaled to 224, centre-crop, CLIP's mean/std.</summary>
    public float[] Embed(Bitmap photo)
    {
        using var canvas = new Bitmap(Size, Size, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(canvas))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // Scales so the short side becomes 224. A 4000×3000 photo scales by 224/3000 to about
            // 298.7×224 and is drawn at x ≈ -37.3, so equal amounts are cropped from each side.
            var scale = Size / (float)Math.Min(photo.Width, photo.Height);
            var w = photo.Width * scale;
            var h = photo.Height * scale;
            g.DrawImage(photo, (Size - w) / 2, (Size - h) / 2, w, h);
        }

        var data = canvas.LockBits(new Rectangle(0, 0, Size, Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        // Rows are copied with their stride, which can include padding, and the loop below indexes
        // by that stride.
        var pixels = new byte[data.Stride * Size];
        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        var stride = data.Stride;
        canvas.UnlockBits(data);

        var tensor = new DenseTensor<float>([1, 3, Size, Size]);
        var t = tensor.Buffer.Span;
        var plane = Size * Size;
        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
            {
                var p = y * stride + x * 3;        // B, G, R
                var i = y * Size + x;
                // Planar layout: all red values first, then green, then blue, each plane holding
                // 224×224 entries.
                t[i] = (pixels[p + 2] / 255f - Mean[0]) / Std[0];               // R
                t[plane + i] = (pixels[p + 1] / 255f - Mean[1]) / Std[1];        // G
                t[2 * plane + i] = (pixels[p] / 255f - Mean[2]) / Std[2];        // B
            }

        IDisposableReadOnlyCollection<DisposableNamedOnnxValue> result;
        lock (gate)
            result = session.Run([NamedOnnxValue.CreateFromTensor(inputName, tensor)]);
        using (result)
        {
            var v = result.First(o => o.Name == outputName).AsTensor<float>().ToArray();
            // A zero-length output is returned unchanged, which avoids dividing by zero.
            var length = MathF.Sqrt(v.Sum(f => f * f));
            if (length > 0) for (var i = 0; i < v.Length; i++) v[i] /= length;     // a unit vector, so cosine is a dot product
            return v;
        }
    }

    /// <summary>
    /// The loop runs over a's length, so b must be at least as long. For two Embed outputs the sum
    /// is their cosine, from -1 to 1.
    /// </summary>
    public static float Similarity(float[] a, float[] b)
    {
        var sum = 0f;
        for (var i = 0; i < a.Length; i++) sum += a[i] * b[i];
        return sum;
    }
}
