/*
 * Names four media categories. Photo is the default zero value.
 */
namespace SortMyPics.Core;

public enum MediaKind
{
    Photo,
    Raw,
    Video,
    Animation
}
