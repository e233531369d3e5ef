/*
 * Draws synthetic faces as JPEGs, scans the folder into a fresh PhotoIndex with PhotoAnalyzer, and
 * checks how FaceGrouping.Build uses the stored faces. The first test expects two faces of the
 * same drawn person to form one group and the other person to stay a single. The second assigns
 * one face to a person and expects Build to suggest that person for the look-alikes while leaving
 * them unreviewed. A rejected suggestion is expected to lose its person and record it as
 * NotPerson, and ConfirmedNamesByPhoto must report only the confirmed face.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using SortMyPics.Core;
using Xunit;

namespace SortMyPics.Tests;

public class PeopleTests
{
    /// <summary>
    /// A "face" the stand-in models find (stubs/Models/make_models.py): a white disc 100 px across on
    /// a dark ground, centred on a 32 px cell, with grey features: a bar across for person 0, a bar
    /// down for person 1.
    /// </summary>
    static string Face(TempDir dir, string name, int who, int cx, int cy)
    {
        var path = Path.Combine(dir.Path, name);
        using var bmp = new Bitmap(640, 480);
        using (var g = Graphics.FromImage(bmp))
        using (var grey = new SolidBrush(Color.FromArgb(170, 170, 170)))
        {
            g.Clear(Color.FromArgb(20, 22, 30));
            // The disc spans cx±50 and cy±50; for example, centre 240 gives 190..290.
            g.FillEllipse(Brushes.White, cx - 50, cy - 50, 100, 100);
            // Person 0 gets a 50×14 bar across, above the centre; person 1 gets a 14×44 bar down,
            // left of the centre.
            if (who == 0) g.FillRectangle(grey, cx - 25, cy - 28, 50, 14);
            else g.FillRectangle(grey, cx - 20, cy - 22, 14, 44);
        }
        bmp.Save(path, ImageFormat.Jpeg);
        return path;
    }

    static PhotoIndex Scan(TempDir dir)
    {
        // The database sits in a "db" subfolder of the folder being scanned.
        var index = new PhotoIndex(Path.Combine(dir.Sub("db"), "index.db"));
        PhotoAnalyzer.Run(dir.Path, new AnalyzeOptions(false, true, false), index, new Progress<AnalyzeProgress>(), default);
        return index;
    }

    [Fact]
    public void FindsFacesAndGroupsTheSamePerson()
    {
        using var dir = new TempDir();
        // Each centre is the middle of a 32 px cell: 240 = 7×32 + 16 and 208 = 6×32 + 16.
        Face(dir, "a1.jpg", 0, 240, 208);
        Face(dir, "a2.jpg", 0, 336, 272);
        var b = Face(dir, "b.jpg", 1, 240, 208);
        using var index = Scan(dir);

        var (groups, singles) = FaceGrouping.Build(index, default);

        var group = Assert.Single(groups);
        // The order of faces within a group isn't asserted, so the names are sorted before
        // comparing.
        Assert.Equal(["a1.jpg", "a2.jpg"], group.Faces.Select(f => Path.GetFileName(f.Path)).OrderBy(n => n));
        Assert.Equal(b, Assert.Single(singles).Path);
    }

    [Fact]
    public void NamesAreSuggestedUntilRejectedAndOnlyConfirmedOnesCount()
    {
        using var dir = new TempDir();
        var a1 = Face(dir, "a1.jpg", 0, 240, 208);
        Face(dir, "a2.jpg", 0, 336, 272);
        Face(dir, "a3.jpg", 0, 208, 176);
        using var index = Scan(dir);
        // Reads the faces from the index again on each call, so it sees the rows as Build and
        // Reject last left them.
        FaceRow On(string file) => index.AllFaces().Single(f => Path.GetFileName(f.Path) == file);

        var ann = index.PersonNamed("Ann");
        index.Assign([On("a1.jpg").Id], ann.Id);
        FaceGrouping.Build(index, default);
        // Build put Ann on the unassigned look-alikes but left them Unreviewed, not confirmed.
        Assert.All(new[] { On("a2.jpg"), On("a3.jpg") }, f => Assert.True(f.PersonId == ann.Id && f.State == FaceState.Unreviewed));

        index.Reject([On("a3.jpg").Id]);
        var (_, singles) = FaceGrouping.Build(index, default);
        // After the rejection and a rebuild, a3 has no person but remembers Ann as the person it
        // is not, so it ends up a single.
        Assert.Null(On("a3.jpg").PersonId);
        Assert.Equal(ann.Id, On("a3.jpg").NotPerson);
        Assert.Equal(ann.Id, On("a2.jpg").PersonId);
        Assert.Equal("a3.jpg", Path.GetFileName(Assert.Single(singles).Path));

        var names = index.ConfirmedNamesByPhoto();
        // Only a1 was assigned by hand; a2 carries a suggestion only, so it is left out.
        Assert.Equal([a1], names.Keys);
        Assert.Equal(["Ann"], names[a1]);
    }
}
