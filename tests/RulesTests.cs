/*
 * Checks job rules through Allowance without touching the network, along with the helpers that
 * turn yt-dlp output into numbers and readable errors. Also checks how SongMatcher picks one
 * search result for a playlist track. The Allowance values are passed in the order (licensed flag,
 * second count, third count).
 */
using VidPull;

namespace VidPull.Tests;

public class JobRulesTests
{
    static readonly string Folder = Path.Combine(Path.GetTempPath(), "vidpull-rules");

    [Fact]
    public async Task FreeTierOutOfVideosEndsLimitedAndGoesBackToWaiting()
    {
        var job = new Download("https://www.youtube.com/watch?v=vidpullVid1", Format.All[0], false, Folder);
        // With 0 in the second slot, the download stops as Limited. Requeue then returns it to
        // Queued so it can run again later.
        await job.Run(new Allowance(false, 0, 1));
        Assert.Equal(State.Limited, job.State);
        job.Requeue();
        Assert.Equal(State.Queued, job.State);
    }

    [Fact]
    public async Task FreePlaylistNeedsAPlaylistLeftNotAVideo()
    {
        var list = new PlaylistImport("https://vidpull.test/list/mix", Format.All[0], Folder);
        // A count of 4 in the second slot does not help here. With 0 in the third slot, the
        // playlist import is still Limited.
        await list.Run(new Allowance(false, 4, 0));
        Assert.Equal(State.Limited, list.State);
    }

    [Fact]
    public async Task CanceledWhileWaitingNeverRuns()
    {
        var job = new Download("https://www.youtube.com/watch?v=vidpullVid1", Format.All[0], false, Folder);
        // Cancel comes before Run. Even an unlimited allowance then leaves the job Canceled, and
        // Again gives a fresh Queued job.
        job.Cancel();
        await job.Run(new Allowance(true, int.MaxValue, int.MaxValue));
        Assert.Equal(State.Canceled, job.State);
        Assert.Equal(State.Queued, job.Again().State);
    }

    [Fact]
    public void ReadsYtDlpNumbersAndErrors()
    {
        // Num treats "NA" and empty text as 0. Size uses decimal megabytes, so 12,300,000 bytes
        // gives "12.3 MB".
        Assert.Equal(0, Job.Num("NA"));
        Assert.Equal(0, Job.Num(""));
        Assert.Equal(1234.5, Job.Num("1234.5"));
        Assert.Equal("12.3 MB", Job.Size(12_300_000));
        // Friendly turns a raw ERROR line into a sentence the user can read.
        Assert.Equal("This link isn't a video VidPull can download.", Job.Friendly("ERROR: [generic] Unsupported URL: https://x.example/"));
        Assert.Equal("This video isn't available.", Job.Friendly("ERROR: [youtube] abcdefghijk: Video unavailable. This video is not available"));
    }
}

public class SongMatcherTests
{
    /// <summary>
    /// A loop, a live take, an official upload and an upload on a channel named after the artist.
    /// The first three share a song title.
    /// </summary>
    static readonly List<Candidate> Results =
    [
        new("loop0000001", 3600, "Blue Horizon (1 Hour Loop)", "Relax Channel"),
        new("live0000001", 262, "The Lanterns - Blue Horizon (Live at the Park)", "Fan Uploads"),
        new("offi0000001", 187, "The Lanterns - Blue Horizon (Official Video)", "The Lanterns"),
        new("topic000001", 201, "Paper Planes Tonight", "Mira Sol - Topic"),
    ];

    [Fact]
    public void PicksTheSongNotItsLoopOrLiveTake()
    {
        // For a 185-second track, the 187-second official upload beats the 3600-second loop and
        // the 262-second live take. The second track lists two artists and still matches the
        // upload on the first artist's channel.
        Assert.Equal("offi0000001", SongMatcher.Best(new PlaylistTrack("Blue Horizon", "The Lanterns", 185), Results)?.Id);
        Assert.Equal("topic000001", SongMatcher.Best(new PlaylistTrack("Paper Planes Tonight", "Mira Sol, Ada North", 200), Results)?.Id);
    }

    [Fact]
    public void RefusesAWrongArtistOrLength()
    {
        // A wrong artist, a length of 420 s against 187 s, and an unknown title each yield null
        // rather than a weak match.
        Assert.Null(SongMatcher.Best(new PlaylistTrack("Blue Horizon", "Someone Else", 185), Results));
        Assert.Null(SongMatcher.Best(new PlaylistTrack("Blue Horizon", "The Lanterns", 420), Results));
        Assert.Null(SongMatcher.Best(new PlaylistTrack("Nowhere Song", "Ghost Artist", 240), Results));
    }
}
