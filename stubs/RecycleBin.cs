// Stand-in for the Windows Recycle Bin where there is none (Mono on Linux deletes files for good
// when asked to recycle them): "recycled" files are moved into the "Recycle Bin" folder of the
// app's data folder, from where they can be restored by hand.
using System.IO;

namespace SortMyPics.Core;

internal static class RecycleBin
{
    public static string Folder => Path.Combine(AppPaths.DataFolder, "Recycle Bin");

    /// <summary>Moves the file into <see cref="Folder"/>; throws when it can't.</summary>
    public static void Send(string path)
    {
        Directory.CreateDirectory(Folder);
        File.Move(path, PathUtil.FreePath(Folder, Path.GetFileName(path)));
    }
}
