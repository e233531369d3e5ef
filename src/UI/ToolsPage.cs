using SortMyPics.Core;
namespace SortMyPics.UI;
internal sealed class ToolsPage : Control
{
    public ToolsPage(AppSettings settings) { }
    public event EventHandler? UndoCompleted;
    public void RefreshRuns() { }
    public void Activate() { }
    public void SaveSettings() { }
}
