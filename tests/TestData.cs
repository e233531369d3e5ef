using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace SortMyPics.Tests;

/// <summary>A fresh folder per test, and photos made for the purpose.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "smp-test-" + Guid.NewGuid().ToString("N")[..8]);

    public TempDir() => Directory.CreateDirectory(Path);

    public string Sub(params string[] parts)
    {
        var p = System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());
        Directory.CreateDirectory(p);
        return p;
    }

    /// <summary>Writes a small JPEG (or PNG, by extension) with a pattern seeded by <paramref name="seed"/>.</summary>
    public string Photo(string relative, int seed = 1, int width = 64, int height = 48)
    {
        var file = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        using var bmp = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.FromArgb(seed * 40 % 256, seed * 90 % 256, seed * 150 % 256));
            g.FillEllipse(Brushes.White, seed % 7 * 5, seed % 5 * 4, width / 2, height / 2);
        }
        bmp.Save(file, file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? ImageFormat.Png : ImageFormat.Jpeg);
        return file;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}

internal static class TestSetup
{
    /// <summary>Keeps settings, undo journals, the index and the recycle stand-in of the tests out of the user's data.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseTestDataFolder() => Environment.SetEnvironmentVariable("SORTMYPICS_DATA",
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "smp-test-data-" + Guid.NewGuid().ToString("N")[..8]));
}
