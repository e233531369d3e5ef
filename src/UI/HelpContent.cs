/*
 * Turns help text written in a small line-based markup into topics that can be searched. Each
 * HelpTopic parses its markup once, in its constructor, into an ordered list of HelpBlock values,
 * one block for each non-blank line. It takes its title from the first line marked as a title.
 * Matches then searches the text and row keys of those blocks, and ToString exposes the title for
 * display. HelpContent holds the fixed list of topics, all built during its static initialisation,
 * and each topic pairs a glyph string with a raw string literal of markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace SortMyPics.UI;

/// <summary>A piece of a help topic: a title, a heading, a paragraph, a bullet, a note, a warning or a table row.</summary>
internal sealed record HelpBlock(HelpBlockKind Kind, string Text, string Key = "");

/// <summary>One help topic: it has a title, a glyph and a list of blocks.</summary>
internal sealed class HelpTopic
{
    /// <summary>
    /// Text of the first Title block, or empty when no markup line starts with "# ". Any later
    /// title lines stay in Blocks but do not change this value.
    /// </summary>
    public string Title { get; }
    /// <summary>
    /// Stored exactly as passed to the constructor. It is not derived from the markup and plays no
    /// part in parsing or searching.
    /// </summary>
    public string Glyph { get; }
    /// <summary>
    /// Holds one block for each non-blank markup line, in the same order as the lines. A reader can
    /// walk them top to bottom and get the topic in its written order.
    /// </summary>
    public IReadOnlyList<HelpBlock> Blocks { get; }

    /// <summary>
    /// Parsing happens here, so a topic's blocks are fixed once it is constructed. Markup with no
    /// non-blank lines gives an empty block list and an empty title. Markup must not be null,
    /// because Parse calls Split on it directly.
    /// </summary>
    public HelpTopic(string glyph, string markup)
    {
        Glyph  = glyph;
        // Blocks must be assigned before Title, because the title is read out of the parsed
        // blocks.
        Blocks = Parse(markup);
        // Only the first Title block counts. For example, "# Getting started" yields the title
        // "Getting started", since Parse has already cut off the "# " prefix.
        Title  = Blocks.FirstOrDefault(b => b.Kind == HelpBlockKind.Title)?.Text ?? "";
    }

    /// <summary>True when any block's text or row key contains the search text, ignoring case.</summary>
    public bool Matches(string q)
    {
        // Row blocks are found by either column, so searching for "{camera}" hits the token row
        // whose key is that text, and "bandwidth" hits any block whose text mentions it. Other
        // block kinds carry an empty Key, which can only contain an empty query. An empty q
        // therefore matches any topic with at least one block, while a topic with no blocks never
        // matches. A null q makes string.Contains throw ArgumentNullException.
        return Blocks.Any(b => b.Text.Contains(q, StringComparison.OrdinalIgnoreCase) || b.Key.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returning the title means WinForms list controls, which display an item's ToString when no
    /// display member is set, list each topic by its title.
    /// </summary>
    public override string ToString()
    {
        return Title;
    }

    /// <summary>
    /// Each trimmed line is classified only by its first two or three characters. The recognised
    /// prefix and its space are cut off, and a line with no known prefix becomes a Paragraph
    /// unchanged. Lines are never joined, so each sentence line in the markup is its own block. The
    /// blocks are collected in markup order.
    /// </summary>
    private static List<HelpBlock> Parse(string markup)
    {
        var blocks = new List<HelpBlock>();
        // Splitting on '\n' alone leaves a trailing '\r' on each line when the literal has Windows
        // line endings. The Trim below removes it, so prefixes and row columns are not affected by
        // the source file's line-ending style.
        foreach (var raw in markup.Split('\n'))
        {
            // Trimming also removes leading spaces, so indented markup lines are still recognised,
            // because prefixes are tested from the first character.
            var line = raw.Trim();
            // Blank lines only separate sections in the markup and produce no block, so they also
            // never affect search results.
            if (line.Length == 0)
                continue;
            // Each prefix needs its trailing space, so "#Title", a bare "-" or "##" fall through
            // to the paragraph case. "## " is never taken for "# ", because its second character
            // is '#' rather than a space. For example, "## Folders" becomes a Heading "Folders",
            // "- Source folder: ..." a Bullet, "> Every sort can be undone..." a Tip, and "!
            // Editing a photo's tags..." a Warning.
            if (line.StartsWith("## ", StringComparison.Ordinal))
                blocks.Add(new HelpBlock(HelpBlockKind.Heading, line[3..]));
            else if (line.StartsWith("# ", StringComparison.Ordinal))
                blocks.Add(new HelpBlock(HelpBlockKind.Title, line[2..]));
            else if (line.StartsWith("- ", StringComparison.Ordinal))
                blocks.Add(new HelpBlock(HelpBlockKind.Bullet, line[2..]));
            else if (line.StartsWith("> ", StringComparison.Ordinal))
                blocks.Add(new HelpBlock(HelpBlockKind.Tip, line[2..]));
            else if (line.StartsWith("! ", StringComparison.Ordinal))
                blocks.Add(new HelpBlock(HelpBlockKind.Warning, line[2..]));
            else if (line.StartsWith("| ", StringComparison.Ordinal))
            {
                // Worked example: "| Sort photos | Move or copy photos..." first loses its outer
                // pipes to Trim('|'), which also strips any trailing pipe. It is then split at the
                // first remaining pipe only, giving " Sort photos " and " Move or copy photos...".
                // Because the split is capped at two parts, any further pipes stay inside the
                // second part.
                var parts = line.Trim('|').Split('|', 2);
                // The first column becomes Key and the rest becomes Text, both trimmed. So "|
                // {HH}, {mm}, {ss} | Hour, minute..." gets the key "{HH}, {mm}, {ss}". A row with
                // no second pipe keeps its whole content as Key and gets empty Text.
                blocks.Add(new HelpBlock(HelpBlockKind.Row, parts.Length > 1 ? parts[1].Trim() : "", parts[0].Trim()));
            }
            else
                blocks.Add(new HelpBlock(HelpBlockKind.Paragraph, line));
        }

        // Returned as a mutable list, but the constructor only exposes it through IReadOnlyList,
        // so callers cannot add or remove blocks after construction.
        return blocks;
    }
}

/// <summary>
/// Fixed catalogue of help topics. It has no state beyond Topics and no methods, so adding a topic
/// means adding another HelpTopic entry to the list below.
/// </summary>
internal static class HelpContent
{
    /// <summary>
    /// Built once during type initialisation, so every topic's markup is parsed before Topics is
    /// first read, and the list keeps the order written here. The markup uses raw string literals
    /// whose closing quotes sit at column 0, so no indentation is stripped. Backslashes in paths
    /// and patterns such as {yyyy}\{MM} are literal characters, not escapes. Lines starting "| "
    /// become key/text rows, "&gt; " tips, and "! " warnings; any other non-blank line is a
    /// paragraph.
    /// </summary>
    public static readonly IReadOnlyList<HelpTopic> Topics =
    [
        new HelpTopic(Glyph.Sparkle, """
# Getting started

SortMyPics sorts photos and videos into dated folders using the date the picture was taken, lets you fix tags and dates, and cleans up duplicates.

## Sort a folder in four steps
- On Sort photos, pick the Source folder (where your photos are now) and a Destination folder (where the sorted photos should go).
- Choose a Folder structure, for example Year \ Month name. The Example line shows exactly where a photo would end up.
- Click Preview. Nothing is moved: the log lists what would happen to every file, and the counters show how many would be sorted, untagged or duplicates.
- Happy with it? Click Start sorting.

> Every sort can be undone from Tools, so trying things out is safe. Duplicates sent to the Recycle Bin are the one exception: restore those from the Recycle Bin.

## Then tidy up
- Photos without a date land in Destination\Untagged. Open the Tag editor (it opens Untagged automatically), fix their dates, then use Sort into destination.
- Use Tools to undo a sort, find duplicates anywhere, or remove empty folders.

## The pages
| Sort photos | Move or copy photos into dated folders, with duplicate and screenshot handling.
| Tag editor | Browse photos, edit tags (title, tags, rating, location...), fix dates, rotate, move and delete.
| Tools | Undo a sort, find duplicate photos anywhere, remove empty folders, open the logs.
| Help | This page. Use the search box to find any option by name.
"""),

        new HelpTopic(Glyph.Sort, """
# Sorting photos

The Sort photos page moves (or copies) every photo and video in the source into Destination\folder pattern, using the capture date.

## Folders
- Source folder: where the photos are now. Turn on Look inside subfolders of the source to include everything below it.
- Destination folder: where sorted photos go. It can be inside the source; it's skipped, so sorted photos are never sorted twice.
- Files are Moved or Copied. Copy runs never change or delete anything in the source.

## Organize
- Folder structure: pick a preset or Custom pattern to write your own (see Folder and file name patterns).
- File names: keep the original name, or rename to the date and time, optionally with the original name kept.
- If two photos end up with the same name, the second gets _1, _2 and so on. Nothing is ever overwritten.

## Options
- Include: Photos (JPEG, PNG, HEIC, TIFF, WebP...), RAW (CR2, CR3, NEF, ARW, DNG...) and Videos (MP4, MOV...).
- When a file has no EXIF date: optionally use a date found in the file name, then the file's modified date as a last resort.
- Duplicates: leave them, move them to Destination\Duplicates, or delete them (see Duplicates).
- Screenshots: put Windows screenshots in Destination\Screenshots instead of the dated folders.
- Folder names: add the folders a photo came from as tags on the photo (see Folder names as tags).
- OneDrive: control downloads of online-only files (see OneDrive and saving bandwidth).
- Housekeeping: keep .xmp / .aae / .thm sidecar files with their photo, and remove folders that are left empty after moving.
- Skip files under a size (tiny thumbnails and icons), and ignore EXIF dates before a year (cameras with a reset clock often say 1970 or 2000).

## Running
- Preview shows exactly what would happen. Start sorting does it. Cancel stops after the current file, so nothing is left half-moved.
- The counters show Found, Sorted, Untagged, Duplicates and Errors. The log lists every file; the buttons beside it open the destination, open the full log file, or clear the log.

> Files already in the destination are checked for duplicates too, so running the same sort again is safe.
"""),

        new HelpTopic(Glyph.Rename, """
# Folder and file name patterns

Custom folder structures and file names are built from tokens in braces. Use \ between folder levels.

## Tokens
| {yyyy} | Year, e.g. 2023.
| {MM} | Month number, e.g. 05.
| {MMMM} | Month name, e.g. May. {MMM} gives May as a short name.
| {dd} | Day, e.g. 14.
| {HH}, {mm}, {ss} | Hour, minute and second of the capture time.
| {yyyy-MM-dd} | Any date format works, e.g. {yyyy-MM}, {dddd} for the weekday.
| {name} | The original file name without its extension.
| {ext} | The extension, e.g. JPG.
| {type} | Photos, RAW or Videos.
| {camera} | Camera make and model, e.g. Canon EOS R6.
| {make}, {model} | Camera make or model on its own.

## Examples
| {yyyy}\{MM} - {MMMM} | 2023\05 - May\IMG_1234.JPG
| {camera}\{yyyy} | Canon EOS R6\2023\IMG_1234.JPG
| {yyyy}\{type}\{MM} | 2023\Videos\05\VID_0001.MP4
| {yyyy-MM-dd_HH-mm-ss}_{name} | As a file name: 2023-05-14_15-30-12_IMG_1234.JPG

> The Example line on the Sort page updates as you type, using a sample photo taken 14 May 2023 with a Canon EOS R6.

Characters Windows doesn't allow in names are replaced with _.
"""),

        new HelpTopic(Glyph.Calendar, """
# Where dates come from

Each file's date is looked up in this order. The first one found is used.

- EXIF date taken (DateTimeOriginal), then the digitized date, then the EXIF date/time. For videos, the creation date stored in the video.
- If turned on: a date in the file name, such as IMG_20230514_153012, PXL_20230514_153012123, 2023-05-14 15.30.12, IMG-20230514-WA0001 or a Facebook/Signal style 13-digit timestamp.
- If turned on: the file's modified date. Often that's when it was copied or edited, not when it was taken, so it's a last resort.
- Otherwise the file goes to Destination\Untagged.

Dates before the year set in Ignore EXIF dates before, or in the future, don't count: those come from cameras whose clock was never set.

> Untagged is where to start in the Tag editor: set the dates there, then use Sort into destination.
"""),

        new HelpTopic(Glyph.Duplicate, """
# Duplicates

Two files are duplicates when their content is identical, byte for byte, whatever their names. Only files of exactly the same size are compared, so checking is fast.

## During a sort
- Leave duplicates where they are: the extra copy isn't moved.
- Move duplicates to the Duplicates folder: they go to Destination\Duplicates for you to review.
- Delete duplicates: the extra copy goes to the Recycle Bin. This only happens when moving, and only after the matching copy is confirmed to still be on disk. Copy runs just skip duplicates.

Photos already in the destination count, so a photo you sorted last year is recognised when it turns up again.

## Anywhere else
Tools → Find duplicate photos searches any folder (for example two old backups). In every group one copy is kept (the oldest, newest, shortest path or first by name) and the rest are ticked. Send the ticked ones to the Recycle Bin, or move them somewhere to review.

! Editing a photo's tags changes its bytes, so a tagged copy no longer matches an untagged copy of the same picture.
"""),

        new HelpTopic(Glyph.Tag, """
# Folder names as tags

Options → Folder names → Add the original folder names as tags keeps a record of where a photo came from. A photo in Source\Travel\Dubai gets two tags: Travel and Dubai.

- The folders are taken relative to the source folder, so a photo directly in the source gets no folder tags.
- Photos already inside the destination never get folder tags (their folders there are just dates, Untagged and so on). Sorting an old sorted folder from somewhere else does add its folder names, for example 2019.
- The tags are added to the photo's Tags (Windows keywords), the same ones File Explorer, Windows Photos and Lightroom show. Existing tags are kept, and a tag that's already there isn't added twice (Dubai and dubai count as the same).
- It works when moving and when copying. Copy runs tag the new copy only; the original is never changed.
- It also applies to Sort into destination, Move to… and Copy to… in the Tag editor (relative to the folder open there).
- Preview shows the tags each photo would get.

! Only JPEG and TIFF files can be tagged. Other files are still sorted, just without folder tags, and the log says so.

! Undo moves files back but doesn't remove the tags it added.

> To find every photo that came from Dubai later, wherever it is now, search for tags:Dubai in File Explorer.
"""),

        new HelpTopic(Glyph.Photo, """
# Tag editor

Browse a folder of photos, edit their tags and fix their dates. It opens Destination\Untagged when there's one.

## Finding photos
- Pick a folder, or click Untagged. Turn on Subfolders to include everything below it. F5 or the refresh button reloads.
- Search file names, filter (missing a date, has a date, photos or videos only), sort (name, date taken, modified, size), and choose the thumbnail size (S to XL).
- Click to select, Ctrl+click or Shift+click for several, drag a box around them, or Ctrl+A for all. Double-click (or Enter) opens a file in its usual app.
- Right-click for every action in one menu.

## The details panel
- The preview shows the first selected photo, with its size, camera, date taken and folder.
- Drag the bar between the photos and the details to make the details wider. The preview grows with it, and the tag fields spread into two or three columns.

## Editing tags
- Fields: Date taken, Title, Subject, Tags (separate with ;), Comments, Author, Copyright, Rating, Camera make, Camera model and Location (latitude, longitude; the map button opens it on OpenStreetMap).
- With several photos selected, fields that differ show as mixed. Editing a field ticks it; only ticked fields are changed, on every selected photo.
- Save changes (Ctrl+S) writes them. Revert reloads what's in the files.
- Keep each file's modified date leaves the file's modified time as it was, so sorting by modified date isn't upset.

> Edits only change the metadata. The picture itself is never re-encoded, so there's no loss of quality.

! Only JPEG and TIFF files can be edited. HEIC, PNG, RAW and video tags are shown but read-only.
"""),

        new HelpTopic(Glyph.Clock, """
# Fixing dates, rotating and moving

The Actions card works on every selected photo.

## Fix dates
- Shift…: move the date taken forwards or back, for example when the camera clock was an hour off or never changed for a trip abroad.
- From file name: set the date taken from a date in the file name (IMG_20230514_153012 and similar).
- From modified: set the date taken to the file's modified time. Only use this when you know the modified time is right.

## Rotate (lossless)
Left and Right change the orientation flag that viewers honour, so the picture isn't re-encoded.

## Files
- Sort into destination: sorts the selected files with the Sort page's destination and settings. Recorded for undo.
- Move to… and Copy to…: put the selected files in any folder you choose.
- Open, Show in folder, and Delete (to the Recycle Bin, or Del).
"""),

        new HelpTopic(Glyph.Similar, """
# Similar photos

Finds photos that aren't byte-for-byte copies but are the same picture or the same moment. Everything is worked out on this PC; no photo is uploaded.

## Near-duplicates
Each photo gets a small visual fingerprint. Copies that were resized, re-saved, recompressed, exported again or lightly edited (brightness, a filter) end up with nearly the same fingerprint. No download needed.

## Same scene
Uses a local image model to find shots of the same place or moment that aren't copies: bursts, retakes, a different crop, a mirrored selfie. It needs a one-time download of the model (85 MB, from models.example, checked against its SHA-256). On a PC without internet, download clip-vit-b32-vision-q8.onnx elsewhere and use Load from file.

## How close
| Strict | Only photos that are almost identical.
| Normal | The usual choice.
| Loose | Catches more, including some photos that only look alike. Check each group before removing anything.

## Choosing what to remove
- In every group the photo with the most pixels (then the biggest file) is marked KEEP.
- Near-duplicates marks every other copy for removal; Same scene marks nothing, because those photos may all be worth keeping.
- Click a photo's tick box (or select photos and press Space) to mark or unmark it. Marks are kept as you move between groups.
- Recycle marked in this group, or Move marked in this group to… a folder to look at later. Only the group on screen is touched; other groups wait until you open them. Both are logged in the Tools log.
- The group stays in the list afterwards, showing the photo you kept.

## Looking closely
Double-click a photo to open it full size. The mouse wheel zooms in around the pointer (up to single pixels), drag to move around, double-click switches between fit and 100%, and ← → step through the other photos in the group. Keys: 0 fit, 1 actual size, + and − zoom, Esc closes.

## Editing tags as you go
The Tags panel on the right shows the selected photo (the KEEP photo when a group opens). Edit its date, title, tags, rating or location and press Save tags. Only JPEG and TIFF can be tagged.

> The first search reads every photo once. The results are remembered, so later searches only read photos that are new or changed, and a sort that moves photos doesn't make them be read again.

! Exact copies are faster to find with Find duplicate photos on the Tools page; it compares file contents and never makes a mistake.
"""),

        new HelpTopic(Glyph.People, """
# People and faces

Finds the faces in your photos, groups the ones that look like the same person, and lets you name them. The face models are built into SortMyPics and run on this PC: no internet, no account, nothing uploaded.

> SortMyPics doesn't know who anyone is. It only sees that faces look alike; every name comes from you.

## Getting started
- Pick a folder and press Find faces. The first scan of a big library takes a while (roughly 0.1 to 0.5 seconds a photo); after that only new or changed photos are read.
- Unnamed person 1, 2… are groups of faces that look like the same person. Select a group, check the faces, and press Name….
- If only some faces in a group are right, select those first (Ctrl-click, Shift-click or drag a box), then Name….
- Use a name you've used before to add faces to that person; the name box suggests existing names.
- Double-click a face to open the whole photo full size and zoom in; ← → step through that person's photos.

## Suggestions
- Once someone is named, new faces that look like them are shown under their name marked SUGGESTED. They aren't confirmed until you press Confirm suggestions.
- Select a wrong face and press Not this person: it goes back to the unnamed faces and won't be suggested as that person again.
- The same person is never suggested twice in one photo, and a group never holds two faces from the same photo.

## Tidying up
- Ignore sets aside faces you don't want to name (strangers, posters, things that aren't faces). They're listed under Ignored, where Restore brings them back.
- Rename… changes a name everywhere; renaming to a name that already exists merges the two people.
- Forget name removes the name and returns the faces to the unnamed groups.

## Writing names into photos
Add names to photo tags writes the confirmed names into each photo's Tags (Windows Keywords), next to any tags already there. Names already in a photo aren't added twice. Suggestions are never written.

! Only JPEG and TIFF photos can be tagged. Renaming or forgetting a person later doesn't change tags already written; edit those in the Tag editor.

## How well it works
- Clear, front-facing faces are recognised well. Small faces in crowds, profiles, heavy shadow and very young children are harder; expect to merge or split a few groups by hand.
- Large photos are scanned in overlapping tiles, so group shots find small faces too.
- Faces smaller than about 30 pixels across are skipped; they're too small to tell people apart.
"""),

        new HelpTopic(Glyph.Tools, """
# Tools

## Undo a sort
Every sort that moved or copied files is recorded (the last 25). Undo this run puts moved files back where they came from, or sends the copies a copy run made to the Recycle Bin. Forget removes a run from the list without changing any files.

## Find duplicate photos
Searches any folder for identical files and suggests which copies to remove. See Duplicates.

## Remove empty folders
Deletes folders under the one you pick that contain nothing, or only Thumbs.db / desktop.ini. The folder you pick is kept.

## Logs
Every sort and edit is written to a log file. Open the logs folder from Tools or from the Logs folder button in the sidebar.
"""),

        new HelpTopic(Glyph.Explorer, """
# OneDrive and saving bandwidth

OneDrive can keep files online-only: they show in File Explorer, but the content stays in the cloud until something opens them. Reading any part of an online-only file downloads all of it, so reading a date, checking for duplicates or showing a preview means a download.

## Keep online-only files online-only (on by default)
- Online-only files are downloaded as they're needed, then handed back to OneDrive so their space is freed again. Your disk never fills up with your whole library.
- Freeing happens in the background while the next file is processed, so a sort doesn't stop and wait for OneDrive.
- Files you keep on this PC (already downloaded, or "Always keep on this device") aren't changed.
- If SortMyPics is closed mid-run, anything it downloaded is handed back the next time it starts.
- Duplicates that are deleted go to the OneDrive recycle bin on the web, not this PC's Recycle Bin, so they don't take up local space.

## Skip online-only files (least bandwidth)
Online-only files are left out completely: they aren't sorted, read, tagged, shown in the Tag editor or checked for duplicates. Nothing is downloaded. Files on this PC are processed as usual.

! Copies of skipped files can slip past the duplicate check, because their content can't be compared. To include a file again, choose "Always keep on this device" on it in File Explorer, or turn the option off.

## Tips to use less bandwidth
- Moving files within OneDrive (source and destination both in OneDrive) doesn't download anything by itself. Copying, or moving out of OneDrive, always downloads.
- Thumbnails in the Tag editor come from OneDrive without downloading. Opening a photo's preview or tags downloads that one photo.
- Opening a folder in the Tag editor reads every photo's date. In a folder of online-only photos, that downloads each one in turn. Open smaller folders, or turn on Skip online-only files while browsing.
- Turn off Look inside subfolders, or pick a smaller source folder, to sort a little at a time.
- Duplicate checks only read files that share an exact size with another, which is rare.
- Similar photos uses OneDrive's own thumbnails for online-only photos, so near-duplicate and same-scene searches download nothing.
- People needs more detail to see faces, so online-only photos are downloaded one at a time (and freed again) unless OneDrive's thumbnail is already big enough.
- Pause OneDrive sync, or use a metered-connection setting, if you're on a limited connection.
"""),

        new HelpTopic(Glyph.Info, """
# Safety, logs and settings

- Nothing is ever overwritten: name clashes get _1, _2...
- Copy runs never change the source. Deleting only ever goes to the Recycle Bin (or the OneDrive recycle bin for online-only files).
- Every run is logged, and every move or copy can be undone from Tools.
- Destination\Untagged, Duplicates and Screenshots are never scanned as input, unless you pick one of them as the source on purpose.

## Where things are kept
| Settings | %APPDATA%\SortMyPics\settings.json
| Undo history | %APPDATA%\SortMyPics\Undo (last 25 runs)
| Photo index | %LOCALAPPDATA%\SortMyPics\photo-index.db (fingerprints, faces and names; stays on this PC)
| Same-scene model | %LOCALAPPDATA%\SortMyPics\Models (only if you downloaded it)
| Logs | The Logs folder next to SortMyPics.exe (or %APPDATA%\SortMyPics\Logs if that isn't writable)
"""),

        new HelpTopic(Glyph.Warning, """
# Troubleshooting

## A photo went to Untagged
It has no usable date: no EXIF date, or one before the Ignore EXIF dates before year. Turn on Use a date found in the file name, or fix the date in the Tag editor and sort it again.

## Thumbnails show an icon instead of the picture
Windows has no thumbnail for that file yet (common for online-only OneDrive files, some RAW formats and HEIC without the HEIF extension). The file is fine; select it to see the preview.

## A tag field is greyed out
The file isn't a JPEG or TIFF. Those are the only formats SortMyPics can write to.

## "Not enough free disk space to download it from OneDrive"
The disk is nearly full and SortMyPics won't download more. Free some space, or turn on Skip online-only files.

## A sort says "Still waiting for OneDrive"
OneDrive hasn't freed earlier downloads for 10 minutes, usually because it's paused or offline. Resume OneDrive and run the sort again; files already sorted are skipped.

## Where's my file?
Every move is in the log with its old and new path. Open the logs from the sidebar, or undo the run from Tools.
"""),
    ];
}
