/*
 * Lists three ways to handle a duplicate. Skip is the default zero value.
 */
namespace SortMyPics.Core;

public enum DuplicateAction
{
    Skip,
    MoveToFolder,
    Recycle
}
