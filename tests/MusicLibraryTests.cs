/*
 * Builds real MP3 files with ffmpeg in a fresh temporary folder for each test, then drives
 * MusicLibrary over them. One test tidies tags and file names, undoes the tidy, and then forces a
 * rename collision. The other checks that duplicate search groups copies and retagged copies of
 * one song while leaving a different song out. Files are always read back through
 * MusicLibrary.Read before planning, so the tests check what actually landed on disk. CanUndo and
 * UndoLastTidy depend on the library remembering the last ApplyTidy between calls.
 */
using System.Diagnostics;
using VidPull;

namespace VidPull.Tests;

public class MusicLibraryTests
{
    static string Folder()
    {
        // The GUID suffix gives every call its own empty folder, so tests never see each other's
        // songs.
        var folder = Path.Combine(Path.GetTempPath(), "vidpull-music-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A real MP3 made by Debian's ffmpeg, with the given tags.</summary>
    static string Song(string folder, string file, double seconds, string? title = null, string? artist = null, int hz = 440)
    {
        var path = Path.Combine(folder, file);
        // The sine source sets the tone and length, and the file is encoded at 128 kbit/s. The -y
        // flag overwrites an existing file, and each -metadata flag is added only when its tag is
        // given.
        var args = $"-v error -y -f lavfi -i sine=frequency={hz}:duration={seconds} -b:a 128k "
            + (title is null ? "" : $"-metadata title=\"{title}\" ") + (artist is null ? "" : $"-metadata artist=\"{artist}\" ") + $"\"{path}\"";
        // ffmpeg is started directly, without a shell, so it must be on the PATH. The test fails
        // at once unless ffmpeg exits with 0.
        using var p = Process.Start(new ProcessStartInfo("ffmpeg", args) { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return path;
    }

    [Fact]
    public void TidiesTagsAndNamesOnDiskThenUndoes()
    {
        var folder = Folder();
        // The title repeats the artist and ends in "(Official Video)", which is the kind of tag
        // the tidy is meant to clean.
        var messy = Song(folder, "the lanterns - blue horizon (official video).mp3", 2, "The Lanterns - Blue Horizon (Official Video)", "The Lanterns");
        var song = MusicLibrary.Read(messy);
        // The range allows MP3 framing to stretch or trim the nominal two seconds.
        Assert.InRange(song.Seconds, 1.5, 2.5);

        var changes = MusicLibrary.PlanTidy([song], rename: true);
        // The result is read as a count of failed changes: 0 here, and 1 at the blocked rename
        // below.
        Assert.Equal(0, MusicLibrary.ApplyTidy(changes, _ => { }));
        // The planned name takes the form "Artist - Title", built from the cleaned title.
        var tidy = Path.Combine(folder, "The Lanterns - Blue Horizon.mp3");
        Assert.True(File.Exists(tidy));
        Assert.Equal("Blue Horizon", MusicLibrary.Read(tidy).Title);

        Assert.True(MusicLibrary.CanUndo);
        // One undone change restores both the old file name and the old title.
        Assert.Equal(1, MusicLibrary.UndoLastTidy());
        Assert.True(File.Exists(messy));
        Assert.Equal("The Lanterns - Blue Horizon (Official Video)", MusicLibrary.Read(messy).Title);

        // A file takes the new name after planning: the rename fails, the new tags are undone.
        changes = MusicLibrary.PlanTidy([MusicLibrary.Read(messy)], rename: true);
        File.WriteAllText(tidy, "");
        Assert.Equal(1, MusicLibrary.ApplyTidy(changes, _ => { }));
        // The rename failed, so the file keeps its old name, but it now carries the new title.
        // Only the following UndoLastTidy brings the old title back.
        Assert.Equal("Blue Horizon", MusicLibrary.Read(messy).Title);
        Assert.Equal(1, MusicLibrary.UndoLastTidy());
        Assert.Equal("The Lanterns - Blue Horizon (Official Video)", MusicLibrary.Read(messy).Title);
    }

    [Fact]
    public void FindsIdenticalAndRetaggedCopiesAndKeepsOne()
    {
        var folder = Folder();
        // These are three-second songs. The copy below is byte-for-byte identical to this one.
        var a = Song(folder, "Ada North - Evening Tide.mp3", 3, "Evening Tide", "Ada North");
        File.Copy(a, Path.Combine(folder, "Ada North - Evening Tide (2).mp3"));
        // This has the same length, but the artist is moved into the title and there is no artist
        // tag. The 450 Hz tone makes its bytes differ from the first two files.
        Song(folder, "evening tide.mp3", 3, "Ada North - Evening Tide", null, 450);
        // Twice as long and with a different title, this song must stay out of every group.
        Song(folder, "Ada North - Morning Light.mp3", 6, "Morning Light", "Ada North");
        var songs = MusicLibrary.Find(folder).Select(MusicLibrary.Read).ToList();

        var groups = MusicLibrary.FindDuplicates(songs, _ => { }, CancellationToken.None);
        // Exactly one group comes back: all three versions of the song, with only the identical
        // pair listed in Exact.
        var group = Assert.Single(groups);
        Assert.Equal(3, group.Songs.Count);
        Assert.Equal(2, group.Exact.Count);
        Assert.DoesNotContain(group.Songs, s => s.Title == "Morning Light");
    }
}
