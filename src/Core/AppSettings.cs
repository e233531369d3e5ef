/*
 * Holds the user's persisted preferences and reads and writes them as indented JSON at
 * AppPaths.SettingsFile, with enums stored by name. Load never throws: a missing file yields
 * defaults, and an unreadable or invalid one is renamed with a .bad suffix before defaults are
 * returned. Save writes a temporary file and then moves it over the settings file, so a failed
 * write leaves the previous file untouched, and it swallows every error.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SortMyPics.Core;

public sealed class AppSettings
{
    /// <summary>
    /// Load and Save share these options so they agree on format. The string enum converter stores
    /// TransferMode and DuplicateAction by member name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public TransferMode Mode { get; set; }
    public string Source { get; set; } = "";
    public string Destination { get; set; } = "";
    public bool IncludeSubfolders { get; set; } = true;
    public int FolderPreset { get; set; } = 2;
    public string CustomFolderPattern { get; set; } = "{yyyy}\\{MM} - {MMMM}";
    public int RenamePreset { get; set; } = 0;
    public string CustomRenamePattern { get; set; } = "{yyyy-MM-dd_HH-mm-ss}_{name}";
    public bool UseFileNameDate { get; set; } = false;
    public bool UseFileModifiedDate { get; set; } = false;
    public bool IncludePhotos { get; set; } = true;
    public bool IncludeRaw { get; set; } = true;
    public bool MoveSidecars { get; set; } = true;
    public bool KeepCloudFilesOnline { get; set; } = true;
    public DuplicateAction Duplicates { get; set; }
    public bool IncludeVideos { get; set; } = false;
    public bool DeleteEmptyFolders { get; set; } = false;
    public bool ScreenshotsToFolder { get; set; } = false;
    public bool TagWithFolders { get; set; } = false;
    public bool SkipOnlineOnly { get; set; } = false;
    public int MinYear { get; set; } = 1970;
    public bool PreserveModifiedTime { get; set; } = true;
    public int MinSizeKb { get; set; } = 0;
    public string EditorFolder { get; set; } = "";
    public bool EditorSubfolders { get; set; } = false;
    public int EditorSort { get; set; } = 0;
    public int EditorFilter { get; set; } = 0;
    public int EditorThumbSize { get; set; } = 1;
    public int EditorDetailsWidth { get; set; } = 400;
    public string DuplicateScanFolder { get; set; } = "";
    public bool DuplicateScanSubfolders { get; set; } = true;
    public int DuplicateKeepRule { get; set; } = 0;
    public string EmptyFolderRoot { get; set; } = "";
    public string SimilarFolder { get; set; } = "";
    public bool SimilarSubfolders { get; set; } = true;
    public int SimilarMode { get; set; } = 0;
    public int SimilarStrictness { get; set; } = 1;
    public string PeopleFolder { get; set; } = "";
    public bool PeopleSubfolders { get; set; } = true;
    public int[]? WindowBounds { get; set; }
    public bool WindowMaximized { get; set; }
    public int LastPage { get; set; } = 0;

    public static AppSettings Load()
    {
        try
        {
            // Deserializing a file that holds the JSON literal null returns null, which also falls
            // back to defaults. Properties absent from the file keep their initializer values, so
            // older files still load.
            if (File.Exists(AppPaths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), Json)
                       ?? new AppSettings();
        }
        catch
        {
            // The nested try ignores a failed rename so Load still returns defaults. Overwriting
            // an existing .bad file keeps only the most recent unreadable copy.
            try { File.Move(AppPaths.SettingsFile, AppPaths.SettingsFile + ".bad", true); } catch { }
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            string temp = AppPaths.SettingsFile + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            File.Move(temp, AppPaths.SettingsFile, true);
        }
        catch
        {
        }
    }
}
