/*
 * Covers the tools page and the helpers behind it. UndoJournal.Undo must put moved files back and
 * delete the journal, and after a copy run it must remove the copies while keeping the originals.
 * ToolsPage.FindDuplicates must find only photos with identical bytes, and Keeper picks a set
 * member by rule 0 to 3. FileOps.RemoveEmptyDirectories must delete empty folders and folders
 * holding only Thumbs.db, keeping the root and any folder with a photo.
 */
using System.IO;
using SortMyPics.Core;
using SortMyPics.UI;
using Xunit;

namespace SortMyPics.Tests;

public class ToolsTests
{
    [Fact]
    public void UndoPutsMovedFilesBackAndRecyclesACopyRunsCopies()
    {
        using var t = new TempDir();
        string a = t.Photo("src/a.jpg", 1), b = t.Photo("src/sub/b.jpg", 2), dest = Path.Combine(t.Path, "dest");
        UndoJournal Sort(TransferMode mode)
        {
            // The two photos sit at different depths, so undo has to recreate the "sub" folder
            // path.
            var engine = new SortEngine(new SortOptions { Source = Path.Combine(t.Path, "src"), Destination = dest, Mode = mode, MinSizeBytes = 0 }, null, _ => { });
            Assert.True(engine.Run(default));
            // The page undoes what LoadAll reads back, not the engine's own object.
            return UndoJournal.LoadAll().Single(j => j.FilePath == engine.Journal.FilePath);
        }

        var moved = Sort(TransferMode.Move);
        Assert.False(File.Exists(a));
        // The pair counts both files on the first side and none on the second.
        Assert.Equal((2, 0), moved.Undo(null));
        Assert.True(File.Exists(a) && File.Exists(b));
        // A fully undone journal is no longer listed.
        Assert.DoesNotContain(UndoJournal.LoadAll(), j => j.FilePath == moved.FilePath);

        var copied = Sort(TransferMode.Copy);
        var copies = copied.Entries.Select(e => e.To).ToList();
        // Undoing a copy run removes the copies and leaves the originals where they were.
        Assert.Equal((2, 0), copied.Undo(null));
        Assert.All(copies, c => Assert.False(File.Exists(c)));
        Assert.True(File.Exists(a) && File.Exists(b));
    }

    [Fact]
    public void DuplicateFinderFindsOneSetAndTheKeepRulePicksItsCopy()
    {
        using var t = new TempDir();
        var newer = t.Photo("b/zz.jpg", 3);
        var older = Path.Combine(t.Sub("a"), "copy of zz.jpg");
        File.Copy(newer, older);
        // Makes the copy in "a" the older file by modification time.
        File.SetLastWriteTime(older, DateTime.Now.AddDays(-3));
        t.Photo("a/other.jpg", 4);
        // Same bytes as the photos but not a photo, so it must not join the set.
        File.Copy(newer, Path.Combine(t.Path, "a", "notes.txt"));   // same bytes, but not a photo

        var set = Assert.Single(ToolsPage.FindDuplicates(t.Path, true));
        // The set lists the file in "a" before the one in "b".
        Assert.Equal([older, newer], set.Select(f => f.FullName));
        Assert.Equal(older, ToolsPage.Keeper(set, 0).FullName);   // oldest
        Assert.Equal(newer, ToolsPage.Keeper(set, 1).FullName);   // newest
        Assert.Equal(newer, ToolsPage.Keeper(set, 2).FullName);   // shortest path
        Assert.Equal(older, ToolsPage.Keeper(set, 3).FullName);   // first by name
        // Only one copy lies under "a", so no set is found there.
        Assert.Empty(ToolsPage.FindDuplicates(Path.Combine(t.Path, "a"), true));
    }

    [Fact]
    public void RemoveEmptyFoldersTakesEmptyAndThumbsOnlyFoldersAndKeepsTheRoot()
    {
        using var t = new TempDir();
        var root = t.Sub("root");
        var empty = t.Sub("root", "empty");
        var thumbs = t.Sub("root", "thumbs");
        File.WriteAllText(Path.Combine(thumbs, "Thumbs.db"), "x");
        var photo = t.Photo("root/photos/p.jpg");

        // Two folders go: the empty one and the one holding only Thumbs.db.
        Assert.Equal(2, FileOps.RemoveEmptyDirectories(root, _ => false));
        Assert.False(Directory.Exists(empty) || Directory.Exists(thumbs));
        // The folder with a photo and the root folder itself remain.
        Assert.True(File.Exists(photo) && Directory.Exists(root));
    }
}
