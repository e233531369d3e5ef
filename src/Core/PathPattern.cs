using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace SortMyPics.Core;

/// <summary>
/// Expands folder and file-name patterns made of {tokens}: {name}, {ext}, {type}, {camera}, {make},
/// {model}, or any date format such as {yyyy}, {MMMM} or {yyyy-MM-dd_HH-mm-ss}. Text outside
/// braces is kept as written, and \ or / separates folder levels.
/// </summary>
public static class PathPattern
{
    private static readonly Regex Token = new(@"\{([^{}]+)\}");
    private static readonly char[] Invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '|', '?', '*', '\\', '/' }).Distinct().ToArray();

    public static string ExpandFolder(string pattern, DateTime date, string path, MediaInfo info) =>
        Path.Combine(pattern.Split('\\', '/')
            .Select(part => Clean(Expand(part, date, path, info)).Trim().TrimEnd('.'))
            .Where(part => part.Length > 0).ToArray());

    /// <summary>The new file name without its extension; the caller appends the original one.</summary>
    public static string ExpandFileName(string pattern, DateTime date, string path, MediaInfo info) =>
        Clean(Expand(pattern, date, path, info)).Trim();

    private static string Expand(string text, DateTime date, string path, MediaInfo info) =>
        Token.Replace(text, m => m.Groups[1].Value switch
        {
            "name" => Path.GetFileNameWithoutExtension(path),
            "ext" => Path.GetExtension(path).TrimStart('.').ToUpperInvariant(),
            "type" => MediaTypes.Classify(path) switch
            {
                MediaKind.Raw => "RAW", MediaKind.Video or MediaKind.Animation => "Videos", _ => "Photos"
            },
            "camera" => info.Camera,
            "make" => string.IsNullOrWhiteSpace(info.Make) ? "Unknown make" : info.Make!.Trim(),
            "model" => string.IsNullOrWhiteSpace(info.Model) ? "Unknown model" : info.Model!.Trim(),
            var format => date.ToString(format, CultureInfo.CurrentCulture)
        });

    /// <summary>Characters Windows doesn't allow in names become _.</summary>
    private static string Clean(string part) => new(part.Select(c => Invalid.Contains(c) ? '_' : c).ToArray());
}
