// Stand-in for yt-dlp.exe, for running VidPull here only. It plays both yt-dlp and the video site:
// the videos and playlists it knows are the catalogue in catalogue.json, and each file it
// "downloads" is made on the spot by Debian's ffmpeg, so its length, size and tags are real. It
// answers the arguments VidPull passes: --version, -U, -J, --load-info-json with --simulate,
// ytsearchN: with --flat-playlist, and downloads with -f/-S, -x, --merge-output-format, -P/-o,
// --print, --progress-template, --playlist-items and --embed-metadata/--embed-thumbnail.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace YtDlpStandIn;

record Fmt(string Id, string Ext, int Height, string Vcodec, string Acodec, double Tbr)
{
    public bool Video => Vcodec != "none";
    public bool Audio => Acodec != "none";
}

record Video(string Id, string Title, string Channel, double Duration, int[] Heights)
{
    public string Url => "https://www.youtube.com/watch?v=" + Id;

    /// <summary>A progressive 360p MP4, one video-only MP4 per height, and two audio-only streams.</summary>
    public List<Fmt> Formats()
    {
        var list = new List<Fmt> { new("18", "mp4", 360, "avc1", "mp4a", 500) };
        list.AddRange(Heights.Select(h => new Fmt("v" + h, "mp4", h, "avc1", "none", h * 2.5)));
        list.Add(new("140", "m4a", 0, "none", "mp4a", 128));
        list.Add(new("251", "webm", 0, "none", "opus", 160));
        return list;
    }

    public Dictionary<string, object?> Fields() => new()
    {
        ["id"] = Id, ["title"] = Title, ["channel"] = Channel, ["uploader"] = Channel,
        ["duration"] = Duration, ["webpage_url"] = Url, ["extractor"] = "youtube",
    };
}

static class Program
{
    const string Version = "2026.12.01";
    static readonly string[] Valued = ["--ffmpeg-location", "--js-runtimes", "-P", "-o", "--print", "--progress-template",
        "--playlist-items", "-f", "-S", "--merge-output-format", "--audio-format", "--audio-quality", "--load-info-json",
        "--convert-thumbnails", "--ppa"];
    static readonly string[] Flags = ["--newline", "--no-mtime", "--no-simulate", "--no-quiet", "--progress", "--embed-metadata",
        "--yes-playlist", "--no-playlist", "--ignore-errors", "-x", "--embed-thumbnail", "--simulate", "-J", "--flat-playlist",
        "-U", "--version"];

    static readonly Dictionary<string, List<string>> opts = [];
    static readonly HashSet<string> flags = [];
    static readonly List<string> urls = [];
    static readonly JavaScriptSerializer Json = new();
    static Dictionary<string, object> catalogue = null!;

    static string? Opt(string name) => opts.TryGetValue(name, out var v) ? v.Last() : null;
    static List<string> All(string name) => opts.TryGetValue(name, out var v) ? v : [];

    static int Main(string[] args)
    {
        var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        Console.SetOut(stdout);
        Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a == "--") { urls.AddRange(args.Skip(i + 1)); break; }
            if (Valued.Contains(a) && i + 1 < args.Length)
            {
                if (!opts.ContainsKey(a)) opts[a] = [];
                opts[a].Add(args[++i]);
            }
            else if (Flags.Contains(a)) flags.Add(a);
            else if (a.StartsWith("-")) { Console.Error.WriteLine("yt-dlp: error: no such option: " + a); return 2; }
            else urls.Add(a);
        }
        using (var s = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("catalogue.json")!))
            catalogue = Json.Deserialize<Dictionary<string, object>>(s.ReadToEnd());

        if (flags.Contains("--version")) { Console.WriteLine(Version); return 0; }
        if (flags.Contains("-U"))
        {
            Console.WriteLine($"Latest version: {Version}, Current version: {Version}");
            Console.WriteLine($"yt-dlp is up to date ({Version})");
            return 0;
        }
        try
        {
            if (Opt("--load-info-json") is { } infoFile) return Simulate(Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(infoFile)));
            if (urls.Count == 0) throw new Failure("You must provide at least one URL.");
            int code = 0;
            foreach (var url in urls) code |= Handle(url);
            return code;
        }
        catch (Failure f)
        {
            Console.Error.WriteLine("ERROR: " + f.Message);
            return 1;
        }
    }

    sealed class Failure(string message) : Exception(message);

    static IEnumerable<Dictionary<string, object>> Records(object list) => ((System.Collections.IEnumerable)list).Cast<object>().Cast<Dictionary<string, object>>();

    static Video ToVideo(Dictionary<string, object> n) => new((string)n["id"], (string)n["title"], (string)n["channel"],
        Convert.ToDouble(n["duration"]), ((System.Collections.IEnumerable)n["heights"]).Cast<object>().Select(Convert.ToInt32).ToArray());

    static Video Find(string id) =>
        Records(catalogue["videos"]).Where(v => (string)v["id"] == id).Select(ToVideo).FirstOrDefault()
        ?? throw new Failure($"[youtube] {id}: Video unavailable. This video is not available");

    /// <summary>What a link names: one video, or a list (a playlist or search results) with its entries.</summary>
    static (Dictionary<string, object?>? List, List<Video> Entries) Resolve(string url)
    {
        var search = Regex.Match(url, @"^ytsearch(\d*):(.*)$");
        if (search.Success)
        {
            int n = search.Groups[1].Value.Length > 0 ? int.Parse(search.Groups[1].Value) : 1;
            return (new() { ["id"] = search.Groups[2].Value, ["title"] = search.Groups[2].Value }, Search(search.Groups[2].Value, n));
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !(uri.Host.EndsWith("youtube.com") || uri.Host == "youtu.be"))
            throw new Failure("[generic] Unsupported URL: " + url);
        var query = uri.Query.TrimStart('?').Split('&').Select(p => p.Split(['='], 2))
            .Where(p => p.Length == 2).GroupBy(p => p[0]).ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First()[1]));
        string? id = uri.Host == "youtu.be" ? uri.AbsolutePath.Trim('/') : query.TryGetValue("v", out var v) ? v : null;
        query.TryGetValue("list", out var listId);
        if (listId != null && (id == null || !flags.Contains("--no-playlist")))
        {
            var list = Records(catalogue["playlists"]).FirstOrDefault(p => (string)p["id"] == listId)
                ?? throw new Failure($"[youtube:tab] {listId}: The playlist does not exist.");
            return (new() { ["id"] = listId, ["title"] = list["title"] },
                ((System.Collections.IEnumerable)list["entries"]).Cast<object>().Select(e => Find((string)e)).ToList());
        }
        if (string.IsNullOrEmpty(id)) throw new Failure("[generic] Unsupported URL: " + url);
        return (null, [Find(id!)]);
    }

    /// <summary>The catalogue's videos that share words with the query, most shared words first.</summary>
    static List<Video> Search(string query, int n)
    {
        static string[] Words(string s) => Regex.Matches(s.ToLowerInvariant(), @"\w+").Cast<Match>().Select(m => m.Value).ToArray();
        var wanted = Words(query);
        return Records(catalogue["videos"]).Select(ToVideo)
            .Select(v => (v, score: Words(v.Title + " " + v.Channel).Distinct().Count(wanted.Contains)))
            .Where(x => x.score > 0).OrderByDescending(x => x.score).Take(n).Select(x => x.v).ToList();
    }

    static int Handle(string url)
    {
        var (list, entries) = Resolve(url);
        if (flags.Contains("-J"))
        {
            Dictionary<string, object?> Info(Video v)
            {
                var o = v.Fields();
                o["formats"] = v.Formats().Select(f => new Dictionary<string, object?>
                {
                    ["format_id"] = f.Id, ["ext"] = f.Ext, ["height"] = f.Height > 0 ? f.Height : null,
                    ["vcodec"] = f.Vcodec, ["acodec"] = f.Acodec, ["tbr"] = f.Tbr, ["filesize"] = Size(f, v),
                }).ToList();
                return o;
            }
            Console.WriteLine(Json.Serialize(list == null ? Info(entries[0]) : new Dictionary<string, object?>
            {
                ["_type"] = "playlist", ["id"] = list["id"], ["title"] = list["title"], ["entries"] = entries.Select(Info).ToList(),
            }));
            return 0;
        }
        var picked = Items(entries);
        int code = 0;
        for (int i = 0; i < picked.Count; i++)
        {
            var (video, index) = picked[i];
            var fields = video.Fields();
            if (list != null)
            {
                fields["playlist_index"] = index; fields["playlist_count"] = entries.Count;
                fields["playlist_title"] = list["title"]; fields["playlist_id"] = list["id"];
            }
            if (flags.Contains("--flat-playlist") || Simulating())
            {
                foreach (var t in Prints("video")) Console.WriteLine(Render(t, fields));
                continue;
            }
            try { Fetch(video, fields); }
            catch (Failure f) when (flags.Contains("--ignore-errors")) { Console.Error.WriteLine("ERROR: " + f.Message); code = 1; }
        }
        return code;
    }

    /// <summary>A plain --print (no stage) or --simulate only prints; --no-simulate downloads anyway.</summary>
    static bool Simulating() => !flags.Contains("--no-simulate") && (flags.Contains("--simulate") || Prints("video").Any());

    /// <summary>The --print templates for one stage; a template without "stage:" belongs to "video".</summary>
    static IEnumerable<string> Prints(string stage) => All("--print").Select(p =>
        Regex.Match(p, @"^(video|before_dl|after_move|post_process|pre_process|playlist|after_video):(.*)$", RegexOptions.Singleline) is { Success: true } m
            ? (m.Groups[1].Value == stage ? m.Groups[2].Value : null)
            : stage == "video" ? p : null).Where(p => p != null)!;

    /// <summary>The entries with their 1-based places, cut to --playlist-items "start:end" when given.</summary>
    static List<(Video, int)> Items(List<Video> entries)
    {
        var all = entries.Select((v, i) => (v, i + 1)).ToList();
        if (Opt("--playlist-items") is not { } range) return all;
        var ends = range.Split(':');
        int from = ends[0].Length > 0 ? int.Parse(ends[0]) : 1;
        int to = ends.Length > 1 && ends[1].Length > 0 ? int.Parse(ends[1]) : ends.Length > 1 ? int.MaxValue : from;
        return all.Where(x => x.Item2 >= from && x.Item2 <= to).ToList();
    }

    static double Size(Fmt f, Video v) => Math.Round(f.Tbr * 1000 / 8 * v.Duration);

    /// <summary>-f's choice: the first "/"-alternative whose "+"-joined pieces all find a format.</summary>
    static List<Fmt> Choose(List<Fmt> formats)
    {
        var sort = (Opt("-S") ?? "").Split(',');
        double Rank(Fmt f) => f.Height * 1e6
            + (sort.Contains("vcodec:h264") && f.Vcodec == "avc1" ? 1e5 : 0)
            + (sort.Contains("acodec:m4a") && f.Acodec == "mp4a" ? 1e4 : 0) + f.Tbr;
        foreach (var alternative in (Opt("-f") ?? "b/bv*+ba").Split('/'))
        {
            var chosen = alternative.Split('+').Select(piece =>
            {
                var m = Regex.Match(piece, @"^(b|best|bv\*?|bestvideo\*?|ba\*?|bestaudio\*?)((?:\[[^\]]+\])*)$");
                if (!m.Success) throw new Failure($"Invalid format specification {piece}");
                var kind = m.Groups[1].Value;
                IEnumerable<Fmt> fits = kind switch
                {
                    "b" or "best" => formats.Where(f => f.Video && f.Audio),
                    "bv*" or "bestvideo*" => formats.Where(f => f.Video),
                    "bv" or "bestvideo" => formats.Where(f => f.Video && !f.Audio),
                    "ba*" or "bestaudio*" => formats.Where(f => f.Audio),
                    _ => formats.Where(f => f.Audio && !f.Video),
                };
                foreach (Match filter in Regex.Matches(m.Groups[2].Value, @"\[(\w+)(<=|>=|!=|<|>|=)([^\]]+)\]"))
                {
                    var (key, op, value) = (filter.Groups[1].Value, filter.Groups[2].Value, filter.Groups[3].Value);
                    fits = fits.Where(f =>
                    {
                        if (key == "ext") return (f.Ext == value) == (op == "=");
                        double have = key == "height" ? f.Height : key == "tbr" ? f.Tbr : double.NaN, want = double.Parse(value, CultureInfo.InvariantCulture);
                        return op switch { "<=" => have <= want, ">=" => have >= want, "<" => have < want, ">" => have > want, "!=" => have != want, _ => have == want };
                    });
                }
                return fits.OrderByDescending(Rank).FirstOrDefault();
            }).ToList();
            if (chosen.All(f => f != null)) return chosen!;
        }
        throw new Failure("[info] Requested format is not available. Use --list-formats for a list of available formats");
    }

    static void AddFormat(Dictionary<string, object?> fields, List<Fmt> chosen, Video v)
    {
        fields["format_id"] = string.Join("+", chosen.Select(f => f.Id));
        fields["ext"] = chosen.Count > 1 ? Opt("--merge-output-format") ?? "mkv" : chosen[0].Ext;
        fields["height"] = chosen.Max(f => f.Height) is > 0 and var h ? h : null;
        if (chosen.Count == 1) fields["filesize"] = Size(chosen[0], v);
        else fields["filesize_approx"] = chosen.Sum(f => Size(f, v));
    }

    /// <summary>--load-info-json with --simulate: picks the format from the saved details and prints.</summary>
    static int Simulate(Dictionary<string, object> info)
    {
        var videos = info.TryGetValue("_type", out var type) && (string)type == "playlist" ? Records(info["entries"]).ToList() : [info];
        foreach (var node in videos)
        {
            var v = Find((string)node["id"]);
            var fields = v.Fields();
            AddFormat(fields, Choose(v.Formats()), v);
            foreach (var t in Prints("video")) Console.WriteLine(Render(t, fields));
        }
        return 0;
    }

    /// <summary>Makes the chosen streams with ffmpeg, reports them as downloaded, and prints each stage.</summary>
    static void Fetch(Video v, Dictionary<string, object?> fields)
    {
        var chosen = Choose(v.Formats());
        AddFormat(fields, chosen, v);
        Console.WriteLine($"[youtube] Extracting URL: {v.Url}");
        Console.WriteLine($"[info] {v.Id}: Downloading 1 format(s): {fields["format_id"]}");
        foreach (var t in Prints("before_dl")) Console.WriteLine(Render(t, fields));

        bool extract = flags.Contains("-x");
        string ext = extract ? Opt("--audio-format") ?? "mp3" : (string)fields["ext"]!;
        var template = Render(Opt("-o") ?? "%(title)s [%(id)s].%(ext)s", fields, forPath: true);
        var final = Path.GetFullPath(Path.Combine(Opt("-P") ?? ".", template.Substring(0, template.Length - ((string)fields["ext"]!).Length) + ext));
        fields["filepath"] = final;
        if (File.Exists(final))
        {
            Console.WriteLine($"[download] {final} has already been downloaded");
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            var made = Make(v, chosen, ext, final);
            long total = new FileInfo(made).Length;
            var stem = final.Substring(0, final.Length - ext.Length - 1);
            double shares = chosen.Sum(f => f.Tbr);
            foreach (var f in chosen)
            {
                Console.WriteLine($"[download] Destination: {(chosen.Count > 1 ? stem + ".f" + f.Id + "." + f.Ext : stem + "." + f.Ext)}");
                Progress((long)(total * f.Tbr / shares));
            }
            if (chosen.Count > 1) Stage("Merger", $"[Merger] Merging formats into \"{final}\"");
            if (extract) Stage("FFmpegExtractAudio", $"[ExtractAudio] Destination: {final}");
            if (flags.Contains("--embed-metadata")) Stage("FFmpegMetadata", $"[Metadata] Adding metadata to \"{final}\"");
            if (flags.Contains("--embed-thumbnail") && Cover(ext)) Stage("EmbedThumbnail", $"[EmbedThumbnail] ffmpeg: Adding thumbnail to \"{final}\"");
            File.Move(made, final);
        }
        foreach (var t in Prints("after_move")) Console.WriteLine(Render(t, fields));
    }

    static bool Cover(string ext) => ext is "mp3" or "m4a";

    /// <summary>Reports a stream's bytes arriving in six steps, through the download progress template.</summary>
    static void Progress(long bytes)
    {
        const int steps = 6;
        for (int s = 1; s <= steps; s++)
        {
            Thread.Sleep(150);
            var p = new Dictionary<string, object?>
            {
                ["progress.downloaded_bytes"] = bytes * s / steps, ["progress.total_bytes"] = bytes,
                ["progress.speed"] = bytes / steps / 0.15, ["progress.eta"] = (steps - s) * 0.15, ["progress.status"] = s < steps ? "downloading" : "finished",
            };
            var t = ProgressTemplate("download");
            Console.WriteLine(t != null ? Render(t, p) : $"[download] {100.0 * s / steps:0.0}% of {bytes} bytes");
        }
    }

    static void Stage(string postprocessor, string line)
    {
        var t = ProgressTemplate("postprocess");
        foreach (var status in new[] { "started", "finished" })
        {
            if (t != null) Console.WriteLine(Render(t, new() { ["progress.postprocessor"] = postprocessor, ["progress.status"] = status }));
            if (status == "started") Console.WriteLine(line);
        }
    }

    static string? ProgressTemplate(string kind) =>
        All("--progress-template").Where(t => t.StartsWith(kind + ":")).Select(t => t.Substring(kind.Length + 1)).LastOrDefault();

    /// <summary>Writes the media with Debian's ffmpeg: a tone (and test picture for video) as long as the video.</summary>
    static string Make(Video v, List<Fmt> chosen, string ext, string final)
    {
        var temp = final + ".part." + ext;
        bool video = !flags.Contains("-x") && chosen.Any(f => f.Video);
        int height = chosen.Max(f => f.Height), width = (height * 16 / 9 + 1) / 2 * 2;
        var d = v.Duration.ToString(CultureInfo.InvariantCulture);
        var a = new List<string> { "-v", "error", "-y", "-f", "lavfi", "-i", $"sine=frequency={220 + Math.Abs(v.Id.GetHashCode() % 660)}:sample_rate=44100:duration={d}" };
        if (video) a.AddRange(["-f", "lavfi", "-i", $"testsrc2=size={width}x{height}:rate=10:duration={d}"]);
        bool cover = !video && flags.Contains("--embed-thumbnail") && Cover(ext);
        if (cover) a.AddRange(["-f", "lavfi", "-i", "color=c=steelblue:s=320x180:d=1"]);
        a.AddRange(["-map", "0:a"]);
        if (video) a.AddRange(["-map", "1:v", "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p"]);
        if (cover) a.AddRange(["-map", "1:v", "-frames:v", "1", "-c:v", "mjpeg", "-disposition:v", "attached_pic"]);
        a.AddRange(ext switch
        {
            "mp3" => ["-c:a", "libmp3lame", "-q:a", Opt("--audio-quality") ?? "5", "-id3v2_version", "3"],
            "webm" => ["-c:a", "libopus", "-b:a", "160k"],
            _ => ["-c:a", "aac", "-b:a", "128k"],
        });
        if (flags.Contains("--embed-metadata"))
            a.AddRange(["-metadata", "title=" + v.Title, "-metadata", "artist=" + v.Channel, "-metadata", "comment=" + v.Url]);
        a.Add(temp);
        var start = new ProcessStartInfo("/usr/bin/ffmpeg") { UseShellExecute = false, RedirectStandardError = true };
        foreach (var x in a) start.ArgumentList.Add(x);
        using var p = Process.Start(start)!;
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Failure($"[youtube] {v.Id}: Unable to download video data: {error.Trim()}");
        return temp;
    }

    /// <summary>
    /// yt-dlp's output templates: %(a,b|default)s with s, d (with zero padding such as 03d) and B (cut
    /// to a number of UTF-8 bytes, as in .150B). A missing field gives its default, else "NA".
    /// </summary>
    static string Render(string template, Dictionary<string, object?> fields, bool forPath = false) =>
        Regex.Replace(template, @"%\(([^)]*)\)([-0 #+]*)(\d*)(?:\.(\d+))?([sdfB])", m =>
        {
            var spec = m.Groups[1].Value.Split(['|'], 2);
            var value = spec[0].Split(',').Select(k => fields.TryGetValue(k.Trim(), out var x) ? x : null).FirstOrDefault(x => x != null)
                ?? (spec.Length > 1 ? spec[1] : null);
            if (value == null) return "NA";
            string text;
            switch (m.Groups[5].Value)
            {
                case "d":
                    long n = Convert.ToInt64(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    text = m.Groups[2].Value.Contains('0') && m.Groups[3].Length > 0 ? n.ToString("D" + m.Groups[3].Value) : n.ToString(CultureInfo.InvariantCulture);
                    break;
                case "B":
                    var bytes = Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!);
                    int max = m.Groups[4].Length > 0 ? int.Parse(m.Groups[4].Value) : bytes.Length;
                    while (max < bytes.Length && max > 0 && (bytes[max] & 0xC0) == 0x80) max--;
                    text = Encoding.UTF8.GetString(bytes, 0, Math.Min(max, bytes.Length));
                    break;
                default:
                    text = Convert.ToString(value, CultureInfo.InvariantCulture)!;
                    break;
            }
            return forPath ? Regex.Replace(text, "[\\\\/:*?\"<>|]", "_") : text;
        });
}
