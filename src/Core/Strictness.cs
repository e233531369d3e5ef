/*
 * Names three levels from Strict to Loose. Strict is the default zero value.
 */
namespace SortMyPics.Core;

public enum Strictness
{
    Strict,
    Normal,
    Loose
}
