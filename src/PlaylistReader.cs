/*
 * Reads a playlist or album from a music service's public page: Spotify's embed page and Apple
 * Music's own page both carry their track list as JSON inside a script tag. The vidpull.test host
 * answers with the list as plain JSON, for tests only. VIDPULL_MUSIC points every service at
 * another server, which gets the service's host as the first part of the path. A YouTube playlist
 * is listed by yt-dlp.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VidPull;

static class PlaylistReader
{
    static readonly string? Redirect = Environment.GetEnvironmentVariable("VIDPULL_MUSIC");

    public static async Task<ReadPlaylist> Read(string url, CancellationToken ct)
    {
        try { return await ReadPage(url, ct); }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException)
        { throw new IOException("This list's page didn't hold its songs where VidPull looks for them.", ex); }
    }

    static async Task<ReadPlaylist> ReadPage(string url, CancellationToken ct)
    {
        var uri = new Uri(url);
        if (Links.IsSpotify(url))
        {
            var m = Regex.Match(uri.AbsolutePath, @"/(playlist|album)/([A-Za-z0-9]+)");
            if (!m.Success) throw new IOException("That Spotify link doesn't name a playlist or an album.");
            var page = await Get("https://open.spotify.com/embed/" + m.Groups[1].Value + "/" + m.Groups[2].Value, "Spotify", ct);
            var entity = Script(page, "__NEXT_DATA__", "Spotify").RootElement
                .GetProperty("props").GetProperty("pageProps").GetProperty("state").GetProperty("data").GetProperty("entity");
            var tracks = entity.GetProperty("trackList").EnumerateArray()
                .Select(t => new PlaylistTrack(t.GetProperty("title").GetString() ?? "", t.GetProperty("subtitle").GetString() ?? "",
                    t.GetProperty("duration").GetDouble() / 1000)).ToList();
            // The embed page lists at most 100 songs of a playlist.
            return new ReadPlaylist(entity.GetProperty("name").GetString() ?? "Spotify", "Spotify", tracks,
                m.Groups[1].Value == "playlist" && tracks.Count >= 100);
        }
        if (Links.IsAppleMusic(url))
        {
            var page = await Get(url, "Apple Music", ct);
            var root = Script(page, "serialized-server-data", "Apple Music").RootElement;
            var sections = (root.ValueKind == JsonValueKind.Array ? root[0] : root).GetProperty("data").GetProperty("sections");
            var name = sections[0].GetProperty("items")[0].GetProperty("title").GetString() ?? "Apple Music";
            var tracks = sections.EnumerateArray()
                .Where(s => s.TryGetProperty("itemKind", out var k) && k.GetString() == "trackLockup")
                .SelectMany(s => s.GetProperty("items").EnumerateArray())
                .Select(t => new PlaylistTrack(t.GetProperty("title").GetString() ?? "", t.GetProperty("artistName").GetString() ?? "",
                    t.TryGetProperty("duration", out var d) ? d.GetDouble() / 1000 : 0)).ToList();
            return new ReadPlaylist(name, "Apple Music", tracks, false);
        }
        if (Links.IsTestList(url))
        {
            using var list = JsonDocument.Parse(await Get(url, "The test list", ct));
            var tracks = list.RootElement.GetProperty("tracks").EnumerateArray()
                .Select(t => new PlaylistTrack(t.GetProperty("title").GetString() ?? "", t.GetProperty("artist").GetString() ?? "",
                    t.GetProperty("seconds").GetDouble())).ToList();
            return new ReadPlaylist(list.RootElement.GetProperty("name").GetString() ?? "Test", "Test", tracks, false);
        }
        if (Links.IsYouTubePlaylist(url))
        {
            // yt-dlp lists the videos without extracting each, one line of list title, length and title apiece.
            var args = Tools.CommonArgs();
            args.AddRange(["--flat-playlist", "--yes-playlist", "--print", "%(playlist_title)s\t%(duration)s\t%(title)s", "--", url]);
            var rows = (await Tools.Query(args, ct)).Split('\n').Select(l => l.TrimEnd('\r').Split('\t')).Where(f => f.Length == 3).ToList();
            return new ReadPlaylist(rows.FirstOrDefault()?[0] ?? "YouTube", "YouTube",
                rows.Select(f => new PlaylistTrack(f[2], "", Job.Num(f[1]))).ToList(), false);
        }
        throw new IOException("VidPull can only import Spotify and Apple Music playlists and albums.");
    }

    static async Task<string> Get(string url, string service, CancellationToken ct)
    {
        if (Redirect is not null)
        {
            var uri = new Uri(url);
            url = Redirect.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery;
        }
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
        using var response = await http.GetAsync(url, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new IOException(service + " couldn't find this list. Check that it's public and the link is whole.");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(service + " didn't share this list right now (" + (int)response.StatusCode + "). Try again in a little while.");
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>The JSON inside the script tag with this id.</summary>
    static JsonDocument Script(string page, string id, string service)
    {
        var m = Regex.Match(page, "<script[^>]*id=\"" + id + "\"[^>]*>(.*?)</script>", RegexOptions.Singleline);
        if (!m.Success) throw new IOException(service + "'s page had no song list in it. The page may have changed.");
        return JsonDocument.Parse(m.Groups[1].Value);
    }
}
