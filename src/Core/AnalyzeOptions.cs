namespace SortMyPics.Core;

/// <summary>Which analyses an indexing pass runs.</summary>
/// <param name="Recurse">Include subfolders.</param>
/// <param name="Faces">Detect and embed faces.</param>
/// <param name="Scene">CLIP scene fingerprint for content similarity.</param>
public sealed record AnalyzeOptions(bool Recurse, bool Faces, bool Scene);
