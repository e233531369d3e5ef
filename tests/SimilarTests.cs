/*
 * Builds seeded test scenes and saves them as JPEGs at chosen qualities to test similar-photo
 * search. The first test saves one scene at full size, shrunk and brightened, plus two different
 * scenes, and expects FindGroups in NearDuplicate mode at Normal strictness to return a single
 * group of the three versions with photo.jpg first. Strict strictness must not group more than
 * those three. The second test calls SimilarFinder.Find directly on hand-made IndexedPhoto rows to
 * pin the order inside a group: most pixels first, ties broken by the larger file size.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using SortMyPics.Core;
using SortMyPics.UI;
using Xunit;

namespace SortMyPics.Tests;

public class SimilarTests
{
    /// <summary>A picture with some structure (bars, a disc, a triangle) placed by <paramref name="seed"/>.</summary>
    static Bitmap Scene(int seed, int width = 640, int height = 480)
    {
        var bmp = new Bitmap(width, height);
        var rnd = new Random(seed);
        using var g = Graphics.FromImage(bmp);
        // Shapes are placed in 640×480 coordinates and scaled, so a seed draws the same layout at
        // any size; 400×300 gives a scale of 0.625 on both axes.
        g.ScaleTransform(width / 640f, height / 480f);
        g.Clear(Color.FromArgb(rnd.Next(40, 200), rnd.Next(40, 200), rnd.Next(40, 200)));
        for (int i = 0; i < 6; i++)
        {
            using var b = new SolidBrush(Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256)));
            // The RNG is drawn in a fixed order, so the same seed always gives the same shapes.
            int x = rnd.Next(560), y = rnd.Next(400), w = rnd.Next(80, 320), h = rnd.Next(60, 240);
            if (i % 3 == 0) g.FillRectangle(b, x, y, w, h);
            else if (i % 3 == 1) g.FillEllipse(b, x, y, w, h);
            else g.FillPolygon(b, new[] { new Point(x, y), new Point(x + w, y + h / 2), new Point(x, y + h) });
        }
        return bmp;
    }

    static void Save(Bitmap bmp, string path, long quality)
    {
        // Uses the JPEG encoder explicitly so that a quality parameter can be passed.
        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var q = new EncoderParameters(1);
        q.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        bmp.Save(path, jpeg, q);
    }

    [Fact]
    public void FindsOneGroupOfTheCopiesWithTheLargestFirst()
    {
        using var dir = new TempDir();
        string P(string name) => Path.Combine(dir.Path, name);
        using (var photo = Scene(1)) Save(photo, P("photo.jpg"), 92);
        using (var small = Scene(1, 400, 300)) Save(small, P("resized.jpg"), 60);
        using (var bright = Scene(1))
        {
            using (var g = Graphics.FromImage(bright))
            using (var veil = new SolidBrush(Color.FromArgb(40, Color.White)))
                g.FillRectangle(veil, 0, 0, 640, 480);
            Save(bright, P("brighter.jpg"), 85);
        }
        using (var other = Scene(2)) Save(other, P("other1.jpg"), 90);
        using (var other = Scene(3)) Save(other, P("other2.jpg"), 90);
        using var index = new PhotoIndex(Path.Combine(dir.Sub("db"), "index.db"));

        var (groups, result) = SimilarPage.FindGroups(index, dir.Path, false, SimilarMode.NearDuplicate, Strictness.Normal,
            new Progress<AnalyzeProgress>(), null, default);

        // All five photos in the folder are counted, including the two that match nothing.
        Assert.Equal(5, result.Photos);
        var group = Assert.Single(groups);
        Assert.Equal(["brighter.jpg", "photo.jpg", "resized.jpg"], group.Select(p => Path.GetFileName(p.Path)).OrderBy(n => n));
        // photo.jpg and brighter.jpg are both 640×480, so the tie goes to file size, where
        // photo.jpg is saved at quality 92 against 85.
        Assert.Equal(P("photo.jpg"), group[0].Path);
        // Strict may drop members but must not add any: at most the three versions in total.
        Assert.True(SimilarPage.FindGroups(index, dir.Path, false, SimilarMode.NearDuplicate, Strictness.Strict,
            new Progress<AnalyzeProgress>(), null, default).Groups.Sum(g => g.Count) <= 3);
    }

    [Fact]
    public void KeepsTheMostPixelsThenTheBiggestFile()
    {
        // Only id, size and dimensions differ between rows; every other argument is the same
        // constant.
        IndexedPhoto Photo(long id, int w, int h, long size) => new(id, $"/p/{id}.jpg", size, 0, w, h, 0UL, false, false);
        var photos = new[] { Photo(1, 1000, 750, 900_000), Photo(2, 4000, 3000, 2_000_000), Photo(3, 4000, 3000, 2_500_000), Photo(4, 3000, 4000, 9_000_000) };

        var group = Assert.Single(SimilarFinder.Find(photos, SimilarMode.NearDuplicate, Strictness.Normal, _ => [], null, default));

        // Rows 4 (3000×4000), 3 and 2 (4000×3000) tie at 12,000,000 pixels and are ordered by size
        // (9,000,000 > 2,500,000 > 2,000,000); row 1, at 750,000 pixels, comes last.
        Assert.Equal([4L, 3L, 2L, 1L], group.Select(p => p.Id));
    }
}
