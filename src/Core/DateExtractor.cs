/*
 * Finds a capture date and camera make and model for photos and videos, and parses dates embedded
 * in file names. Read fetches the file through CloudFiles, then tries EXIF tags, QuickTime
 * metadata and movie headers in order, returning the first date that passes IsValid along with its
 * source. Make and model come from EXIF and are filled from QuickTime metadata when absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.QuickTime;

namespace SortMyPics.Core;

public sealed record MediaInfo(DateTime? Date, DateSource Source, string? Make, string? Model)
{
    public static readonly MediaInfo Empty = new(null, DateSource.None, null, null);

    /// <summary>
    /// Joins make and model unless the model already begins with the make's first word, ignoring
    /// case. Example: make "Acme Corp" with model "acme X1" gives "acme X1", while make "Acme" with
    /// model "X1" gives "Acme X1".
    /// </summary>
    public string Camera
    {
        get
        {
            string make = Make?.Trim() ?? "";
            string model = Model?.Trim() ?? "";
            if (make.Length == 0 && model.Length == 0) return "Unknown camera";
            if (model.Length == 0) return make;
            if (make.Length == 0) return model;
            if (!model.StartsWith(make.Split(' ')[0], StringComparison.OrdinalIgnoreCase))
                return make + " " + model;
            return model;
        }
    }
}

public static class DateExtractor
{
    private static readonly string[] ExifFormats =
    {
        "yyyy:MM:dd HH:mm:ss", "yyyy:MM:dd HH:mm:ss.fff", "yyyy:MM:dd HH:mm",
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy:MM:dd"
    };

    public static MediaInfo Read(string path, int minYear)
    {
        IReadOnlyList<MetadataExtractor.Directory> directories;
        // The lease is disposed when the try block ends, after the metadata has been read, which
        // releases a downloaded cloud file for eviction.
        try { using var _ = CloudFiles.Fetch(path); directories = ImageMetadataReader.ReadMetadata(path); }
        catch { return MediaInfo.Empty; }

        var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
        var sub = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();

        string? make = Clean(ifd0?.GetDescription(ExifDirectoryBase.TagMake));
        string? model = Clean(ifd0?.GetDescription(ExifDirectoryBase.TagModel));

        var exifCandidates = new (MetadataExtractor.Directory? Dir, int Tag)[]
        {
            (sub, ExifDirectoryBase.TagDateTimeOriginal),
            (sub, ExifDirectoryBase.TagDateTimeDigitized),
            (ifd0, ExifDirectoryBase.TagDateTime)
        };
        // Tries the original date, then the digitized date, then IFD0 DateTime. An unparseable or
        // out-of-range value falls through to the next tag.
        foreach ((MetadataExtractor.Directory? dir, int tag) in exifCandidates)
        {
            if (dir == null) continue;
            if (TryParseExif(dir.GetString(tag), out DateTime dt) && IsValid(dt, minYear))
                return new MediaInfo(dt, DateSource.Exif, make, model);
        }

        foreach (var qt in directories.OfType<QuickTimeMetadataHeaderDirectory>())
        {
            make ??= Clean(qt.GetString(QuickTimeMetadataHeaderDirectory.TagMake));
            model ??= Clean(qt.GetString(QuickTimeMetadataHeaderDirectory.TagModel));
            if (TryParseIso(qt.GetString(QuickTimeMetadataHeaderDirectory.TagCreationDate), out DateTime dt)
                && IsValid(dt, minYear))
                return new MediaInfo(dt, DateSource.Video, make, model);
        }
        foreach (var mv in directories.OfType<QuickTimeMovieHeaderDirectory>())
        {
            if (mv.TryGetDateTime(QuickTimeMovieHeaderDirectory.TagCreated, out DateTime utc))
            {
                // Treats the movie header time as UTC and converts it to local time. The result is
                // then marked Unspecified to match the zone-less EXIF dates.
                DateTime local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
                if (IsValid(local, minYear))
                    return new MediaInfo(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), DateSource.Video, make, model);
            }
        }

        return new MediaInfo(null, DateSource.None, make, model);
    }

    /// <summary>
    /// Rejects years before minYear and any date more than a day ahead of the local clock.
    /// </summary>
    public static bool IsValid(DateTime dt, int minYear) =>
        dt.Year >= minYear && dt <= DateTime.Now.AddDays(1);

    private static bool TryParseExif(string? raw, out DateTime dt)
    {
        dt = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        raw = raw.Trim('\0', ' ');
        return DateTime.TryParseExact(raw, ExifFormats, CultureInfo.InvariantCulture,
                                      DateTimeStyles.None, out dt);
    }

    private static bool TryParseIso(string? raw, out DateTime dt)
    {
        dt = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // Inserts a colon into a trailing offset so it parses, turning 2021-05-01T10:00:00+0200
        // into one ending +02:00. The result keeps the wall-clock time and drops the offset.
        raw = Regex.Replace(raw.Trim(), @"([+-]\d{2})(\d{2})$", "$1:$2");
        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                                    DateTimeStyles.None, out var dto))
        {
            dt = dto.DateTime;
            return true;
        }
        return false;
    }

    private static string? Clean(string? s)
    {
        s = s?.Trim('\0', ' ');
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Matches a 19xx or 20xx date with optional -, _ or . separators and an optional time, not
    /// bordered by other digits. Example: IMG_20230415_183012 gives 2023-04-15 18:30:12, and
    /// 20230415 alone gives noon that day.
    /// </summary>
    private static readonly Regex NameDateTime = new(
        @"(?<!\d)(?<y>(?:19|20)\d{2})[-_.]?(?<m>0[1-9]|1[0-2])[-_.]?(?<d>0[1-9]|[12]\d|3[01])" +
        @"(?:[-_ T.]?(?<H>[01]\d|2[0-3])[-_.:h]?(?<M>[0-5]\d)[-_.:m]?(?<S>[0-5]\d)(?:[.]?\d{3})?)?(?!\d)",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches thirteen-digit millisecond timestamps starting 13 to 19. These are used only when no
    /// date match yields a valid date.
    /// </summary>
    private static readonly Regex NameEpochMs = new(@"(?<!\d)(1[3-9]\d{11})(?!\d)", RegexOptions.Compiled);

    public static DateTime? FromFileName(string fileName, int minYear)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);

        // Tries each match in turn. An impossible date such as February 30 throws, and the loop
        // moves on to the next match.
        foreach (Match m in NameDateTime.Matches(name))
        {
            try
            {
                int y = int.Parse(m.Groups["y"].Value), mo = int.Parse(m.Groups["m"].Value),
                    d = int.Parse(m.Groups["d"].Value);
                DateTime dt = m.Groups["H"].Success
                    ? new DateTime(y, mo, d, int.Parse(m.Groups["H"].Value),
                                   int.Parse(m.Groups["M"].Value), int.Parse(m.Groups["S"].Value))
                    : new DateTime(y, mo, d, 12, 0, 0);
                if (IsValid(dt, minYear)) return dt;
            }
            catch (ArgumentOutOfRangeException)
            {
                continue;
            }
        }

        var epoch = NameEpochMs.Match(name);
        if (epoch.Success && long.TryParse(epoch.Value, out long ms))
        {
            var local = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
            if (IsValid(local, minYear)) return local;
        }

        return null;
    }

    public static string Describe(DateSource source) => source switch
    {
        DateSource.Exif => "EXIF date",
        DateSource.Video => "video date",
        DateSource.FileName => "date from file name",
        DateSource.FileModified => "file modified date",
        _ => "no date"
    };

}
