/*
 * Runs SortEngine end to end on temporary folders, with options built either directly or from
 * AppSettings through SortPage.ToOptions. The tests check where files land through date folders,
 * rename presets, sidecars, the Untagged and Duplicates folders and clash suffixes. They also
 * check the engine's counters and undo journal, that a preview changes nothing on disk, and that a
 * missing source is refused. The last test covers EXIF dates and camera models in patterns, folder
 * names as keywords, and a destination inside the source that a second run skips.
 */
using System.IO;
using SortMyPics.Core;
using SortMyPics.UI;
using Xunit;

namespace SortMyPics.Tests;

public class SortTests
{
    /// <summary>
    /// The date in this name is 2023-05-14 15:30:12, used whenever UseFileNameDate is on.
    /// </summary>
    const string Dated = "IMG_20230514_153012.jpg";

    /// <summary>
    /// Every run first has to pass Validate and then report success; events are collected only when
    /// a list is passed in.
    /// </summary>
    static SortEngine Run(SortOptions o, List<SortEvent>? events = null)
    {
        Assert.Null(SortEngine.Validate(o));
        var engine = new SortEngine(o, null, e => events?.Add(e));
        Assert.True(engine.Run(CancellationToken.None));
        return engine;
    }

    /// <summary>
    /// The month folder uses the current culture's month name, e.g. "05 - May" in English, so the
    /// expected path is built the same way.
    /// </summary>
    static string May(TempDir t) => Path.Combine(t.Path, "dest", "2023", "05 - " + new DateTime(2023, 5, 1).ToString("MMMM"));

    [Fact]
    public void PageSettingsSortIntoThePatternFolders()
    {
        using var t = new TempDir();
        var photo = t.Photo(Path.Combine("src", Dated), 1);
        // A sidecar next to the dated photo, expected to travel and be renamed with it.
        File.WriteAllText(Path.ChangeExtension(photo, ".xmp"), "<x/>");
        t.Photo(Path.Combine("src", "nodate.jpg"), 2);
        // A byte copy of the dated photo in a subfolder, so it is seen as a duplicate.
        File.Copy(photo, Path.Combine(t.Sub("src", "z"), "copy.jpg"));
        // The settings' defaults (no minimum size, videos off, Year \ Month name…) as the page maps them.
        var o = SortPage.ToOptions(new AppSettings
        {
            Source = Path.Combine(t.Path, "src"), Destination = Path.Combine(t.Path, "dest"),
            UseFileNameDate = true, RenamePreset = 1, Duplicates = DuplicateAction.MoveToFolder
        });

        var engine = Run(o);

        // RenamePreset 1 renames the file to its date as yyyy-MM-dd_HH-mm-ss.
        Assert.True(File.Exists(Path.Combine(May(t), "2023-05-14_15-30-12.jpg")));
        Assert.True(File.Exists(Path.Combine(May(t), "2023-05-14_15-30-12.xmp")));
        Assert.True(File.Exists(Path.Combine(t.Path, "dest", "Untagged", "nodate.jpg")));
        Assert.True(File.Exists(Path.Combine(t.Path, "dest", "Duplicates", "copy.jpg")));
        // The run moves files, so the source ends up empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(t.Path, "src"), "*", SearchOption.AllDirectories));
        Assert.Equal((1, 1, 1), (engine.Counters.Sorted, engine.Counters.Untagged, engine.Counters.Duplicates));
        Assert.True(File.Exists(engine.Journal.FilePath));
        // Four journal entries: the photo, its sidecar, the undated file and the duplicate.
        Assert.Equal(4, engine.Journal.Entries.Count);
    }

    [Fact]
    public void DuplicatesAreLeftMovedOrRecycledAsSet()
    {
        // Each row holds the duplicate action, the transfer mode, whether the source copy remains
        // and whether it lands in dest\Duplicates.
        foreach (var (action, mode, stays, inDuplicates) in new[]
        {
            (DuplicateAction.Skip, TransferMode.Move, true, false),
            (DuplicateAction.MoveToFolder, TransferMode.Move, false, true),
            (DuplicateAction.Recycle, TransferMode.Move, false, false),
            (DuplicateAction.Recycle, TransferMode.Copy, true, false),   // copy runs never delete from the source
        })
        {
            using var t = new TempDir();
            var photo = t.Photo(Path.Combine("src", Dated));
            var copy = Path.Combine(t.Sub("src", "z"), "copy.jpg");
            File.Copy(photo, copy);
            Run(new SortOptions { Source = Path.Combine(t.Path, "src"), Destination = Path.Combine(t.Path, "dest"),
                FolderPattern = "{yyyy}", MinSizeBytes = 0, Mode = mode, Duplicates = action });
            Assert.Equal(stays, File.Exists(copy));
            Assert.Equal(inDuplicates, File.Exists(Path.Combine(t.Path, "dest", "Duplicates", "copy.jpg")));
            // Whatever happens to the duplicate, the original is always sorted into 2023.
            Assert.True(File.Exists(Path.Combine(t.Path, "dest", "2023", Dated)));
        }
    }

    [Fact]
    public void ClashesGetASuffixAndAPreviewTouchesNothing()
    {
        using var t = new TempDir();
        t.Photo(Path.Combine("src", "a", Dated), 1);
        t.Photo(Path.Combine("src", "b", Dated), 2);
        var o = SortPage.ToOptions(new AppSettings { Source = Path.Combine(t.Path, "src"), Destination = Path.Combine(t.Path, "dest"), UseFileNameDate = true });
        // In preview mode the engine still reports its planned targets through events.
        o.Preview = true;
        var events = new List<SortEvent>();

        Run(o, events);

        // Not even the destination folder is created during a preview.
        Assert.False(Directory.Exists(Path.Combine(t.Path, "dest")));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(t.Path, "src"), "*", SearchOption.AllDirectories).Length);
        var planned = events.Where(e => e.Status == SortStatus.Sorted).Select(e => Path.GetFileName(e.Target)).ToList();
        // Both files want the same name in the same folder; the second one planned gets "_1"
        // before the extension.
        Assert.Equal(new[] { Dated, "IMG_20230514_153012_1.jpg" }, planned);

        o.Preview = false;
        Run(o);
        // The real run makes the same choice as the preview.
        Assert.True(File.Exists(Path.Combine(May(t), Dated)));
        Assert.True(File.Exists(Path.Combine(May(t), "IMG_20230514_153012_1.jpg")));
    }

    [Fact]
    public void AMissingSourceIsRefused()
    {
        using var t = new TempDir();
        var o = new SortOptions { Source = Path.Combine(t.Path, "gone"), Destination = Path.Combine(t.Path, "dest") };
        // Validate returns an error text instead of throwing.
        Assert.Contains("doesn't exist", SortEngine.Validate(o));
    }

    [Fact]
    public void ExifDateAndCameraFillThePatternsAndFolderNamesBecomeTags()
    {
        using var t = new TempDir();
        var photo = t.Photo(Path.Combine("src", "Travel", "Dubai", "IMG_1234.jpg"), width: 200, height: 150);
        // Writes the EXIF date and camera, so the patterns need no date in the file name.
        TagIO.Write(photo, new Dictionary<TagField, object?>
        {
            [TagField.DateTaken] = new DateTime(2023, 5, 14, 15, 30, 12), [TagField.Make] = "Canon", [TagField.Model] = "Canon EOS R6",
        }, false);
        // The destination inside the source: it is skipped, so a second run sorts nothing again.
        var o = new SortOptions { Source = Path.Combine(t.Path, "src"), Destination = Path.Combine(t.Path, "src", "Sorted"),
            FolderPattern = @"{camera}\{yyyy}", RenamePattern = "{yyyy-MM-dd_HH-mm-ss}_{name}", MinSizeBytes = 0, TagWithFolders = true };

        Run(o);
        var again = Run(o);

        // {camera} takes the Model value, and the rename keeps the old name after the date.
        var sorted = Path.Combine(t.Path, "src", "Sorted", "Canon EOS R6", "2023", "2023-05-14_15-30-12_IMG_1234.jpg");
        // The source folders below the sort root become keywords, joined with "; ".
        Assert.Equal("Travel; Dubai", TagIO.Read(sorted).Keywords);
        // The second run finds nothing to sort, because the destination inside the source is
        // skipped and the original is gone.
        Assert.Equal((0, 0), (again.Counters.Total, again.Journal.Entries.Count));
        // Exactly one JPEG remains under the source: the sorted one.
        Assert.Single(Directory.GetFiles(Path.Combine(t.Path, "src"), "*.jpg", SearchOption.AllDirectories));
    }
}
