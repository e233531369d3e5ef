using SortMyPics.Core;
namespace SortMyPics.UI;
internal sealed class PeoplePage : Control
{
    public PeoplePage(AppSettings settings) { }
    public void Activate() { }
    public void Cancel() { }
    public void SaveSettings() { }
}
