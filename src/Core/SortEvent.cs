namespace SortMyPics.Core;

/// <summary>One file handled by a sort, or a message about the run when <c>Source</c> is empty.</summary>
public sealed record SortEvent(SortStatus Status, string Source, string? Target, string Detail);
