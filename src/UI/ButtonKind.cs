/*
 * Names four button styles. Primary is the default zero value.
 */
namespace SortMyPics.UI;

internal enum ButtonKind
{
    Primary,
    Secondary,
    Ghost,
    Danger
}
