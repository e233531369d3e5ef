using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;

namespace SortMyPics.Core;

/// <summary>Decodes photos with GDI+, turned upright by their EXIF orientation.</summary>
public static class ImageLoader
{
    /// <summary>The photo scaled so its long side is at most <paramref name="maxSize"/>, or null if it can't be read.</summary>
    public static Bitmap? Decode(string path, int maxSize)
    {
        try
        {
            // FromFile rather than FromStream: libgdiplus (Mono) gives a stream-read JPEG no EXIF properties.
            // It also keeps the file's byte order, but an orientation of 1 to 8 is the one non-zero byte in either.
            using var img = Image.FromFile(path);
            var flip = img.PropertyIdList.Contains(0x0112) ? img.GetPropertyItem(0x0112)!.Value!.Max() switch
            {
                2 => RotateFlipType.RotateNoneFlipX, 3 => RotateFlipType.Rotate180FlipNone,
                4 => RotateFlipType.Rotate180FlipX, 5 => RotateFlipType.Rotate90FlipX,
                6 => RotateFlipType.Rotate90FlipNone, 7 => RotateFlipType.Rotate270FlipX,
                8 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone
            } : RotateFlipType.RotateNoneFlipNone;
            double scale = Math.Min(1.0, (double)maxSize / Math.Max(img.Width, img.Height));
            var bmp = new Bitmap(Math.Max(1, (int)Math.Round(img.Width * scale)), Math.Max(1, (int)Math.Round(img.Height * scale)));
            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(img, 0, 0, bmp.Width, bmp.Height);
            }
            bmp.RotateFlip(flip);
            return bmp;
        }
        catch (Exception e) when (e is ArgumentException or OutOfMemoryException or ExternalException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A thumbnail: the shell's cached one unless <paramref name="bypassCache"/>, else the decoded
    /// photo; videos only get the shell's rendering, and only when <paramref name="decodeVideo"/> allows it.
    /// </summary>
    public static Bitmap? Load(string path, int size, bool bypassCache, bool decodeVideo)
    {
        if (!bypassCache && ShellThumbnail.Get(path, size, onlyIfCached: true) is { } cached) return cached;
        if (MediaTypes.CanDecode(path)) return Decode(path, size);
        return decodeVideo || MediaTypes.Classify(path) != MediaKind.Video ? ShellThumbnail.Get(path, size) : null;
    }
}
