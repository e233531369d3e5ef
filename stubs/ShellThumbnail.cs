// Stand-in for the Windows shell's thumbnail cache (IShellItemImageFactory), which exists only on
// Windows. Without a shell there is no cached or shell-rendered thumbnail, so it answers "none"
// and every caller falls back to ImageLoader.
using System.Drawing;

namespace SortMyPics.Core;

public static class ShellThumbnail
{
    public static Bitmap? Get(string path, int size, bool onlyIfCached = false, bool allowShown = true) => null;
}
