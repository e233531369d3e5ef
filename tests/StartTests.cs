/*
 * Round-trips settings through the main window: a LastPage saved before start survives opening and
 * closing MainForm, the closed window's position and size are saved as WindowBounds, and a new
 * MainForm opens at that size.
 */
using SortMyPics.Core;
using SortMyPics.UI;
using Xunit;

namespace SortMyPics.Tests;

public class StartTests
{
    [Fact]
    public void ClosingTheMainWindowSavesSettingsThatTheNextStartReads()
    {
        var saved = AppSettings.Load();
        saved.LastPage = 5;
        saved.Save();

        using (var form = new MainForm())
        {
            form.Show();
            form.Bounds = new Rectangle(40, 30, 1200, 760);
            form.Close();
        }

        var next = AppSettings.Load();
        Assert.Equal(5, next.LastPage);
        // WindowBounds is stored as left, top, width, height.
        Assert.Equal(new[] { 40, 30, 1200, 760 }, next.WindowBounds);
        using var again = new MainForm();
        Assert.Equal(new Size(1200, 760), again.Size);
    }
}
