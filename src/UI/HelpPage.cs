namespace SortMyPics.UI;
internal sealed class HelpPage : Control { }
