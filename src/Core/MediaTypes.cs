using System.IO;

namespace SortMyPics.Core;

/// <summary>What a file is, by its extension.</summary>
public static class MediaTypes
{
    private static readonly HashSet<string> Photos = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".tif", ".tiff", ".heic", ".heif", ".webp", ".avif" };
    private static readonly HashSet<string> Raws = new(StringComparer.OrdinalIgnoreCase)
        { ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".dng", ".orf", ".rw2", ".raf", ".pef", ".srw", ".x3f", ".erf", ".kdc", ".mrw", ".3fr", ".iiq", ".rwl", ".raw" };
    private static readonly HashSet<string> Videos = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".m4v", ".mov", ".avi", ".mkv", ".wmv", ".mts", ".m2ts", ".3gp", ".mpg", ".mpeg", ".webm", ".flv" };
    private static readonly HashSet<string> Animations = new(StringComparer.OrdinalIgnoreCase) { ".gif" };
    /// <summary>What GDI+ decodes.</summary>
    private static readonly HashSet<string> Decodable = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff" };
    private static readonly HashSet<string> Taggable = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".jpe", ".jfif", ".tif", ".tiff" };

    /// <summary>Files kept beside their photo, with the dot.</summary>
    public static IEnumerable<string> Sidecar { get; } = [".xmp", ".aae", ".thm"];

    /// <summary>The kind of media, or null for anything that isn't a photo or a video.</summary>
    public static MediaKind? Classify(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        return Photos.Contains(ext) ? MediaKind.Photo : Raws.Contains(ext) ? MediaKind.Raw
             : Videos.Contains(ext) ? MediaKind.Video : Animations.Contains(ext) ? MediaKind.Animation : null;
    }

    public static bool CanDecode(string path) => Decodable.Contains(Path.GetExtension(path));

    /// <summary>JPEG and TIFF, the formats whose tags are written here.</summary>
    public static bool CanWriteTags(string path) => Taggable.Contains(Path.GetExtension(path));

    /// <summary>Names Windows gives screenshots: "Screenshot (12).png", "Screenshot 2023-05-14 153012.png".</summary>
    public static bool IsWindowsScreenshot(string fileName) =>
        System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(fileName),
            @"^Screenshot( \(\d+\)| \d{4}-\d\d-\d\d \d{6})?\.png$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}
