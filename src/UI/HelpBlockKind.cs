/*
 * Names seven kinds of help-text block. Title is the default zero value.
 */
namespace SortMyPics.UI;

internal enum HelpBlockKind
{
    Title,
    Heading,
    Paragraph,
    Bullet,
    Tip,
    Warning,
    Row
}
