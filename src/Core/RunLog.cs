using System.IO;

namespace SortMyPics.Core;

/// <summary>
/// A day's log file for one kind of work (Sort, Editor, Crash…) in <see cref="AppPaths.LogFolder"/>.
/// Lines are appended as they are written, so a crash loses nothing already logged.
/// </summary>
public sealed class RunLog : IDisposable
{
    private readonly StreamWriter writer;
    private readonly object gate = new();

    /// <summary>The log file, for "open the full log file".</summary>
    public string FilePath { get; }

    private RunLog(string file)
    {
        FilePath = file;
        writer = new StreamWriter(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
    }

    /// <summary>Opens (or continues) today's log named <paramref name="name"/>_yyyy-MM-dd.log.</summary>
    public static RunLog Daily(string name) =>
        new(Path.Combine(AppPaths.LogFolder, $"{name}_{DateTime.Now:yyyy-MM-dd}.log"));

    /// <summary>As <see cref="Daily"/>, but null when the log can't be opened.</summary>
    public static RunLog? TryDaily(string name)
    {
        try { return Daily(name); }
        catch { return null; }
    }

    public void Write(string kind, string text)
    {
        lock (gate) writer.WriteLine($"{DateTime.Now:HH:mm:ss}  {kind,-10} {text}");
    }

    public void Dispose()
    {
        lock (gate) writer.Dispose();
    }
}
