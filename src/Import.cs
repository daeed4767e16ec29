/*
 * Sorts links by host and path into Spotify or Apple Music playlists and albums to import, a test
 * list switched on by an environment variable, or YouTube lists. Also defines the records a
 * playlist reader hands to the import: each track's title, artist and length, and the list's name,
 * service and whether it may hold more tracks than it gave.
 */
using System.Text.Json;

namespace VidPull;

/// <summary>Which services become songs through YouTube instead of being videos themselves. A test
/// address counts too, but only while a test asks for it: nothing a stranger could paste into the
/// bar starts a download from anywhere but Spotify and Apple Music.</summary>
static class Links
{
    /// <summary>
    /// The host is lowercased so the checks below ignore case; a link that isn't an absolute
    /// address gives an empty host, which none of them accepts.
    /// </summary>
    static string Host(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host.ToLowerInvariant() : "";

    /// <summary>
    /// EndsWith accepts subdomains such as open.spotify.com; the path test runs on the whole
    /// address.
    /// </summary>
    public static bool IsSpotify(string url) => Host(url).EndsWith("spotify.com") &&
        (url.Contains("/playlist/") || url.Contains("/album/"));

    public static bool IsAppleMusic(string url) => Host(url) == "music.apple.com" &&
        (url.Contains("/playlist/") || url.Contains("/album/"));

    public static bool IsImport(string url) => IsSpotify(url) || IsAppleMusic(url) || IsTestList(url);

    /// <summary>Only while VIDPULL_TEST is 1: the host vidpull.test stands in for a music service, so
    /// the downloader itself can be tested without ever talking to a real one. Off unless asked for.</summary>
    public static bool IsTestList(string url)
        => Environment.GetEnvironmentVariable("VIDPULL_TEST") == "1" && Host(url) == "vidpull.test";

    /// <summary>A YouTube address that is a list, as opposed to one video out of it.</summary>
    public static bool IsYouTubePlaylist(string url)
    {
        var h = Host(url);
        // Either a list= parameter or a /playlist path makes it a list, so a watch link carrying
        // list= counts as one too.
        return (h.EndsWith("youtube.com") || h == "youtu.be") && (url.Contains("list=") || url.Contains("/playlist"));
    }
}

/// <summary>One song from a playlist service, which is all those services agree to tell anyone:
/// what it is called and how long it runs. The files themselves always come from YouTube.</summary>
record PlaylistTrack(string Title, string Artist, double Seconds);

/// <summary>
/// When MaybeMore is set, the import's summary adds that only the first 100 songs were shared.
/// </summary>
record ReadPlaylist(string Name, string Service, List<PlaylistTrack> Tracks, bool MaybeMore);
