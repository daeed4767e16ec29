/*
 * Picks the YouTube search result that is the playlist's song: the same title and artist once
 * NameCleaner has taken the channel marks and video noise off, and a length near the track's.
 */
using System.Text.RegularExpressions;

namespace VidPull;

/// <summary>One search result: the video id, its length, title and channel.</summary>
record Candidate(string Id, double Seconds, string Title, string Channel);

static class SongMatcher
{
    /// <summary>The closest plausible result in length, or null when none is this song.</summary>
    public static Candidate? Best(PlaylistTrack track, List<Candidate> candidates)
    {
        var title = Key(track.Title);
        var artist = NameCleaner.IsUnknown(track.Artist) ? "" : NameCleaner.MainArtistKey(track.Artist);
        return candidates
            .Where(c => Near(c.Seconds, track.Seconds) && Readings(c).Any(r =>
                Key(r.Title) == title && (artist.Length == 0 || NameCleaner.MainArtistKey(r.Artist) == artist)))
            .OrderBy(c => track.Seconds > 0 && c.Seconds > 0 ? Math.Abs(c.Seconds - track.Seconds) : 0)
            .FirstOrDefault();
    }

    /// <summary>The channel as the artist ("Artist - Topic" loses its mark), or the video title split at its dash.</summary>
    static IEnumerable<CleanName> Readings(Candidate c)
    {
        yield return NameCleaner.Clean(new RawName(c.Title, c.Title, c.Channel, null));
        yield return NameCleaner.Clean(new RawName(c.Title, c.Title, null, null));
    }

    /// <summary>Within 10% of the track's length, and never less than 15 seconds; unknown lengths pass.</summary>
    static bool Near(double seconds, double wanted) =>
        seconds <= 0 || wanted <= 0 || Math.Abs(seconds - wanted) <= Math.Max(15, wanted * 0.1);

    /// <summary>Lower case words without punctuation or a "(feat. …)" part.</summary>
    static string Key(string s) =>
        Regex.Replace(Regex.Replace(s.ToLowerInvariant(), @"\s*[(\[](feat|ft)\.?[^)\]]*[)\]]", ""), @"[^\p{L}\p{N}]+", " ").Trim();
}
