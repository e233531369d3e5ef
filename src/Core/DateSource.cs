/*
 * Names the sources a date can come from. None is the default zero value.
 */
namespace SortMyPics.Core;

public enum DateSource
{
    None,
    Exif,
    Video,
    FileName,
    FileModified
}
