/*
 * Checks that PlaylistReader parses each supported kind of list link into a name, a service and
 * tracks. Also checks that License.Activate answers with readable messages and leaves the free
 * tier in place. Both depend on servers that are started outside these tests.
 */
using VidPull;

namespace VidPull.Tests;

/// <summary>Against the music services' and licence server's stand-ins, which tests/run starts.</summary>
public class ServicesTests
{
    [Fact]
    public async Task ReadsSpotifyAppleAndTestLists()
    {
        // The share query on the link must not stop the read. A complete three-track list reports
        // MaybeMore as false.
        var spotify = await PlaylistReader.Read("https://open.spotify.com/playlist/37i9RoadTrip0000000001?si=abc", CancellationToken.None);
        Assert.Equal(("Road Trip", "Spotify", 3, false), (spotify.Name, spotify.Service, spotify.Tracks.Count, spotify.MaybeMore));
        Assert.Equal(new PlaylistTrack("Blue Horizon", "The Lanterns", 185), spotify.Tracks[0]);

        var apple = await PlaylistReader.Read("https://music.apple.com/us/album/quiet-hours/1700000001", CancellationToken.None);
        Assert.Equal(("Quiet Hours", "Apple Music", 2), (apple.Name, apple.Service, apple.Tracks.Count));
        // Track lengths come back in whole seconds.
        Assert.Equal(150, apple.Tracks[0].Seconds);

        var test = await PlaylistReader.Read("https://vidpull.test/list/mix", CancellationToken.None);
        Assert.Equal("Evening Tide", test.Tracks[0].Title);
    }

    [Fact]
    public async Task AMissingListIsAReadableError()
    {
        // A missing list surfaces as an IOException with readable text.
        var e = await Assert.ThrowsAsync<IOException>(() => PlaylistReader.Read("https://open.spotify.com/album/nothere", CancellationToken.None));
        Assert.Contains("couldn't find this list", e.Message);
    }

    [Fact]
    public async Task TheLicenceServerRefusesEveryKey()
    {
        // A key of only whitespace gets the prompt message.
        Assert.Equal("Paste your license key first.", await License.Activate("  "));
        Assert.Equal("That key wasn't found. Check it against the one on your thank-you page.", await License.Activate("VP-AAAA-BBBB-CCCC-DDDD"));
        // After a refused key the app stays unlicensed, and the videos left today still equal the
        // free daily count.
        Assert.False(License.Licensed);
        Assert.Equal(License.FreeVideosPerDay, License.VideosLeftToday);
    }
}
