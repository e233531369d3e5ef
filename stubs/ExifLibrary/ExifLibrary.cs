// Stand-in for the ExifLibNet package's API (namespace ExifLibrary), which no registry here serves,
// written from the calls in src/Core/TagIO.cs. It reads and writes IFD0 and its Exif and GPS IFDs in
// a JPEG's APP1 "Exif" segment or a TIFF file. In a JPEG only that segment changes; the image data
// and every other segment are copied byte for byte.
using System.Globalization;
using System.IO;
using System.Text;

namespace ExifLibrary;

/// <summary>The EXIF tags TagIO uses; the value is the IFD (0 = IFD0, 1 = Exif, 2 = GPS) &lt;&lt; 16 | tag id.</summary>
public enum ExifTag
{
    ImageDescription = 0x010E, Make = 0x010F, Model = 0x0110, Orientation = 0x0112, DateTime = 0x0132,
    Artist = 0x013B, Rating = 0x4746, RatingPercent = 0x4749, Copyright = 0x8298,
    XPTitle = 0x9C9B, XPComment = 0x9C9C, XPAuthor = 0x9C9D, XPKeywords = 0x9C9E, XPSubject = 0x9C9F,
    DateTimeOriginal = 0x1_9003, DateTimeDigitized = 0x1_9004,
    GPSLatitudeRef = 0x2_0001, GPSLatitude = 0x2_0002, GPSLongitudeRef = 0x2_0003, GPSLongitude = 0x2_0004,
}

public enum GPSLatitudeRef { N, S }
public enum GPSLongitudeRef { E, W }
/// <summary>The EXIF orientation value, 1 (upright) to 8.</summary>
public enum Orientation : ushort { Normal = 1 }

public static class MathEx
{
    public readonly record struct UFraction32(uint Numerator, uint Denominator);
}

/// <summary>One tag with its decoded value and the TIFF type and bytes it is stored as.</summary>
public class ExifProperty(ExifTag tag, object? value, ushort type, Func<bool, byte[]> encode)
{
    public ExifTag Tag { get; } = tag;
    public object? Value { get; } = value;
    internal ushort Type { get; } = type;
    /// <summary>The stored bytes for a big-endian (true) or little-endian file.</summary>
    internal byte[] Encode(bool bigEndian) => encode(bigEndian);
}

/// <summary>Text in a BYTE tag as UTF-16LE, the XP* fields Explorer shows.</summary>
public sealed class WindowsByteString(ExifTag tag, string value)
    : ExifProperty(tag, value, 1, _ => Encoding.Unicode.GetBytes(value + "\0"));

public sealed class ExifAscii(ExifTag tag, string value, Encoding encoding)
    : ExifProperty(tag, value, 2, _ => encoding.GetBytes(value + "\0"));

/// <summary>Degrees, minutes and seconds as three RATIONALs.</summary>
public sealed class GPSLatitudeLongitude(ExifTag tag, MathEx.UFraction32[] value)
    : ExifProperty(tag, value, 5, be => value.SelectMany(f => Bin.W32(f.Numerator, be).Concat(Bin.W32(f.Denominator, be))).ToArray())
{
    public MathEx.UFraction32 Degrees => ((MathEx.UFraction32[])Value!)[0];
    public MathEx.UFraction32 Minutes => ((MathEx.UFraction32[])Value!)[1];
    public MathEx.UFraction32 Seconds => ((MathEx.UFraction32[])Value!)[2];
}

internal static class Bin
{
    public static ushort U16(byte[] a, long at, bool be) => (ushort)(be ? a[at] << 8 | a[at + 1] : a[at + 1] << 8 | a[at]);
    public static uint U32(byte[] a, long at, bool be) => be ? (uint)U16(a, at, be) << 16 | U16(a, at + 2, be) : (uint)U16(a, at + 2, be) << 16 | U16(a, at, be);
    public static byte[] W16(ushort v, bool be) => be ? [(byte)(v >> 8), (byte)v] : [(byte)v, (byte)(v >> 8)];
    public static byte[] W32(uint v, bool be) => be ? [.. W16((ushort)(v >> 16), be), .. W16((ushort)v, be)] : [.. W16((ushort)v, be), .. W16((ushort)(v >> 16), be)];
    /// <summary>Bytes per value of a TIFF type; 0 for a type this reader does not know.</summary>
    public static int Size(ushort type) => type switch { 1 or 2 or 6 or 7 => 1, 3 or 8 => 2, 4 or 9 or 11 or 13 => 4, 5 or 10 or 12 => 8, _ => 0 };
    public static byte[] Slice(byte[] a, long at, long n) { var r = new byte[n]; Array.Copy(a, at, r, 0, n); return r; }
}

/// <summary>
/// The tags of IFD0, the Exif IFD and the GPS IFD of one TIFF structure. Render keeps the bytes as
/// read, less a tail made only of those IFDs and their values (so a file edited again does not
/// grow), and writes the three IFDs after them. Strips, tiles, the thumbnail, the next IFD, the
/// Interop IFD and the MakerNote (whose own offsets may count from the TIFF header) never move.
/// </summary>
public sealed class ExifPropertyCollection<T> where T : ExifProperty
{
    private sealed record Entry(ushort Type, uint Count, byte[] Data, long From = -1, bool Pinned = false);
    private const ushort ExifPointer = 0x8769, GpsPointer = 0x8825, MakerNote = 0x927C;
    private static readonly string[] DateFormats = ["yyyy:MM:dd HH:mm:ss", "yyyy:MM:dd HH:mm", "yyyy:MM:dd"];
    private readonly byte[] b;
    private readonly bool be;
    private readonly Encoding enc;
    /// <summary>IFD0, Exif, GPS. Pinned entries (unknown type, MakerNote, bad offset) hold their 4-byte field as read.</summary>
    private readonly SortedDictionary<ushort, Entry>[] ifds = [new(), new(), new()];
    /// <summary>Byte ranges of those IFDs and of their values, which Render may drop from the end.</summary>
    private readonly List<(long Start, long End)> rewritten = [];
    /// <summary>Render keeps at least the bytes before this.</summary>
    private long floor = 8;
    /// <summary>IFD0's link to the next IFD (a JPEG's thumbnail, a TIFF's next page), kept as read.</summary>
    private readonly uint next;

    internal ExifPropertyCollection(byte[]? tiff, Encoding encoding)
    {
        enc = encoding;
        b = tiff ?? [(byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0];
        be = b.Length >= 8 && b[0] == 'M';
        if (b.Length < 8 || b[0] != b[1] || b[0] != 'I' && !be || Bin.U16(b, 2, be) != 42)
            throw new InvalidDataException("the EXIF data has no valid TIFF header");
        if (tiff == null) return;
        next = ReadIfd(ifds[0], Bin.U32(b, 4, be), rewritten);
        foreach (var (k, tag) in new[] { (1, ExifPointer), (2, GpsPointer) })
            if (ifds[0].TryGetValue(tag, out var e) && ifds[0].Remove(tag) && e.Data.Length == 4)
                ReadIfd(ifds[k], Bin.U32(e.Data, 0, be), rewritten);
        Protect(ifds[0]);
        if (ifds[1].TryGetValue(0xA005, out var interop) && interop.Data.Length == 4) Keep(Bin.U32(interop.Data, 0, be));
        if (next != 0) Keep(next);
    }

    private uint ReadIfd(IDictionary<ushort, Entry> d, uint at, List<(long Start, long End)> ranges)
    {
        if (at < 8 || at + 2L > b.Length) throw new InvalidDataException("an EXIF directory lies outside the data");
        long n = Bin.U16(b, at, be), end = at + 2 + 12 * n;
        if (end + 4 > b.Length) throw new InvalidDataException("an EXIF directory runs past the data");
        ranges.Add((at, end + 4));
        for (long e = at + 2; e < end; e += 12)
        {
            ushort tag = Bin.U16(b, e, be), type = Bin.U16(b, e + 2, be);
            uint count = Bin.U32(b, e + 4, be);
            long size = Bin.Size(type) * (long)count, from = size > 4 ? Bin.U32(b, e + 8, be) : e + 8;
            bool bad = size == 0 || from + size > b.Length, maker = tag == MakerNote && size > 4;
            if (bad || maker) d[tag] = new(type, count, Bin.Slice(b, e + 8, 4), Pinned: true);
            else d[tag] = new(type, count, Bin.Slice(b, from, size), size > 4 ? from : -1);
            if (size == 0) floor = b.Length;
            else if (maker && !bad) floor = Math.Max(floor, from + size);
            else if (size > 4 && !bad) ranges.Add((from, from + size));
        }
        return Bin.U32(b, end, be);
    }

    /// <summary>An IFD that stays where it is, with its values and the data it points at.</summary>
    private void Keep(uint at)
    {
        var d = new Dictionary<ushort, Entry>();
        var r = new List<(long Start, long End)>();
        try { if (ReadIfd(d, at, r) != 0) floor = b.Length; }
        catch (InvalidDataException) { floor = b.Length; }
        floor = Math.Max(floor, r.Select(x => x.End).DefaultIfEmpty(0).Max());
        Protect(d);
    }

    /// <summary>Keeps the strips, tiles or thumbnail an IFD points at; SubIFDs or unreadable pointers keep everything.</summary>
    private void Protect(IDictionary<ushort, Entry> d)
    {
        if (d.ContainsKey(0x014A)) floor = b.Length;
        foreach (var (offsets, lengths) in new (ushort, ushort)[] { (0x0111, 0x0117), (0x0144, 0x0145), (0x0201, 0x0202) })
        {
            if (!d.TryGetValue(offsets, out var o)) continue;
            if (!d.TryGetValue(lengths, out var n) || Nums(o) is not { } a || Nums(n) is not { } c) { floor = b.Length; continue; }
            for (int i = 0; i < Math.Min(a.Length, c.Length); i++) floor = Math.Max(floor, (long)a[i] + c[i]);
        }
    }

    private uint[]? Nums(Entry e) => e.Pinned || e.Type is not (3 or 4) ? null
        : Enumerable.Range(0, (int)e.Count).Select(i => e.Type == 3 ? Bin.U16(e.Data, i * 2, be) : Bin.U32(e.Data, i * 4, be)).ToArray();

    public ExifProperty? Get(ExifTag tag)
    {
        if (!ifds[(int)tag >> 16].TryGetValue((ushort)tag, out var e) || e.Pinned) return null;
        var d = e.Data;
        object? v = e.Type switch
        {
            1 or 7 when (ushort)tag is >= 0x9C9B and <= 0x9C9F => Encoding.Unicode.GetString(d).TrimEnd('\0'),
            2 => enc.GetString(d).TrimEnd('\0'),
            3 when d.Length >= 2 => Bin.U16(d, 0, be),
            4 when d.Length >= 4 => Bin.U32(d, 0, be),
            5 when d.Length == 24 => Enumerable.Range(0, 3).Select(i => new MathEx.UFraction32(Bin.U32(d, i * 8, be), Bin.U32(d, i * 8 + 4, be))).ToArray(),
            _ => null,
        };
        if (v is string s && tag is ExifTag.DateTime or ExifTag.DateTimeOriginal or ExifTag.DateTimeDigitized
            && DateTime.TryParseExact(s.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            v = date;
        return v is MathEx.UFraction32[] f ? new GPSLatitudeLongitude(tag, f) : new ExifProperty(tag, v, e.Type, _ => d);
    }

    public void Set(ExifProperty p)
    {
        var d = p.Encode(be);
        ifds[(int)p.Tag >> 16][(ushort)p.Tag] = new(p.Type, (uint)(d.Length / Bin.Size(p.Type)), d);
    }

    public void Set(ExifTag tag, DateTime value) => Set(new ExifAscii(tag, value.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture), Encoding.ASCII));
    public void Set(ExifTag tag, ushort value) => Set(new ExifProperty(tag, value, 3, be => Bin.W16(value, be)));
    public void Set(ExifTag tag, Orientation value) => Set(tag, (ushort)value);
    public void Set(ExifTag tag, GPSLatitudeRef value) => Set(new ExifAscii(tag, value.ToString(), Encoding.ASCII));
    public void Set(ExifTag tag, GPSLongitudeRef value) => Set(new ExifAscii(tag, value.ToString(), Encoding.ASCII));
    public void Remove(ExifTag tag) => ifds[(int)tag >> 16].Remove((ushort)tag);

    /// <summary>The TIFF structure with the edits: the kept bytes, then the Exif, GPS and IFD0 directories.</summary>
    internal byte[] Render()
    {
        long keep = b.Length;
        // Drops the tail while rewritten ranges cover it (allowing one pad byte between them).
        for (bool more = true; more;)
        {
            more = false;
            foreach (var (s, e) in rewritten)
                if (s < keep && e >= keep - 1) { keep = s; more = true; }
        }
        keep = Math.Min(b.Length, Math.Max(keep, floor));
        var o = new MemoryStream();
        o.Write(b, 0, (int)keep);
        if (o.Length % 2 == 1) o.WriteByte(0);
        // Added when missing, as the EXIF standard asks: ExifVersion 2.3 and GPSVersionID 2.3.0.0.
        if (ifds[1].Count > 0 && !ifds[1].ContainsKey(0x9000)) ifds[1][0x9000] = new(7, 4, Encoding.ASCII.GetBytes("0230"));
        if (ifds[2].Count > 0 && !ifds[2].ContainsKey(0)) ifds[2][0] = new(1, 4, [2, 3, 0, 0]);
        var ifd0 = new SortedDictionary<ushort, Entry>(ifds[0]);
        if (ifds[1].Count > 0) ifd0[ExifPointer] = new(4, 1, Bin.W32(WriteIfd(o, ifds[1], 0, keep), be));
        if (ifds[2].Count > 0) ifd0[GpsPointer] = new(4, 1, Bin.W32(WriteIfd(o, ifds[2], 0, keep), be));
        var first = Bin.W32(WriteIfd(o, ifd0, next, keep), be);
        var r = o.ToArray();
        Array.Copy(first, 0, r, 4, 4);
        return r;
    }

    private uint WriteIfd(MemoryStream o, SortedDictionary<ushort, Entry> d, uint link, long keep)
    {
        uint at = (uint)o.Length, data = at + 2 + 12 * (uint)d.Count + 4;
        var values = new MemoryStream();
        void Put(Stream s, byte[] x) => s.Write(x, 0, x.Length);
        Put(o, Bin.W16((ushort)d.Count, be));
        foreach (var (tag, e) in d)
        {
            Put(o, Bin.W16(tag, be)); Put(o, Bin.W16(e.Type, be)); Put(o, Bin.W32(e.Count, be));
            if (e.Pinned || e.Data.Length <= 4) { Put(o, e.Data); Put(o, new byte[4 - e.Data.Length]); }
            else if (e.From >= 0 && e.From + e.Data.Length <= keep) Put(o, Bin.W32((uint)e.From, be));
            else
            {
                Put(o, Bin.W32(data + (uint)values.Length, be));
                Put(values, e.Data);
                if (values.Length % 2 == 1) values.WriteByte(0);
            }
        }
        Put(o, Bin.W32(link, be));
        values.WriteTo(o);
        return at;
    }
}

/// <summary>A JPEG or TIFF file held in memory with its EXIF tags.</summary>
public sealed class ImageFile
{
    private readonly byte[] bytes;
    private readonly bool jpeg;
    /// <summary>Where the Exif APP1 segment is in a JPEG, and its length (0 when there is none yet).</summary>
    private readonly int at, length;

    public ExifPropertyCollection<ExifProperty> Properties { get; }

    private ImageFile(byte[] f, Encoding encoding)
    {
        bytes = f;
        jpeg = f.Length > 3 && f[0] == 0xFF && f[1] == 0xD8;
        if (!jpeg) { Properties = new(f, encoding); return; }
        byte[]? tiff = null;
        // Walks the segments before the image data; a new segment goes after a leading JFIF APP0.
        for (int p = at = 2; p + 4 <= f.Length && f[p] == 0xFF;)
        {
            byte m = f[p + 1];
            if (m == 0xFF) { p++; continue; }
            if (m is 0xDA or 0xD9) break;
            int n = f[p + 2] << 8 | f[p + 3];
            if (m == 0xE0 && p == 2) at = p + 2 + n;
            if (m == 0xE1 && n >= 16 && p + 2 + n <= f.Length && Encoding.ASCII.GetString(f, p + 4, 6) == "Exif\0\0")
            {
                (at, length, tiff) = (p, n + 2, Bin.Slice(f, p + 10, n - 8));
                break;
            }
            p += 2 + n;
        }
        Properties = new(tiff, encoding);
    }

    public static ImageFile FromFile(string path, Encoding encoding) => new(File.ReadAllBytes(path), encoding);

    public void Save(string path)
    {
        var tiff = Properties.Render();
        if (!jpeg) { File.WriteAllBytes(path, tiff); return; }
        int n = tiff.Length + 8;
        if (n > 0xFFFF) throw new InvalidDataException("the EXIF data is too large for a JPEG segment");
        using var o = File.Create(path);
        o.Write(bytes, 0, at);
        o.Write([0xFF, 0xE1, (byte)(n >> 8), (byte)n, .. Encoding.ASCII.GetBytes("Exif\0\0"), .. tiff], 0, n + 2);
        o.Write(bytes, at + length, bytes.Length - at - length);
    }
}
