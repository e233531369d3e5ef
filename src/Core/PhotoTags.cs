/*
 * Holds the tag values read from one photo as plain fields. Get maps each standard TagField to its
 * value, joins latitude and longitude into one GPS value through TagIO.FormatGps, and returns null
 * for any other field.
 */
namespace SortMyPics.Core;

/// <summary>Everything SortMyPics reads from a photo, in plain values.</summary>
public sealed class PhotoTags
{
    public bool Writable;
    public string? Error;

    public DateTime? DateTaken;
    /// <summary>
    /// These start as empty strings, so Get returns "" rather than null for a text field that was
    /// never set.
    /// </summary>
    public string Title = "", Subject = "", Keywords = "", Comment = "";
    public string Author = "", Copyright = "";
    public int Rating;
    public string Make = "", Model = "";
    public double? Latitude, Longitude;
    /// <summary>EXIF orientation.</summary>
    public int Orientation = 1;
    public int Width, Height;

    /// <summary>The value a form shows for one standard field.</summary>
    public object? Get(TagField f) => f switch
    {
        TagField.DateTaken => DateTaken,
        TagField.Title => Title,
        TagField.Subject => Subject,
        TagField.Keywords => Keywords,
        TagField.Comment => Comment,
        TagField.Author => Author,
        TagField.Copyright => Copyright,
        TagField.Rating => Rating,
        TagField.Make => Make,
        TagField.Model => Model,
        TagField.Gps => TagIO.FormatGps(Latitude, Longitude),
        _ => null
    };
}
