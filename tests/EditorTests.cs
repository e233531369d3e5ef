/*
 * Checks the editor page's static helpers against real files in a temporary folder. SaveFields
 * writes only the ticked tag fields to each selected photo and returns one message per file it
 * could not tag. PrepareSort returns null for a source folder that is the destination's "Untagged"
 * folder or the destination itself, and a SortEngine run over an explicit file list then moves
 * only the listed files. The last test checks that a file already sorted earlier is found as a
 * duplicate, while a file being sorted is never taken as a copy of itself.
 */
using SortMyPics.Core;
using SortMyPics.UI;
using Xunit;

namespace SortMyPics.Tests;

public class EditorTests
{
    [Fact]
    public void SavingWritesTheTickedFieldsToEverySelectedPhotoAndReportsAFileThatCantHoldTags()
    {
        using var dir = new TempDir();
        string a = dir.Photo("a.jpg", 1), b = dir.Photo("b.jpg", 2), png = dir.Photo("c.png", 3);
        // A fixed modification time, so the check further down can tell whether preserveModified
        // kept it.
        var modified = new DateTime(2020, 1, 2, 3, 4, 5);
        File.SetLastWriteTime(a, modified);

        // Only Title and Rating are in the dictionary, so these are the only fields written; the
        // PNG is listed along with the JPEGs to get a failure message back.
        var failed = EditorPage.SaveFields([a, b, png],
            new Dictionary<TagField, object?> { [TagField.Title] = "Beach", [TagField.Rating] = 4 }, preserveModified: true);

        foreach (var f in new[] { a, b })
        {
            var t = TagIO.Read(f);
            Assert.Equal("Beach", t.Title);
            Assert.Equal(4, t.Rating);
            // Subject was not ticked, so it stays at its empty default.
            Assert.Equal("", t.Subject);
        }
        Assert.Equal(modified, File.GetLastWriteTime(a));
        // The PNG is the only failure, reported as its file name followed by the reason.
        Assert.Equal("c.png: PNG files are read-only here (JPEG and TIFF can be edited)", Assert.Single(failed));
    }

    [Fact]
    public void SortIntoDestinationFromUntaggedMovesJustTheSelectedFiles()
    {
        using var dir = new TempDir();
        string dest = dir.Sub("Sorted"), untagged = dir.Sub("Sorted", "Untagged");
        // With UseFileNameDate and the {yyyy} pattern, the dates in the names send this file to
        // dest\2023 and the next one to dest\2021.
        string a = dir.Photo(@"Sorted/Untagged/IMG_20230514_153012.jpg", 1);
        string b = dir.Photo(@"Sorted/Untagged/IMG_20210102_080000.jpg", 2);
        // Not passed to Run, so it must stay in Untagged.
        string left = dir.Photo(@"Sorted/Untagged/IMG_20190707_101010.jpg", 3);
        var o = new SortOptions { Destination = dest, FolderPattern = "{yyyy}", MinSizeBytes = 0, UseFileNameDate = true };

        Assert.Null(EditorPage.PrepareSort(o, untagged));
        Assert.True(new SortEngine(o, null, _ => { }).Run(CancellationToken.None, [a, b]));

        Assert.True(File.Exists(Path.Combine(dest, "2023", Path.GetFileName(a))));
        Assert.True(File.Exists(Path.Combine(dest, "2021", Path.GetFileName(b))));
        Assert.False(File.Exists(a) || File.Exists(b));
        Assert.True(File.Exists(left));
        // Neither listed file matches another, so no Duplicates folder is made.
        Assert.False(Directory.Exists(Path.Combine(dest, "Duplicates")));
    }

    [Fact]
    public void SortingFilesOfTheDestinationItselfChecksEarlierSortsAndNeverMatchesAFileWithItself()
    {
        using var dir = new TempDir();
        string dest = dir.Sub("Sorted");
        string earlier = dir.Photo(@"Sorted/2021/IMG_20210102_080000.jpg", 2);
        // A byte copy of the earlier sorted photo, placed loose in the destination root as if
        // added later.
        string fresh = dir.Photo(@"Sorted/IMG_20230514_153012.jpg", 1), copy = Path.Combine(dest, "IMG_20210102_080000 (2).jpg");
        File.Copy(earlier, copy);
        var o = new SortOptions { Destination = dest, FolderPattern = "{yyyy}", MinSizeBytes = 0, UseFileNameDate = true };

        Assert.Null(EditorPage.PrepareSort(o, dest));
        Assert.True(new SortEngine(o, null, _ => { }).Run(CancellationToken.None, [fresh, copy]));

        Assert.True(File.Exists(Path.Combine(dest, "2023", Path.GetFileName(fresh))));
        // The copy matches the photo already in 2021, so it goes to Duplicates instead of landing
        // in 2021 beside it.
        Assert.True(File.Exists(Path.Combine(dest, "Duplicates", Path.GetFileName(copy))));
        // Only the earlier file remains in 2021; it was not in the run list, so it was neither
        // moved nor matched against itself.
        Assert.Single(Directory.GetFiles(Path.Combine(dest, "2021")));
    }
}
