namespace SortMyPics.Core;

/// <summary>Options for one sort or for a preview.</summary>
///
/// <remarks>
/// Keeping this in a plain value lets the engine run without any form controls.
/// </remarks>
public sealed class SortOptions
{
    public string Source = "";
    public string Destination = "";

    /// <summary>Folder pattern of {tokens}, e.g. <c>{yyyy}\{MM}-{MMM}</c> or <c>{yyyy}\{yyyy-MM-dd}</c>.</summary>
    public string FolderPattern = @"{yyyy}\{MM}-{MMM}";

    /// <summary>Optional rename pattern, e.g. <c>{yyyy-MM-dd_HHmmss}</c>. Empty keeps the original name.</summary>
    public string RenamePattern = "";

    public bool IncludeSubfolders = true;
    public bool IncludePhotos = true;
    public bool IncludeRaw = true;
    public bool IncludeVideos = true;

    /// <summary>Use a date found in the file name when the file's metadata has none.</summary>
    public bool UseFileNameDate = true;

    /// <summary>Fall back to the file's modified time when there is no date in the name either,
    /// and the modified year is within range. Off by default.</summary>
    public bool UseFileModifiedDate = false;

    /// <summary>
    /// Copy mode never changes the source, so empty-folder removal and recycling duplicates do
    /// nothing in it.
    /// </summary>
    public TransferMode Mode = TransferMode.Move;
    public DuplicateAction Duplicates = DuplicateAction.MoveToFolder;

    /// <summary>Move sidecar files that share the photo's name along with it.</summary>
    public bool MoveSidecars = false;

    /// <summary>Send Windows screenshots to Destination\Screenshots.</summary>
    public bool ScreenshotsToFolder = false;

    /// <summary>Minimum file size in bytes. 0 disables it. Defaults to 10 KB.</summary>
    public long MinSizeBytes = 10 * 1024;

    /// <summary>Dates before this year are not used.</summary>
    public int MinYear = 2000;

    /// <summary>Write the folder names a file is sorted from as keywords in the sorted copy.
    /// JPEG and TIFF only; other files are sorted but left untagged.</summary>
    public bool TagWithFolders = false;

    /// <summary>Which folder's names become the tags. Empty means the source folder itself.</summary>
    public string FolderTagRoot = "";

    /// <summary>
    /// Only used for real Move runs over a scanned source; destination folders are never removed.
    /// </summary>
    public bool DeleteEmptyFolders = false;

    /// <summary>Only report what would happen; nothing is moved or copied.</summary>
    public bool Preview = false;

    /// <summary>
    /// Every kind other than Photo or Raw falls through to the video setting.
    /// </summary>
    public bool Includes(MediaKind kind) => kind == MediaKind.Photo ? IncludePhotos
        : kind == MediaKind.Raw ? IncludeRaw : IncludeVideos;
}
