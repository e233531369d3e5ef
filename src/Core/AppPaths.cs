/*
 * Resolves and creates the app's storage folders. Roaming data goes under the SORTMYPICS_DATA
 * environment variable when it is non-empty, otherwise under the user's application-data folder.
 * Local data goes under that variable's Local subfolder or the local application-data folder.
 * Folders are created during static initialization, except the log folder, which is resolved on
 * first access.
 */
using System;
using System.IO;

namespace SortMyPics.Core;

public static class AppPaths
{
    public static string DataFolder { get; } = Ensure(
        Environment.GetEnvironmentVariable("SORTMYPICS_DATA") is { Length: > 0 } env
            ? env
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SortMyPics"));

    public static string SettingsFile => Path.Combine(DataFolder, "settings.json");
    public static string UndoFolder { get; } = Ensure(Path.Combine(DataFolder, "Undo"));

    public static string LocalFolder { get; } = Ensure(
        Environment.GetEnvironmentVariable("SORTMYPICS_DATA") is { Length: > 0 } env
            ? Path.Combine(env, "Local")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SortMyPics"));
    public static string IndexFile => Path.Combine(LocalFolder, "photo-index.db");
    public static string ModelsFolder { get; } = Ensure(Path.Combine(LocalFolder, "Models"));

    private static string? logFolder;
    public static string LogFolder => logFolder ??= ResolveLogFolder();

    /// <summary>
    /// Uses Logs beside the executable only if a uniquely named probe file can be written and
    /// deleted there. Any exception falls back to Logs under DataFolder, which is created on
    /// demand.
    /// </summary>
    private static string ResolveLogFolder()
    {
        string besideExe = Path.Combine(AppContext.BaseDirectory, "Logs");
        try
        {
            Directory.CreateDirectory(besideExe);
            string probe = Path.Combine(besideExe, $".probe_{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return besideExe;
        }
        catch
        {
            return Ensure(Path.Combine(DataFolder, "Logs"));
        }
    }

    private static string Ensure(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}
