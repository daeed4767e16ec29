/*
 * Runs end to end through the real tools. Ready is a static task that every test awaits first, so
 * setup runs once for the class, and it is skipped when no tool is missing and ffmpeg is found.
 * All downloads write into one temporary folder shared by the class, under the full free-tier
 * Allowance. The tests cover probing sizes, saving a video and skipping it on a rerun, free
 * playlists saved as tagged MP3s, readable failures, and playlist imports written with an m3u8
 * list.
 */
using VidPull;

namespace VidPull.Tests;

/// <summary>
/// Through the tools that Tools.Setup fetches from the tool server's stand-ins, which tests/run
/// builds and starts: the yt-dlp stand-in plays the video site from its catalogue.
/// </summary>
public class ToolsTests
{
    static readonly Task Ready = Tools.Missing().Count == 0 && Tools.HasFfmpeg ? Task.CompletedTask : Setup();
    static readonly List<string> steps = [];
    static readonly string Folder = Path.Combine(Path.GetTempPath(), "vidpull-tools-" + Guid.NewGuid().ToString("N"));
    static readonly Allowance Free = new(false, License.FreeVideosPerDay, License.FreePlaylistsPerDay);

    static Task Setup()
    {
        Tools.Find();
        // The progress callback records each tool name once, in the order it is first reported,
        // and ignores the fraction.
        return Tools.Setup((name, fraction) => { if (!steps.Contains(name)) steps.Add(name); }, CancellationToken.None);
    }

    [Fact]
    public async Task SetupFetchesEachToolAndTheDownloaderAnswers()
    {
        await Ready;
        // This order holds only when Setup actually ran, because steps is filled only by its
        // callback.
        Assert.Equal(["yt-dlp", "ffmpeg", "Deno"], steps);
        Assert.Empty(Tools.Missing());
        Assert.True(Tools.HasFfmpeg && Tools.HasJsRuntime);
        // The reported version has the form of four digits, then two, then two, separated by dots.
        Assert.Matches(@"^\d{4}\.\d\d\.\d\d$", await Tools.Version());
        await Tools.Update();
    }

    [Fact]
    public async Task ProbeGivesTitleLengthAndEachFormatsSize()
    {
        await Ready;
        // The probe is disposed at the end of the test. For gives the size details of one format
        // and may return null.
        using var probe = await SizeProbe.Look("https://www.youtube.com/watch?v=vidpullVid1", CancellationToken.None);
        Assert.Equal(("Mountain Timelapse", 12.0), (probe.Title, probe.Duration));
        var best = await probe.For(Format.All[0]);
        var at720 = await probe.For(Format.All[2]);
        var audio = await probe.For(Format.Mp3Audio);
        // The heights are 1080 for the best format, 720 for Format.All[2] and 0 for MP3 audio.
        Assert.Equal((1080, 720, 0), (best!.Height, at720!.Height, audio!.Height));
        // Sizes strictly shrink from best to 720p to audio, and the audio must still be non-empty.
        Assert.True(best.Bytes > at720.Bytes && at720.Bytes > audio.Bytes && audio.Bytes > 0);
    }

    [Fact]
    public async Task AVideoIsSavedAtItsHeightAndCountsOnce()
    {
        await Ready;
        var job = new Download("https://www.youtube.com/watch?v=vidpullVid2", Format.All[2], false, Folder);
        int counted = 0;
        job.VideoSaved += () => counted++;
        await job.Run(Free);
        Assert.Equal(State.Done, job.State);
        // The saved file name is the video title followed by its height in parentheses.
        Assert.True(File.Exists(Path.Combine(Folder, "City Lights at Night (720p).mp4")));
        Assert.StartsWith("Saved · MP4 · ", job.Status);
        Assert.Equal(1, counted);

        // The rerun finds the file already saved and does not raise VideoSaved again, so the
        // counter stays at 1.
        var again = (Download)job.Again();
        again.VideoSaved += () => counted++;
        await again.Run(Free);
        Assert.StartsWith("Already in your folder", again.Status);
        Assert.Equal(1, counted);
    }

    [Fact]
    public async Task AFreePlaylistComesAsTaggedMp3sInItsOwnFolder()
    {
        await Ready;
        // The three clips in the list total 15 seconds.
        var read = await PlaylistReader.Read("https://www.youtube.com/playlist?list=PLvidpull0001", CancellationToken.None);
        Assert.Equal(("Short Clips", "YouTube", 15.0), (read.Name, read.Service, read.Tracks.Sum(t => t.Seconds)));
        // The true flag makes this a playlist download. Its files come out as MP3s, and
        // PlaylistStarted fires once.
        var job = new Download("https://www.youtube.com/playlist?list=PLvidpull0001", Format.All[0], true, Folder);
        int started = 0;
        job.PlaylistStarted += () => started++;
        await job.Run(Free);
        Assert.Equal((State.Done, "Saved 3 files", 1), (job.State, job.Status, started));
        // Files go into a subfolder named after the list, and each file name is prefixed with its
        // position as three digits.
        using var file = TagLib.File.Create(Path.Combine(Folder, "Short Clips", "002 - Clip Two.mp3"));
        Assert.Equal(("Clip Two", 5), (file.Tag.Title, (int)file.Properties.Duration.TotalSeconds));
    }

    [Fact]
    public async Task UnknownLinksFailWithAReadableMessage()
    {
        await Ready;
        var other = new Download("https://example.com/watch/1", Format.All[0], false, Folder);
        await other.Run(Free);
        // An unsupported site and a missing video id each end as Failed, with Friendly's message
        // as the status.
        Assert.Equal((State.Failed, "This link isn't a video VidPull can download."), (other.State, other.Status));
        var gone = new Download("https://www.youtube.com/watch?v=notThere000", Format.Mp3Audio, false, Folder);
        await gone.Run(Free);
        Assert.Equal((State.Failed, "This video isn't available."), (gone.State, gone.Status));
    }

    [Fact]
    public async Task AnImportSavesMatchedSongsTaggedInListOrder()
    {
        await Ready;
        var job = new PlaylistImport("https://open.spotify.com/playlist/37i9RoadTrip0000000001", Format.All[0], Folder);
        await job.Run(Free);
        // Of the three tracks read earlier, two match and are saved, and one finds no upload and
        // is reported separately.
        Assert.Equal((State.Done, "Saved 2 new songs · 1 not found on YouTube"), (job.State, job.Status));
        var list = Path.Combine(Folder, "Road Trip");
        // The m3u8 file uses "\n" line endings and lists only the saved songs, in list order.
        Assert.Equal("#EXTM3U\nThe Lanterns - Blue Horizon.mp3\nMira Sol - Paper Planes Tonight.mp3\n", File.ReadAllText(Path.Combine(list, "Road Trip.m3u8")));
        using var song = TagLib.File.Create(Path.Combine(list, "Mira Sol - Paper Planes Tonight.mp3"));
        // Each song is tagged with the list name as its album and its position in the list as its
        // track number.
        Assert.Equal(("Paper Planes Tonight", "Mira Sol", "Road Trip", 2u), (song.Tag.Title, song.Tag.FirstPerformer, song.Tag.Album, song.Tag.Track));
    }
}
