namespace SortMyPics.Core;

/// <summary>
/// Names two levels of similarity. NearDuplicate is the default zero value.
/// </summary>
public enum SimilarMode
{
    NearDuplicate,
    SameScene
}
