/*
 * Stand-in for the ATL audio tag library (z440.atl.core), which is only built for .NET 6 and up.
 * It keeps the few members VidPull calls and hands the real work on to TagLibSharp, so tags and
 * lengths are really read from and written to the files.
 */
using System.Collections.Generic;

namespace ATL;

/// <summary>The audio codec's name as the file reports it.</summary>
public class Format(string name)
{
    public string Name { get; } = name;
}

/// <summary>One audio file's tags and details, read when made; Save writes Title, Artist and Album back.</summary>
public class Track
{
    readonly string path;

    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Album { get; set; } = "";
    public Format? AudioFormat { get; }
    public double DurationMs { get; }
    public int Bitrate { get; }
    public IList<TagLib.IPicture> EmbeddedPictures { get; } = [];

    public Track(string path)
    {
        this.path = path;
        try
        {
            using var file = TagLib.File.Create(path);
            Title = file.Tag.Title ?? "";
            Artist = file.Tag.FirstPerformer ?? "";
            Album = file.Tag.Album ?? "";
            EmbeddedPictures = file.Tag.Pictures;
            DurationMs = file.Properties.Duration.TotalMilliseconds;
            Bitrate = file.Properties.AudioBitrate;
            foreach (var codec in file.Properties.Codecs)
                if (codec is TagLib.IAudioCodec audio) { AudioFormat = new Format(audio.Description); break; }
        }
        // A file TagLibSharp can't read is a track with nothing known about it, not an error.
        catch (Exception ex) when (ex is TagLib.UnsupportedFormatException or TagLib.CorruptFileException or System.IO.IOException) { }
    }

    /// <returns>Whether the tags were written.</returns>
    public bool Save()
    {
        try
        {
            using var file = TagLib.File.Create(path);
            file.Tag.Title = Title;
            file.Tag.Performers = Artist.Length > 0 ? [Artist] : [];
            file.Tag.Album = Album;
            file.Save();
            return true;
        }
        catch (Exception ex) when (ex is TagLib.UnsupportedFormatException or TagLib.CorruptFileException or System.IO.IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
