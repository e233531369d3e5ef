using System.Drawing;
using System.Globalization;
using System.Text;
using ExifLibrary;

namespace SortMyPics.Core;

/// <summary>Reads and writes the EXIF fields Explorer shows for a photo. TagIO is the one place that
/// edits a file's metadata.</summary>
public static class TagIO
{
    /// <summary>The percent value Explorer pairs with each star rating, indexed by stars.</summary>
    private static readonly ushort[] RatingPercent = { 0, 1, 25, 50, 75, 99 };

    /// <summary>
    /// Builds the editor's view of one photo; a file whose tags fail to load comes back with Error
    /// set and Writable cleared instead of throwing.
    /// </summary>
    public static PhotoTags Read(string path)
    {
        // The lease is held for the whole read, so every open below works on the fetched file.
        using var lease = CloudFiles.Fetch(path);
        var t = new PhotoTags { Writable = MediaTypes.CanWriteTags(path) };

        ReadDimensions(path, t);

        if (t.Writable)
        {
            try
            {
                var props = ImageFile.FromFile(path, Encoding.UTF8).Properties;
                // Falls back from DateTimeOriginal to DateTimeDigitized to DateTime; AsDate drops
                // values from 1800 or earlier, so a zeroed date reads as none.
                t.DateTaken = AsDate(props.Get(ExifTag.DateTimeOriginal)) ?? AsDate(props.Get(ExifTag.DateTimeDigitized)) ?? AsDate(props.Get(ExifTag.DateTime));
                t.Title = Str(props, ExifTag.XPTitle) ?? Str(props, ExifTag.ImageDescription) ?? "";
                t.Subject = Str(props, ExifTag.XPSubject) ?? "";
                t.Keywords = Str(props, ExifTag.XPKeywords) ?? "";
                t.Comment = Str(props, ExifTag.XPComment) ?? "";
                t.Author = Str(props, ExifTag.XPAuthor) ?? Str(props, ExifTag.Artist) ?? "";
                t.Copyright = Str(props, ExifTag.Copyright) ?? "";
                t.Make = Str(props, ExifTag.Make) ?? "";
                t.Model = Str(props, ExifTag.Model) ?? "";
                // Out-of-range ratings read as the nearest valid value, so 7 shows as 5 stars and
                // a negative one as 0.
                t.Rating = Math.Clamp(AsInt(props.Get(ExifTag.Rating)) ?? 0, 0, 5);
                // A missing orientation reads as 1, the upright value.
                t.Orientation = AsInt(props.Get(ExifTag.Orientation)) ?? 1;
                t.Latitude = Coord(props.Get(ExifTag.GPSLatitude), props.Get(ExifTag.GPSLatitudeRef), "S");
                t.Longitude = Coord(props.Get(ExifTag.GPSLongitude), props.Get(ExifTag.GPSLongitudeRef), "W");
                // A location needs both halves; one without the other is dropped.
                if (t.Latitude is null || t.Longitude is null)
                    t.Latitude = t.Longitude = null;
                return t;
            }
            catch (Exception ex)
            {
                t.Error = ex.Message;
                // Clearing Writable here sends the file through the same fallback as formats that
                // cannot be edited.
                t.Writable = false;
            }
        }

        // Formats that cannot be edited here, and files whose tags failed to load, still get their date
        // the same way Sort reads it rather than pretending there is none.
        var m = DateExtractor.Read(path, minYear: 1801); // the same cutoff as AsDate
        t.DateTaken = m.Date;
        t.Make = m.Make ?? "";
        t.Model = m.Model ?? "";
        return t;
    }

    /// <summary>The pixel size as shown, with width and height swapped when the orientation tag turns
    /// the image a quarter.</summary>
    private static void ReadDimensions(string path, PhotoTags t)
    {
        // Leaves Width and Height untouched for formats the decoder cannot open.
        if (!MediaTypes.CanDecode(path)) return;

        try
        {
            // FromFile as in ImageLoader: libgdiplus (Mono) gives a stream-read photo no EXIF properties.
            using var img = Image.FromFile(path);
            t.Width = img.Width;
            t.Height = img.Height;

            if (Array.Exists(img.PropertyIdList, i => i == 0x0112))
            {
                var value = img.GetPropertyItem(0x0112).Value;
                // In the file's byte order under Mono: 1 to 8 is the one non-zero byte in either order.
                ushort o = value!.Max();
                // Orientations 5 to 8 turn the image a quarter, so a 4000×3000 photo with
                // orientation 6 shows as 3000×4000.
                if (o >= 5) (t.Width, t.Height) = (t.Height, t.Width);
            }
        }
        catch { /* decoders balk at odd files; the caller goes on without a size */ }
    }

    /// <summary>Saves only the fields that are in <paramref name="changes"/>; every other tag comes along
    /// because the file is rewritten whole. Keys come from <see cref="TagField"/>; values are a string,
    /// a local time, a rating, or a (latitude, longitude) pair / null for "remove the location". The
    /// write goes through <see cref="Rewrite"/> and the modified time survives it when
    /// <paramref name="preserveModified"/> is on.</summary>
    public static void Write(string path, IReadOnlyDictionary<TagField, object?> changes, bool preserveModified)
    {
        using var lease = CloudFiles.Fetch(path);
        Rewrite(path, preserveModified, p =>
        {
            // Changes are applied in the dictionary's order onto one property set, and the file is
            // saved once.
            foreach (var (field, value) in changes) Apply(p, field, value);
        });
    }

    /// <summary>Appends the keywords the file does not hold yet (compared case-insensitively) and
    /// returns those that were added; nothing is written when there are none.</summary>
    public static IReadOnlyList<string> AddKeywords(string path, IEnumerable<string> keywords, bool preserveModified)
    {
        using var lease = CloudFiles.Fetch(path);

        // Stored keywords are split only on ';', while Apply also splits on ','.
        var existing = (Str(ImageFile.FromFile(path, Encoding.UTF8).Properties, ExifTag.XPKeywords) ?? "")
            .Split(';').Select(k => k.Trim()).Where(k => k.Length > 0)
            .ToList();

        // Distinct also drops repeats inside the request, so "Cat", "cat" adds "Cat" once.
        var added = keywords.Select(k => k.Trim())
            .Where(k => k.Length > 0 && !existing.Contains(k, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Returning early with no new keywords leaves the file and its times untouched.
        if (added.Count == 0) return added;

        Rewrite(path, preserveModified, p =>
        {
            SetXp(p, ExifTag.XPKeywords, string.Join("; ", existing.Concat(added)));
        });
        return added;
    }

    /// <summary>Moves the Date taken by <paramref name="delta"/> and returns the new value.</summary>
    public static DateTime ShiftDate(string path, TimeSpan delta, bool preserveModified)
    {
        using var lease = CloudFiles.Fetch(path);
        // Read falls back to the date Sort uses, so a format that cannot be written still gets
        // this far and then fails in Rewrite.
        var taken = Read(path).DateTaken ?? throw new InvalidOperationException("it has no date taken to shift");
        // For example, 2021-05-01 10:00 plus 2 hours becomes 2021-05-01 12:00; the result is
        // written to all three date tags.
        var next = taken + delta;
        Write(path, new Dictionary<TagField, object?> { [TagField.DateTaken] = next }, preserveModified);
        return next;
    }

    /// <summary>Turns the orientation tag a quarter step: clockwise goes 1→6→3→8→1, and mirrored photos
    /// stay on their own ring 2→7→4→5→2. Any other value starts from the plain ring.</summary>
    public static void Rotate(string path, bool clockwise, bool preserveModified)
    {
        using var lease = CloudFiles.Fetch(path);
        var now = Read(path).Orientation;
        int[] plain = { 1, 6, 3, 8 };
        int[] mirrored = { 2, 7, 4, 5 };
        var ring = Array.IndexOf(plain, now) >= 0 ? plain
            : Array.IndexOf(mirrored, now) >= 0 ? mirrored
            : plain;
        // An unknown value falls on index 0 of the plain ring, so it is treated as 1.
        int at = Math.Max(0, Array.IndexOf(ring, now));
        // Adding Length - 1 steps back one place without a negative modulus: counter-clockwise
        // from 1 (index 0) gives index 3, which is 8.
        int next = ring[(at + (clockwise ? 1 : ring.Length - 1)) % ring.Length];
        Rewrite(path, preserveModified, p => p.Set(ExifTag.Orientation, (ExifLibrary.Orientation)next));
    }

    private static void Rewrite(string path, bool preserveModified, Action<ExifPropertyCollection<ExifProperty>> edit)
    {
        // Checked before anything is read, so a read-only format fails here and its file is never
        // opened.
        if (!MediaTypes.CanWriteTags(path))
            throw new NotSupportedException($"{Path.GetExtension(path).ToUpperInvariant().TrimStart('.')} files are read-only here (JPEG and TIFF can be edited)");
        var info = new FileInfo(path);
        if (info.IsReadOnly) throw new IOException("the file is read-only");

        // Both times are captured before the rewrite because replacing the file resets them.
        var created = info.CreationTime;
        var modified = info.LastWriteTime;

        var file = ImageFile.FromFile(path, Encoding.UTF8);
        edit(file.Properties);

        // Same folder, so the File.Move that follows never has to cross a volume; the GUID keeps two
        // writes to one photo from fighting over a name, and the finally deletes whatever a failure
        // left behind.
        var temp = Path.Combine(info.DirectoryName!, $".{info.Name}.{Guid.NewGuid():N}.tmp");
        try
        {
            // Writing to a temp file first means a failed save never touches the original.
            file.Save(temp);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp name is gone, so this only removes leftovers from a
            // failed save or move.
            if (File.Exists(temp)) File.Delete(temp);
        }

        // Replacing the file resets its times: Created always comes back, Modified only when asked.
        File.SetCreationTime(path, created);
        if (preserveModified) File.SetLastWriteTime(path, modified);
    }

    /// <summary>XP* fields are what Explorer reads and writes; blank text removes the tag.</summary>
    private static void SetXp(ExifPropertyCollection<ExifProperty> p, ExifTag tag, string s)
    {
        if (string.IsNullOrWhiteSpace(s)) p.Remove(tag);
        else p.Set(new WindowsByteString(tag, s.Trim()));
    }

    private static void SetAscii(ExifPropertyCollection<ExifProperty> p, ExifTag tag, string s)
    {
        if (string.IsNullOrWhiteSpace(s)) p.Remove(tag);
        else p.Set(new ExifAscii(tag, s.Trim(), Encoding.UTF8));
    }

    /// <summary>
    /// Converts decimal degrees to degrees, minutes and seconds; the sign goes into the Ref tag.
    /// For example, 48.8584 becomes 48°, 51′, 30.24″.
    /// </summary>
    private static void SetCoord(ExifPropertyCollection<ExifProperty> p, ExifTag tag, double value)
    {
        var abs = Math.Abs(value);
        var deg = Math.Floor(abs);
        var min = (abs - deg) * 60;
        var whole = Math.Floor(min);
        var sec = (min - whole) * 60;
        p.Set(new GPSLatitudeLongitude(tag,
        [
            new MathEx.UFraction32((uint)deg, 1),
            new MathEx.UFraction32((uint)whole, 1),
            new MathEx.UFraction32((uint)Math.Round(sec * 10000), 10000),
        ]));
    }

    private static void Apply(ExifPropertyCollection<ExifProperty> p, TagField field, object? value)
    {
        // Text fields use s!, so a null value for them reaches SetXp or SetAscii as null, and
        // IsNullOrWhiteSpace treats that as removal.
        var s = value as string;
        switch (field)
        {
            case TagField.DateTaken:
                // Any value that is not a DateTime, including null, removes all three date tags.
                if (value is DateTime d)
                {
                    p.Set(ExifTag.DateTimeOriginal, d);
                    p.Set(ExifTag.DateTimeDigitized, d);
                    p.Set(ExifTag.DateTime, d);
                }
                else
                {
                    p.Remove(ExifTag.DateTimeOriginal);
                    p.Remove(ExifTag.DateTimeDigitized);
                    p.Remove(ExifTag.DateTime);
                }
                break;

            // Title is written to both the XP tag and ImageDescription, matching the two places
            // Read looks.
            case TagField.Title: SetXp(p, ExifTag.XPTitle, s!); SetAscii(p, ExifTag.ImageDescription, s!); break;
            case TagField.Subject: SetXp(p, ExifTag.XPSubject, s!); break;
            case TagField.Keywords:
                // Either ';' or ',' separates keywords; repeats are dropped regardless of case.
                var unique = (s ?? "").Split(';', ',').Select(k => k.Trim()).Where(k => k.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                SetXp(p, ExifTag.XPKeywords, string.Join("; ", unique));
                break;
            case TagField.Comment: SetXp(p, ExifTag.XPComment, s!); break;
            case TagField.Author: SetXp(p, ExifTag.XPAuthor, s!); SetAscii(p, ExifTag.Artist, s!); break;
            case TagField.Copyright: SetAscii(p, ExifTag.Copyright, s!); break;
            case TagField.Make: SetAscii(p, ExifTag.Make, s!); break;
            case TagField.Model: SetAscii(p, ExifTag.Model, s!); break;

            case TagField.Rating:
                // Zero stars clears both rating tags.
                int n = value is int v ? Math.Clamp(v, 0, 5) : 0;
                if (n == 0) { p.Remove(ExifTag.Rating); p.Remove(ExifTag.RatingPercent); }
                else
                {
                    p.Set(ExifTag.Rating, (ushort)n);
                    // Rating and RatingPercent are written together, so 3 stars also stores 50
                    // through the table.
                    p.Set(ExifTag.RatingPercent, RatingPercent[n]);
                }
                break;

            case TagField.Gps:
                // Only a (double, double) tuple sets a location; anything else, null included,
                // removes all four GPS tags.
                if (value is ValueTuple<double, double> loc)
                {
                    var (lat, lon) = loc;
                    SetCoord(p, ExifTag.GPSLatitude, lat);
                    // Zero counts as north and east.
                    p.Set(ExifTag.GPSLatitudeRef, lat >= 0 ? GPSLatitudeRef.N : GPSLatitudeRef.S);
                    SetCoord(p, ExifTag.GPSLongitude, lon);
                    p.Set(ExifTag.GPSLongitudeRef, lon >= 0 ? GPSLongitudeRef.E : GPSLongitudeRef.W);
                }
                else
                {
                    p.Remove(ExifTag.GPSLatitude); p.Remove(ExifTag.GPSLatitudeRef);
                    p.Remove(ExifTag.GPSLongitude); p.Remove(ExifTag.GPSLongitudeRef);
                }
                break;
        }
    }

    private static DateTime? AsDate(ExifProperty? prop) =>
        prop?.Value is DateTime d && d.Year > 1800 ? d : null;

    private static int? AsInt(ExifProperty? prop)
    {
        // Any value Convert cannot turn into an int reads as missing instead of throwing.
        try { return prop?.Value is { } v ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : null; }
        catch { return null; }
    }

    /// <summary>Trimmed text of whichever shape the tag arrived in — ExifAscii keeps its padding and the
    /// writer may have stored it NUL-terminated, so it is trimmed rather than compared as stored.</summary>
    private static string? Str(ExifPropertyCollection<ExifProperty> p, ExifTag tag)
    {
        var s = p.Get(tag)?.Value?.ToString()?.Trim('\0', ' ');
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>Turns the degrees, minutes and seconds of a <see cref="GPSLatitudeLongitude"/> into
    /// signed decimal degrees; a ref starting with <paramref name="negative"/>, or spelled out as
    /// "South"/"West", makes it negative. Null when the tag is missing.</summary>
    private static double? Coord(ExifProperty? value, ExifProperty? reference, string negative)
    {
        if (value is not GPSLatitudeLongitude dms) return null;
        // Denominators are raised to at least 1 so a zero denominator cannot divide by zero. For
        // example, 48/1, 51/1 and 302400/10000 make 48.8584.
        double v = dms.Degrees.Numerator / (double)Math.Max(1u, dms.Degrees.Denominator)
            + dms.Minutes.Numerator / (double)Math.Max(1u, dms.Minutes.Denominator) / 60
            + dms.Seconds.Numerator / (double)Math.Max(1u, dms.Seconds.Denominator) / 3600;
        var r = reference?.Value?.ToString() ?? "";
        bool neg = r.StartsWith(negative, StringComparison.OrdinalIgnoreCase) || r is "South" or "West";
        return neg ? -v : v;
    }

    /// <summary>The edit box's own text for a fix, in decimal degrees to six places, or "" if there is no fix.</summary>
    public static string FormatGps(double? lat, double? lon) =>
        lat is { } la && lon is { } lo
            ? FormattableString.Invariant($"{la:0.######}, {lo:0.######}")
            : "";

    /// <summary>Parses "lat, lon" in decimal degrees as <see cref="FormatGps"/> writes it; commas,
    /// semicolons and spaces all count as the separator, and both values must lie in range.</summary>
    public static bool TryParseGps(string text, out double lat, out double lon)
    {
        lon = lat = 0;
        // Because spaces also separate, "48.8584, 2.2945" splits into two parts, and a sign
        // followed by a space splits into three and fails.
        var parts = text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lon)
            && lat is >= -90 and <= 90 && lon is >= -180 and <= 180;
    }
}
