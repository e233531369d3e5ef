/*
 * Names eleven tag fields from DateTaken to Gps. DateTaken is the default.
 */
namespace SortMyPics.Core;

public enum TagField
{
    DateTaken,
    Title,
    Subject,
    Keywords,
    Comment,
    Author,
    Copyright,
    Rating,
    Make,
    Model,
    Gps
}
