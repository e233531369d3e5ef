namespace SortMyPics.Core;

/// <summary>An indexed photo record.</summary>
public sealed record IndexedPhoto(
    long Id,
    string Path,
    long Size,
    long Mtime,
    int Width,
    int Height,
    ulong? Phash,
    bool FacesDone,
    bool HasScene,
    bool Stale = false);

/// <summary>A face row with its embedding as float[].</summary>
public sealed record FaceRow(
    long Id,
    long PhotoId,
    string Path,
    float Score,
    float[] Embedding,
    long? PersonId,
    int State,
    long? NotPerson);

/// <summary>A named person record.</summary>
public sealed record Person(long Id, string Name);
