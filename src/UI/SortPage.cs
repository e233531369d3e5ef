using SortMyPics.Core;
namespace SortMyPics.UI;
internal sealed class SortPage : Control
{
    public SortPage(AppSettings settings) { }
    public event EventHandler? RunFinished;
    public event EventHandler? CloudOptionChanged;
    public bool IsRunning => false;
    public Task CancelAndWaitAsync() => Task.CompletedTask;
    public void SaveSettings() { }
    /// <summary>The sort options as set on the page now (EditorPage's "Sort into destination" uses them).</summary>
    public SortOptions CurrentOptions() => new();
}
