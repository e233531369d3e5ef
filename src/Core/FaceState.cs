namespace SortMyPics.Core;

/// <summary>The states a face row holds (<see cref="FaceRow.State"/>), under the names the grouping uses.</summary>
public static class FaceState
{
    public const int Unreviewed = PhotoIndex.StateOpen;
    public const int Confirmed = PhotoIndex.StateConfirmed;
    /// <summary>Ignored faces: not a person to group or suggest.</summary>
    public const int Rejected = PhotoIndex.StateIgnored;
}
