namespace SortMyPics.Core;

/// <summary>Running totals of a sort, read by the UI while the run goes on.</summary>
public sealed class SortCounters
{
    /// <summary>
    /// Written by the sort thread and read by the UI; volatile gives the reader fresh values, but
    /// the ++ updates are not atomic, so there must be only one writer.
    /// </summary>
    public volatile int Total;
    public volatile int Processed;
    public volatile int Sorted;
    public volatile int Untagged;
    public volatile int Duplicates;
    public volatile int InPlace;
    public volatile int Errors;
    public volatile string? Current;
    public volatile string Phase = "Starting";
}
