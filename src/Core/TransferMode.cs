/*
 * Chooses between moving and copying. Move is the default zero value.
 */
namespace SortMyPics.Core;

public enum TransferMode
{
    Move,
    Copy
}
