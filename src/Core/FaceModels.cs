/*
 * Finds faces in a Bitmap with one ONNX detector session and turns each face that is large enough
 * into a unit-length embedding with a second recognizer session. Analyze copies the pixels once
 * into Pixels. Detect runs DetectRegion over the whole picture, and for large pictures also over
 * four overlapping corner tiles, then merges the boxes with Nms. Embed warps each face onto a
 * 112x112 grid, using SimilarityTransform fitted to the face's five landmarks. Both sessions run
 * under one shared lock, so concurrent callers queue for the model. Similarity is cosine only
 * because Embed normalizes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SortMyPics.Core;

/// <summary>A face found in a picture: where it is (as a fraction of the picture) and its details.</summary>
/// <param name="X">Left, relative to the picture's width.</param>
public sealed record DetectedFace(float X, float Y, float W, float H, float Score, float[] Embedding);

public sealed class FaceEngine : IDisposable
{
    /// <summary>
    /// The detector input is a square 640x640 tensor, and each region is scaled so its longer side
    /// fills it.
    /// </summary>
    private const int DetSize = 640;
    private const int AlignSize = 112;
    /// <summary>
    /// Applied per anchor to the geometric mean of the class and object scores.
    /// </summary>
    public const float MinScore = 0.8f;
    /// <summary>
    /// A box whose IoU with an already kept box is 0.3 or more is dropped.
    /// </summary>
    private const float NmsIou = 0.3f;
    /// <summary>
    /// Measured in photo pixels, and both width and height must reach it.
    /// </summary>
    private const int MinFacePixels = 30;
    public const float SamePerson = 0.42f;

    private readonly InferenceSession detector;
    private readonly InferenceSession recognizer;
    /// <summary>
    /// One lock guards both sessions, so only one Run from either model happens at a time.
    /// </summary>
    private readonly object gate = new();

    public FaceEngine(byte[] detectorModel, byte[] recognizerModel)
    {
        // The options object is only needed while the sessions are constructed, so it is disposed
        // once the constructor returns.
        using var options = AiModels.SessionOptions();
        detector = new InferenceSession(detectorModel, options);
        recognizer = new InferenceSession(recognizerModel, options);
    }

    public void Dispose()
    {
        detector.Dispose();
        recognizer.Dispose();
    }

    /// <summary>Finds the faces in a photo and computes a normalized embedding for each one that's big enough.</summary>
    public List<DetectedFace> Analyze(Bitmap photo)
    {
        var px = Pixels.From(photo);
        var found = Detect(px);
        var result = new List<DetectedFace>(found.Count);
        foreach (var face in found)
        {
            if (face.W < MinFacePixels || face.H < MinFacePixels) continue;
            var embedding = Embed(px, face.Landmarks);
            // Converts photo pixels to fractions, e.g. a face at x=400 in a 1600-wide photo gets
            // X=0.25.
            result.Add(new DetectedFace(face.X / px.Width, face.Y / px.Height, face.W / px.Width, face.H / px.Height, face.Score, embedding));
        }
        return result;
    }

    /// <summary>Cosine similarity of two normalized embeddings.</summary>
    public static float Similarity(float[] a, float[] b)
    {
        // Loops over a's length; for two unit vectors from Embed, the dot product is the cosine,
        // in [-1, 1].
        float sum = 0f;
        for (int i = 0; i < a.Length; i++)
            sum += a[i] * b[i];
        return sum;
    }

    private List<Raw> Detect(Pixels px)
    {
        // The whole-picture pass finds large faces; the tiles below give small faces a finer
        // scale.
        var found = DetectRegion(px, 0, 0, px.Width, px.Height);
        int longest = Math.Max(px.Width, px.Height);
        if (longest > 960)
        {
            // For a 4000x3000 photo, tile = max(640, 2000+500) = 2500, stepX = 1500 and stepY =
            // 500, so four 2500-pixel squares overlap in the middle at scale 0.256 instead of
            // 0.16.
            int tile = Math.Max(DetSize, longest / 2 + longest / 8);
            int stepX = Math.Max(1, px.Width - tile);
            // When a side is shorter than the tile, the step becomes 1 and Math.Min clips the
            // tile, e.g. a 400-high photo gets rows 0..399 and 1..399.
            int stepY = Math.Max(1, px.Height - tile);
            for (int ty = 0; ty <= 1; ty++)
            {
                for (int tx = 0; tx <= 1; tx++)
                {
                    int x = tx * stepX;
                    int y = ty * stepY;
                    found.AddRange(DetectRegion(px, x, y, Math.Min(tile, px.Width - x), Math.Min(tile, px.Height - y)));
                }
            }
        }
        // Faces found by both the full pass and a tile, or by two overlapping tiles, collapse here
        // into one box.
        return Nms(found);
    }

    private List<Raw> DetectRegion(Pixels px, int ox, int oy, int rw, int rh)
    {
        // For a 1600x1200 region the scale is 0.4, so 640x480 is filled and rows 480..639 keep
        // their zero padding.
        float scale = (float)DetSize / Math.Max(rw, rh);
        var input = new DenseTensor<float>(new[] { 1, 3, DetSize, DetSize });
        var span = input.Buffer.Span;
        const int plane = DetSize * DetSize;
        int width = Math.Min(DetSize, (int)Math.Round(rw * scale));
        int height = Math.Min(DetSize, (int)Math.Round(rh * scale));
        for (int y = 0; y < height; y++)
        {
            // Maps pixel centers onto pixel centers, so the resampled image isn't shifted by half
            // a pixel.
            float sy = oy + (y + 0.5f) / scale - 0.5f;
            for (int x = 0; x < width; x++)
            {
                px.Sample(ox + (x + 0.5f) / scale - 0.5f, sy, out var b, out var g, out var r);
                int i = y * DetSize + x;
                // Planar B, G, R with raw 0..255 values and no normalization.
                span[i] = b;
                span[plane + i] = g;
                span[2 * plane + i] = r;
            }
        }

        IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results;
        lock (gate)
        {
            // Only Run is locked; filling the tensor can overlap with another call's inference.
            results = detector.Run([NamedOnnxValue.CreateFromTensor("input", input)]);
        }
        using (results)
        {
            var outputs = results.ToDictionary(o => o.Name, o => o.AsTensor<float>());
            var faces = new List<Raw>();
            // The three strides give 80x80, 40x40 and 20x20 grids of one anchor per cell.
            foreach (int stride in new[] { 8, 16, 32 })
            {
                var cls = outputs[$"cls_{stride}"];
                var obj = outputs[$"obj_{stride}"];
                var bbox = outputs[$"bbox_{stride}"];
                var kps = outputs[$"kps_{stride}"];
                int cols = DetSize / stride;
                for (int row = 0; row < cols; row++)
                {
                    for (int col = 0; col < cols; col++)
                    {
                        int idx = row * cols + col;
                        // E.g. cls 0.9 and obj 0.8 give sqrt(0.72) ≈ 0.849, which passes 0.8.
                        float score = MathF.Sqrt(Math.Clamp(cls[0, idx, 0], 0f, 1f) * Math.Clamp(obj[0, idx, 0], 0f, 1f));
                        if (score < MinScore) continue;
                        // Offsets are in cells and sizes are log-scaled, both multiplied by the
                        // stride into detector pixels; dividing by scale and adding the region
                        // origin yields photo pixels.
                        float cx = (col + bbox[0, idx, 0]) * stride;
                        float cy = (row + bbox[0, idx, 1]) * stride;
                        float bw = MathF.Exp(bbox[0, idx, 2]) * stride;
                        float bh = MathF.Exp(bbox[0, idx, 3]) * stride;
                        var landmarks = new float[10];
                        for (int k = 0; k < 5; k++)
                        {
                            // Landmarks get the same conversion, so Embed can sample the photo
                            // directly.
                            landmarks[2 * k] = ox + (kps[0, idx, 2 * k] + col) * stride / scale;
                            landmarks[2 * k + 1] = oy + (kps[0, idx, 2 * k + 1] + row) * stride / scale;
                        }
                        faces.Add(new Raw(ox + (cx - bw / 2f) / scale, oy + (cy - bh / 2f) / scale, bw / scale, bh / scale, score, landmarks));
                    }
                }
            }
            return faces;
        }
    }

    private static List<Raw> Nms(List<Raw> boxes)
    {
        var kept = new List<Raw>();
        // Greedy: a box survives only if it overlaps no higher-scoring box that was already kept.
        foreach (var box in boxes.OrderByDescending(b => b.Score))
        {
            if (kept.All(k => Iou(k, box) < NmsIou))
                kept.Add(box);
        }
        return kept;
    }

    private static float Iou(Raw a, Raw b)
    {
        float left = Math.Max(a.X, b.X);
        float top = Math.Max(a.Y, b.Y);
        float right = Math.Min(a.X + a.W, b.X + b.W);
        float bottom = Math.Min(a.Y + a.H, b.Y + b.H);
        float overlap = Math.Max(0f, right - left) * Math.Max(0f, bottom - top);
        return overlap / (a.W * a.H + b.W * b.H - overlap);
    }

    private float[] Embed(Pixels px, float[] landmarks)
    {
        // The transform maps aligned-grid coordinates to photo coordinates, so each output pixel
        // pulls one bilinear sample and the result has no holes.
        var (a, b, tx, ty) = SimilarityTransform(landmarks);
        var input = new DenseTensor<float>(new[] { 1, 3, AlignSize, AlignSize });
        var span = input.Buffer.Span;
        const int plane = AlignSize * AlignSize;
        for (int y = 0; y < AlignSize; y++)
        {
            for (int x = 0; x < AlignSize; x++)
            {
                float sx = a * x - b * y + tx;
                float sy = b * x + a * y + ty;
                px.Sample(sx, sy, out var blue, out var green, out var red);
                int i = y * AlignSize + x;
                // This model gets R, G, B order, unlike the detector's B, G, R, again as raw
                // 0..255 values.
                span[i] = red;
                span[plane + i] = green;
                span[2 * plane + i] = blue;
            }
        }

        IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results;
        lock (gate)
        {
            results = recognizer.Run([NamedOnnxValue.CreateFromTensor("data", input)]);
        }
        using (results)
        {
            // Only the first output is read; it is scaled to unit length so Similarity gives the
            // cosine, and a zero vector is returned unchanged.
            var embedding = results.First().AsTensor<float>().ToArray();
            float norm = MathF.Sqrt(embedding.Sum(f => f * f));
            if (norm > 0f)
            {
                for (int i = 0; i < embedding.Length; i++)
                    embedding[i] /= norm;
            }
            return embedding;
        }
    }

    /// <summary>
    /// The rotation+scale (a, b) and translation mapping the aligned face's template points onto the detected landmarks.
    /// </summary>
    private static (float, float, float, float) SimilarityTransform(float[] lm)
    {
        // Closed-form least-squares fit of scale, rotation and translation, starting from both
        // point sets' centroids.
        double templateX = 0, templateY = 0, pointX = 0, pointY = 0;
        for (int i = 0; i < 5; i++)
        {
            templateX += Template[i, 0];
            templateY += Template[i, 1];
            pointX += lm[2 * i];
            pointY += lm[2 * i + 1];
        }
        templateX /= 5;
        templateY /= 5;
        pointX /= 5;
        pointY /= 5;

        double dot = 0, cross = 0, norm = 0;
        for (int i = 0; i < 5; i++)
        {
            double ux = Template[i, 0] - templateX;
            double uy = Template[i, 1] - templateY;
            double vx = lm[2 * i] - pointX;
            double vy = lm[2 * i + 1] - pointY;
            dot += ux * vx + uy * vy;
            cross += ux * vy - uy * vx;
            norm += ux * ux + uy * uy;
        }
        // a and b are scale times cosine and sine of the rotation; the translation then sends the
        // template centroid onto the landmark centroid.
        double a = dot / norm;
        double b = cross / norm;
        double tx = pointX - (a * templateX - b * templateY);
        double ty = pointY - (b * templateX + a * templateY);
        return ((float)a, (float)b, (float)tx, (float)ty);
    }

    /// <summary>
    /// Five reference points in the 112x112 aligned grid's coordinates.
    /// </summary>
    private static readonly float[,] Template =
    {
        { 38.2946f, 51.6963f },
        { 73.5318f, 51.5014f },
        { 56.0252f, 71.7366f },
        { 41.5493f, 92.3655f },
        { 70.7299f, 92.2041f },
    };

    /// <summary>
    /// Box and landmarks in photo pixels, before Analyze turns the box into fractions.
    /// </summary>
    private sealed record Raw(float X, float Y, float W, float H, float Score, float[] Landmarks);

    private sealed class Pixels
    {
        public int Width;
        public int Height;
        private int stride;
        private byte[] data = Array.Empty<byte>();

        public static Pixels From(Bitmap bmp)
        {
            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // 24bpp RGB is laid out in memory as B, G, R bytes per pixel, which is the order Add
            // reads; a row can be padded, so Stride is kept.
            var locked = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                var px = new Pixels
                {
                    Width = bmp.Width,
                    Height = bmp.Height,
                    stride = locked.Stride,
                    data = new byte[locked.Stride * bmp.Height],
                };
                // Copying lets the bitmap be unlocked at once, and sampling then works on a plain
                // array.
                Marshal.Copy(locked.Scan0, px.data, 0, px.data.Length);
                return px;
            }
            finally
            {
                bmp.UnlockBits(locked);
            }
        }

        /// <summary>Bilinear sample at a fractional position, edges clamped.</summary>
        public void Sample(float x, float y, out float b, out float g, out float r)
        {
            // Neighbours with zero weight are skipped in Add, and out-of-range ones are clamped,
            // so edge pixels repeat beyond the picture.
            int x0 = (int)MathF.Floor(x);
            int y0 = (int)MathF.Floor(y);
            float fx = x - x0;
            float fy = y - y0;
            b = g = r = 0f;
            Add(x0, y0, (1f - fx) * (1f - fy), ref b, ref g, ref r);
            Add(x0 + 1, y0, fx * (1f - fy), ref b, ref g, ref r);
            Add(x0, y0 + 1, (1f - fx) * fy, ref b, ref g, ref r);
            Add(x0 + 1, y0 + 1, fx * fy, ref b, ref g, ref r);
        }

        private void Add(int x, int y, float w, ref float b, ref float g, ref float r)
        {
            if (w <= 0f) return;
            x = Math.Clamp(x, 0, Width - 1);
            y = Math.Clamp(y, 0, Height - 1);
            int i = y * stride + x * 3;
            b += data[i] * w;
            g += data[i + 1] * w;
            r += data[i + 2] * w;
        }
    }
}
