// Members of newer .NET that the code calls and that neither .NET Framework 4.8 (under Mono)
// nor a served package has. Each does the plain thing the caller needs.
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace System.Windows.Forms
{
    internal enum HighDpiMode { PerMonitorV2 }
    internal enum SystemColorMode { Dark }

    internal static class FormsCompat
    {
        private static readonly ConditionalWeakTable<TextBox, string> placeholders = new();

        // The dark theme is drawn by the app itself, and the DPI mode comes from the manifest on
        // .NET Framework, so both calls have nothing more to set.
        extension(Application)
        {
            public static void SetHighDpiMode(HighDpiMode mode) { }
            public static void SetColorMode(SystemColorMode mode) { }
        }

        extension(TextBox box)
        {
            public string? PlaceholderText
            {
                get => placeholders.TryGetValue(box, out var text) ? text : null;
                set { placeholders.Remove(box); if (value != null) placeholders.Add(box, value); }
            }
        }

        extension(FolderBrowserDialog dialog)
        {
            public bool UseDescriptionForTitle { get => true; set { } }
        }
    }
}

namespace System.Numerics
{
    internal static class NumericsCompat
    {
        extension(BitOperations)
        {
            public static int PopCount(ulong value)
            {
                int count = 0;
                for (; value != 0; value &= value - 1) count++;
                return count;
            }
        }

        extension(Vector)
        {
            public static float Sum(Vector<float> v) => Vector.Dot(v, Vector<float>.One);
        }
    }
}

namespace System
{
    internal static class EnvironmentCompat
    {
        extension(System.Threading.Tasks.Task task)
        {
            public bool IsCompletedSuccessfully => task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion;
        }

        extension(Environment)
        {
            public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        }
    }
}
