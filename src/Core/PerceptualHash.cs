using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;

namespace SortMyPics.Core;

/// <summary>
/// Perceptual hash (pHash): DCT of a 32×32 grayscale thumbnail, keep the 8×8 low-frequency
/// corner, threshold each coefficient against the median of its AC terms. 64 bits, so two hashes
/// compare with a xor and a popcount.
/// </summary>
public static class PerceptualHash
{
    const int N = 32;
    static readonly double[,] Cos = BuildCos();

    static double[,] BuildCos()
    {
        var c = new double[8, N];
        for (int u = 0; u < 8; u++)
            for (int x = 0; x < N; x++)
                c[u, x] = Math.Cos((2 * x + 1) * u * Math.PI / (2 * N));
        return c;
    }

    public static ulong Compute(Bitmap photo)
    {
        // Drawing into a fixed 32×32 image discards the aspect ratio and size, so resized copies
        // hash alike.
        using var thumb = new Bitmap(N, N, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(thumb))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(photo, 0, 0, N, N);
        }

        // Direct pixel reads — GetPixel would dominate the cost otherwise.
        var data = thumb.LockBits(new Rectangle(0, 0, N, N), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        // Stride may pad each row past 96 bytes, so offsets use stride rather than N*3.
        var px = new byte[data.Stride * N];
        Marshal.Copy(data.Scan0, px, 0, px.Length);
        int stride = data.Stride;
        thumb.UnlockBits(data);

        var gray = new double[N, N];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                // Format24bppRgb stores bytes as B, G, R, so the weights apply as 0.114·B +
                // 0.587·G + 0.299·R.
                int o = y * stride + x * 3; // BGR
                gray[y, x] = 0.114 * px[o] + 0.587 * px[o + 1] + 0.299 * px[o + 2];
            }

        // 2D DCT-II, only low frequencies.
        var d = new double[64];
        for (int u = 0; u < 8; u++)
            for (int v = 0; v < 8; v++)
            {
                double s = 0;
                for (int x = 0; x < N; x++)
                {
                    double row = 0;
                    // gray is indexed [x, y] here, so x walks rows. Both axes use the same basis,
                    // so this only transposes d.
                    for (int y = 0; y < N; y++) row += gray[x, y] * Cos[v, y];
                    s += row * Cos[u, x];
                }
                // Scaling factors are left out, because only comparisons against the median
                // matter.
                d[u * 8 + v] = s;
            }

        // Median of the 63 AC terms (skip DC at [0]). 32nd of the sorted set hits position 31.
        var sorted = d.Skip(1).Order();
        // The element at index 31 of the 63 sorted terms is the true median, with 31 below it and
        // 31 above.
        double median = sorted.ElementAt(31);

        ulong hash = 0;
        for (int i = 0; i < 64; i++)
            if (d[i] > median) hash |= 1UL << i;
        return hash;
    }

    /// <summary>Number of differing bits, 0–64.</summary>
    public static int Distance(ulong a, ulong b) => BitOperations.PopCount(a ^ b);
}
