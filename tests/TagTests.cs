/*
 * Tests TagIO on small JPEGs and a PNG. Written tags must read back, and the image data after the
 * EXIF segment must not change. Keywords are merged without case duplicates, and the modification
 * time is kept when asked. ShiftDate and Rotate must step the date and the EXIF orientation. A PNG
 * must be refused untouched, and a big-endian EXIF orientation must be honoured by both
 * ImageLoader and TagIO.
 */
using System.IO;
using SortMyPics.Core;
using Xunit;

namespace SortMyPics.Tests;

public class TagTests
{
    /// <summary>The bytes after the EXIF segment: everything that makes up the picture.</summary>
    private static byte[] ImageData(string jpeg)
    {
        var b = File.ReadAllBytes(jpeg);
        // Starts after the two-byte start-of-image marker.
        int i = 2;
        while (b[i] == 0xFF && b[i + 1] is 0xE0 or 0xE1) i += 2 + (b[i + 2] << 8 | b[i + 3]);
        // Everything from the first segment that is not APP0 or APP1 is kept; each hop skips the
        // two marker bytes plus the big-endian length, so a length of 0x0100 moves i from 2 to
        // 260.
        return b.Skip(i).ToArray();
    }

    [Fact]
    public void WrittenTagsReadBackAndThePicturesBytesStayTheSame()
    {
        using var dir = new TempDir();
        var photo = dir.Photo("a.jpg", width: 400, height: 300);
        var pixels = ImageData(photo);
        var modified = new DateTime(2020, 1, 2, 3, 4, 5);
        File.SetLastWriteTime(photo, modified);

        TagIO.Write(photo, new Dictionary<TagField, object?>
        {
            [TagField.Title] = "Beach", [TagField.Keywords] = "sea, Sea", [TagField.Rating] = 4,
            [TagField.DateTaken] = new DateTime(2023, 5, 14, 15, 30, 12), [TagField.Author] = "Ann Müller",
            [TagField.Gps] = (48.8584, -2.2945),
        }, preserveModified: true);
        // Returns only the keywords it actually added: "SEA" already exists as "sea", so only
        // "sand" is new.
        Assert.Equal(new[] { "sand" }, TagIO.AddKeywords(photo, new[] { "SEA", "sand" }, true));
        TagIO.Write(photo, new Dictionary<TagField, object?> { [TagField.Comment] = "windy" }, true);

        var t = TagIO.Read(photo);
        // "sea, Sea" was stored as one keyword, and the list is read back joined with "; ".
        Assert.Equal(("Beach", "sea; sand", 4, "Ann Müller", "windy"), (t.Title, t.Keywords, t.Rating, t.Author, t.Comment));
        Assert.Equal(new DateTime(2023, 5, 14, 15, 30, 12), t.DateTaken);
        // GPS is compared to 4 decimal places.
        Assert.Equal(48.8584, t.Latitude!.Value, 4);
        Assert.Equal(-2.2945, t.Longitude!.Value, 4);
        // Only metadata segments changed; the picture's bytes are identical.
        Assert.Equal(pixels, ImageData(photo));
        Assert.Equal(modified, File.GetLastWriteTime(photo));
    }

    [Fact]
    public void ShiftDateMovesTheDateAndRotateStepsTheOrientation()
    {
        using var dir = new TempDir();
        var photo = dir.Photo("b.jpg");
        TagIO.Write(photo, new Dictionary<TagField, object?> { [TagField.DateTaken] = new DateTime(2021, 5, 1, 10, 0, 0) }, false);

        // ShiftDate returns the new date as well as writing it.
        Assert.Equal(new DateTime(2021, 5, 1, 11, 0, 0), TagIO.ShiftDate(photo, TimeSpan.FromHours(1), false));
        Assert.Equal(new DateTime(2021, 5, 1, 11, 0, 0), TagIO.Read(photo).DateTaken);

        TagIO.Rotate(photo, clockwise: true, false);
        // EXIF orientation goes from 1 (upright) to 6 after one clockwise turn.
        Assert.Equal(6, TagIO.Read(photo).Orientation);
        TagIO.Rotate(photo, clockwise: false, false);
        TagIO.Rotate(photo, clockwise: false, false);
        // Two counter-clockwise turns from 6 go to 1 and then to 8.
        Assert.Equal(8, TagIO.Read(photo).Orientation);
    }

    [Fact]
    public void AFileThatCannotHoldTagsIsRefusedAndLeftAlone()
    {
        using var dir = new TempDir();
        var png = dir.Photo("c.png");
        var before = File.ReadAllBytes(png);

        // A PNG reads back as not writable, matching the refusal below.
        Assert.False(TagIO.Read(png).Writable);
        var e = Assert.Throws<NotSupportedException>(() =>
            TagIO.Write(png, new Dictionary<TagField, object?> { [TagField.Title] = "x" }, false));
        Assert.Contains("PNG", e.Message);
        // The refused write changed no byte of the file.
        Assert.Equal(before, File.ReadAllBytes(png));
    }

    [Fact]
    public void ABigEndianQuarterTurnedPhotoShowsAndMeasuresUpright()
    {
        using var dir = new TempDir();
        var photo = dir.Photo("d.jpg", width: 64, height: 48);
        // A big-endian ("MM") EXIF segment holding only orientation 6, put in after the JFIF header.
        byte[] exif = [0xFF, 0xE1, 0, 34, .. "Exif\0\0"u8, .. "MM\0*"u8, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0];
        var b = File.ReadAllBytes(photo);
        // Puts the segment after the JFIF APP0 segment when there is one (at = 4 + its length,
        // e.g. 20 for a length of 16), otherwise right after the start-of-image marker.
        int at = b[3] == 0xE0 ? 4 + (b[4] << 8 | b[5]) : 2;
        File.WriteAllBytes(photo, [.. b.Take(at), .. exif, .. b.Skip(at)]);

        using var shown = ImageLoader.Decode(photo, 100);
        // The 64×48 image is decoded turned upright, so it comes back 48 wide and 64 high.
        Assert.Equal((48, 64), (shown!.Width, shown.Height));
        var t = TagIO.Read(photo);
        // TagIO also reports the upright size along with the orientation.
        Assert.Equal((6, 48, 64), (t.Orientation, t.Width, t.Height));
    }
}
