/*
 * Lists eight status values from Info to Error. Info is the default zero value.
 */
namespace SortMyPics.Core;

public enum SortStatus
{
    Info,
    Sorted,
    Untagged,
    Duplicate,
    InPlace,
    Sidecar,
    Warning,
    Error
}
