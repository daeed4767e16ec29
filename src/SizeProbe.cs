/*
 * Measures one link before it is downloaded. Look asks yt-dlp once for the link's details and keeps
 * them in a file; For then lets yt-dlp pick each Format's streams from that file, offline, and reads
 * back their size and height. Dispose ends any lookup still running and removes the file.
 */
using System.Diagnostics;
using System.Text.Json;

namespace VidPull;

/// <summary>Roughly how big a download will be, and at what height (0 for audio or unknown).</summary>
record Estimate(double Bytes, int Height);

sealed class SizeProbe : IDisposable
{
    public string Url { get; }
    public string Title { get; }
    public double Duration { get; }

    readonly string infoFile;
    readonly Dictionary<Format, Task<Estimate?>> estimates = [];
    readonly CancellationTokenSource cts = new();

    SizeProbe(string url, string title, double duration, string infoFile)
    {
        Url = url;
        Title = title;
        Duration = duration;
        this.infoFile = infoFile;
    }

    public static async Task<SizeProbe> Look(string url, CancellationToken ct)
    {
        var args = Tools.CommonArgs();
        args.AddRange(["-J", "--no-playlist", "--", url]);
        var json = await Tools.Query(args, ct);
        using var info = JsonDocument.Parse(json);
        var root = info.RootElement;
        var title = root.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "";
        var duration = root.TryGetProperty("duration", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetDouble() : 0;
        var file = Path.Combine(Path.GetTempPath(), "vidpull-" + Guid.NewGuid().ToString("N") + ".info.json");
        File.WriteAllText(file, json);
        return new SizeProbe(url, title, duration, file);
    }

    /// <summary>One lookup per format, kept, so asking again answers at once.</summary>
    public Task<Estimate?> For(Format format)
    {
        if (!estimates.TryGetValue(format, out var task)) estimates[format] = task = Measure(format);
        return task;
    }

    async Task<Estimate?> Measure(Format format)
    {
        var args = Tools.CommonArgs();
        args.AddRange(["--load-info-json", infoFile, "--simulate", "--print", "%(filesize,filesize_approx)s|%(height)s"]);
        args.AddRange(format.Args(Tools.HasFfmpeg));
        var line = (await Tools.Query(args, cts.Token)).Trim().Split('\n').Last().Split('|');
        return line.Length == 2 ? new Estimate(Job.Num(line[0]), (int)Job.Num(line[1])) : null;
    }

    public void Dispose()
    {
        cts.Cancel();
        try { File.Delete(infoFile); } catch (IOException) { }
    }
}
