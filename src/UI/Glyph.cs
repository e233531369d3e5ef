namespace SortMyPics.UI;

internal static class Glyph
{
    public const string Sort = "\uE8CB";
    public const string Tag = "\uE8EC";         // Tag
    public const string Tools = "\uE90F";
    public const string Folder = "\uE8B7";
    public const string FolderOpen = "\uE838";  // FolderOpen
    public const string Play = "\uE768";        // Play
    public const string Stop = "\uE71A";        // Stop
    public const string Eye = "\uE890";
    public const string Delete = "\uE74D";      // Delete
    public const string MoveTo = "\uE8DE";      // MoveToFolder
    /// <summary>
    /// Copy and Duplicate hold the same character, so both names show the same glyph wherever they
    /// are used.
    /// </summary>
    public const string Copy = "\uE8C8";        // Copy
    public const string Undo = "\uE7A7";        // Undo
    public const string RotateRight = "\uE7AD";
    public const string RotateLeft = "\uE80D";  // RotateMapLeft
    public const string Calendar = "\uE787";
    public const string Refresh = "\uE72C";
    public const string Search = "\uE721";
    public const string Document = "\uE8A5";
    public const string Photo = "\uE91B";
    public const string Video = "\uE714";
    public const string Info = "\uE946";
    public const string Save = "\uE74E";
    public const string Map = "\uE707";
    public const string Camera = "\uE722";
    public const string StarFill = "\uE735";
    public const string Star = "\uE734";
    public const string Check = "\uE73E";
    public const string Warning = "\uE7BA";     // Warning
    public const string Error = "\uE783";
    public const string Clock = "\uE823";
    public const string Broom = "\uEA99";
    public const string OpenFile = "\uE8E5";
    public const string Explorer = "\uEC50";    // FileExplorer
    /// <summary>
    /// This is a separate constant from Copy even though the value matches, so editing one leaves
    /// the other unchanged.
    /// </summary>
    public const string Duplicate = "\uE8C8";   // Copy
    public const string Rename = "\uE8AC";      // Rename
    public const string Filter = "\uE71C";      // Filter
    public const string Clear = "\uE894";
    public const string History = "\uE81C";
    public const string Sparkle = "\uE945";
    public const string Back = "\uE72B";
    public const string Help = "\uE897";        // Help
    public const string People = "\uE716";
    public const string Person = "\uE77B";      // Contact (pending face)
    public const string Similar = "\uE8B9";
    public const string Download = "\uE896";    // Download - save/export a file
}
