/*
 * Names four dialog tones from Info to Danger. Info is the default zero value.
 */
namespace SortMyPics.UI;

internal enum DialogTone
{
    Info,
    Success,
    Warning,
    Danger
}
