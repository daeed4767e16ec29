/*
 * Records that carry a music collection's data between passes. Song holds what was read from one
 * file's tags and details, and its Shown text uses "Artist – Title", just Title when Artist is
 * blank, or the file name when both are blank. TidyChange pairs a Song with its proposed cleaned
 * tags and new path. DuplicateGroup bundles copies with the one to keep, and UndoEntry stores a
 * move's old and new paths with tag values.
 */
using System.Collections.Generic;
using ATL;

namespace VidPull;

// ---------------------------------------------------------------------------
// One song, everything we went and looked at on disk.
// ---------------------------------------------------------------------------
internal record Song(string Path, string Title, string Artist, string Album,
                     double Seconds, int Bitrate, bool Lossless, bool HasCover,
                     long Bytes)
{
    // What to call it on screen: the cleaned tag, or the file name when the
    // file has no usable tags at all.
    public string Shown => (!string.IsNullOrWhiteSpace(Artist) || !string.IsNullOrWhiteSpace(Title))
                           ? (!string.IsNullOrWhiteSpace(Artist) ? Artist + " – " + Title : Title)
                           : System.IO.Path.GetFileName(Path);
}

// ---------------------------------------------------------------------------
// What the Clean Up pass has in mind for one song.
// ---------------------------------------------------------------------------
internal record TidyChange(Song Song, CleanName Clean, string NewPath)
{
    /// <summary>
    /// True when any one of the three cleaned fields differs from the song's tag, with a null tag
    /// compared as "". For example, a null Title against a cleaned Title of "" counts as unchanged.
    /// </summary>
    public bool TagsChange => Clean.Title != (Song.Title ?? "")
                           || Clean.Artist != (Song.Artist ?? "")
                           || Clean.Album != (Song.Album ?? "");
}

// A cluster of copies of the same song, with which one to keep.
internal record DuplicateGroup(List<Song> Songs, Song Keep, HashSet<string> Exact);

// One line of undo history: where this song ended up and what it was called.
internal record UndoEntry(string OldPath, string NewPath,
                          string Title, string Artist, string Album);
