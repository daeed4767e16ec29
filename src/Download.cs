/*
 * Runs yt-dlp as a child process for one link and turns its output into the job's title, status
 * text and progress. Run picks the format and the free-tier cap from the allowance, then builds
 * the arguments. It starts the process and hands every output line through Post to Line. yt-dlp is
 * told to print tagged, pipe-separated records (TITLE, PROG, PP, FILE), and Line updates per-item
 * counters from them. After exit, the cancel flag, exit code and saved count decide between
 * Canceled, Done and Failed. Stop kills the whole process tree.
 */
using System.Diagnostics;
using System.Globalization;

namespace VidPull;

/// <summary>One download. All files land together in the download's folder.</summary>
class Download : Job
{
    public readonly bool Playlist;

    /// <summary>What the free tier downloads from a playlist: the first videos, and only ever as MP3.</summary>
    public const int FreePlaylistMax = 200;

    Process? process;
    /// <summary>
    /// Set if any item reports it was already downloaded; only the final summary wording reads it.
    /// </summary>
    bool already;
    /// <summary>
    /// Reset on each TITLE line, so only the current item's "already downloaded" report suppresses
    /// CountSave.
    /// </summary>
    bool alreadyThis;
    string? error;
    /// <summary>
    /// item and items come from the TITLE record's playlist index and count; part counts
    /// Destination lines within the current item.
    /// </summary>
    int item, items, part;
    /// <summary>
    /// Stays null until Run assigns it, so Arguments may only be built after that assignment.
    /// </summary>
    Format format = null!;
    bool capped;
    /// <summary>
    /// Number of streams in the current format id; a "+"-joined id such as "137+140" gives 2.
    /// </summary>
    int parts = 1;

    public Download(string url, Format format, bool playlist, string folder) : base(url, format, folder)
    {
        Playlist = playlist;
    }

    /// <summary>
    /// The user's playlist choice only takes effect when Links.IsYouTubePlaylist also accepts the
    /// URL.
    /// </summary>
    public override bool IsPlaylist => Playlist && Links.IsYouTubePlaylist(Url);
    /// <summary>
    /// A fresh object, so retrying starts with zeroed counters, error and cancel state.
    /// </summary>
    public override Job Again() => new Download(Url, Format, Playlist, Folder);

    /// <summary>
    /// A playlist item lands in a subfolder named after the playlist with a three-digit index, for
    /// example "Mix/007 - Song.mp3". Video titles get the height appended, and titles are cut to
    /// 150 bytes.
    /// </summary>
    List<string> Arguments()
    {
        var args = Tools.CommonArgs();
        args.AddRange([
            "--newline",
            // Give the file the time it was saved rather than the server's last-modified date.
            "--no-mtime",
            "--no-simulate",
            "--no-quiet",
            "--progress",
            "--embed-metadata",
            "-P", Folder,
            "-o", (IsPlaylist ? "%(playlist_title|Playlist)s/%(playlist_index|0)03d - " : "")
                  + (format.Audio ? "%(title).150B.%(ext)s" : "%(title).150B (%(height)sp).%(ext)s"),
            IsPlaylist ? "--yes-playlist" : "--no-playlist",
            "--print", "before_dl:TITLE|%(playlist_index|0)s|%(playlist_count|0)s|%(format_id)s|%(title)s",
            "--print", "after_move:FILE|%(filepath)s",
            "--progress-template", "download:PROG|%(progress.downloaded_bytes)s|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s|%(progress.speed)s|%(progress.eta)s",
            "--progress-template", "postprocess:PP|%(progress.postprocessor)s|%(progress.status)s",
        ]);
        if (IsPlaylist) args.Add("--ignore-errors"); // Skip videos the host has withdrawn instead of stopping at them.
        // Gives the range "1:200" so yt-dlp fetches only the first FreePlaylistMax entries.
        if (capped) args.AddRange(["--playlist-items", "1:" + FreePlaylistMax.ToString(CultureInfo.InvariantCulture)]);
        args.AddRange(format.Args(Tools.HasFfmpeg));
        // "--" ends option parsing, so a URL beginning with "-" is still read as the link.
        args.AddRange(["--", Url]);
        return args;
    }

    /// <summary>Runs yt-dlp, unless canceled or held back by the allowance.</summary>
    public override async Task Run(Allowance allowance)
    {
        // Quietly does nothing if canceled before starting or if Blocked says no.
        if (canceled || Blocked(allowance)) return;
        // A playlist is the costly way to spend the allowance, so the free tier only gets it as MP3.
        format = IsPlaylist && !allowance.Licensed ? Format.Mp3Audio : Format;
        // Must be set before Arguments runs, because it adds the --playlist-items range.
        capped = IsPlaylist && !allowance.Licensed;
        State = State.Running;
        Set(IsPlaylist ? "Looking up the playlist…" : "Looking up the video…", 0);
        try
        {
            Directory.CreateDirectory(Folder);
            var start = new ProcessStartInfo(Tools.YtDlp)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
            };
            Tools.Prepare(start);
            // ArgumentList passes each value separately, so spaces in Folder or the URL need no
            // manual quoting.
            foreach (string argument in Arguments()) start.ArgumentList.Add(argument);

            process = Process.Start(start)!;
            process.OutputDataReceived += (_, e) =>
            {
                // Both streams feed Line, since PROG, FILE and ERROR lines are matched the same
                // way whichever stream they arrive on.
                if (e.Data != null) Post(() => Line(e.Data));
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null) Post(() => Line(e.Data));
            };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Reading began before waiting, so the pipes keep draining while yt-dlp runs.
            await process.WaitForExitAsync();
            // The console streams run on; let the last save line land before reading what was saved.
            await Task.Delay(50);
            int exit = process.ExitCode;
            process.Dispose();
            // Cleared so a later Stop finds no process to kill.
            process = null;

            // Checked first, because a killed process also exits non-zero.
            if (canceled) { Finish(State.Canceled, "Canceled"); return; }
            // With --ignore-errors a playlist can exit non-zero over withdrawn videos; it still
            // counts as done if any file was saved.
            if (exit == 0 || (Saved > 0 && IsPlaylist))
            {
                // For example, items 350 while capped gives " · stopped at the first 200 of 350".
                string capNote = capped && items > FreePlaylistMax ? $" · stopped at the first {FreePlaylistMax} of {items}" : "";
                // One file reads like "Saved · MP4 · " plus its size, taken from the last FILE
                // path; more files read "Saved 12 files".
                string summary = Saved <= 1
                    ? FilePath is { } path && File.Exists(path)
                        ? $"{(already ? "Already in your folder" : "Saved")} · {Path.GetExtension(path).TrimStart('.').ToUpperInvariant()} · {Size(new FileInfo(path).Length)}"
                        : "Saved"
                    : $"Saved {Saved} files{capNote}";
                Finish(State.Done, summary);
            }
            else
            {
                // error keeps the last ERROR line, passed through Friendly.
                Finish(State.Failed, error ?? "Couldn't download this link.");
            }
        }
        catch (Exception ex)
        {
            Finish(State.Failed, ex.Message);
        }
    }

    protected override void Stop()
    {
        // Kill throws InvalidOperationException once the process has exited and Win32Exception
        // when it can't be ended; both are ignored.
        try { process?.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    void Line(string line)
    {
        if (line.StartsWith("PROG|"))
        {
            var p = line.Split('|');
            double done = Num(p[1]);
            double total = Num(p[2]);
            double estimate = Num(p[3]);
            double speed = Num(p[4]);
            double eta = Num(p[5]);
            // Falls back to the estimate when no total is known.
            if (total <= 0) total = estimate;

            var bits = new List<string>();
            if (items > 1) bits.Add($"Video {item} of {Shown}");
            // The first Destination of a merged pair is the video track, and later ones are the
            // audio.
            if (parts > 1) bits.Add(part <= 1 ? "Video track" : "Audio track");
            // For example, 25 MB done of 100 MB gives fraction 0.25, shown as "25 %" of 100 MB.
            double fraction = total > 0 ? done / total : 0;
            bits.Add(total > 0 ? $"{fraction:P0} of {Size(total)}" : Size(done));
            if (speed > 0) bits.Add(Size(speed) + "/s");
            // The ETA is left off once the item reaches 100%.
            if (eta >= 0 && total > 0 && fraction < 1) bits.Add(Eta(eta));
            Set(string.Join(" · ", bits), Overall(fraction));
        }
        else if (line.StartsWith("TITLE|"))
        {
            // The limit of 5 pieces keeps a title that contains "|" in one piece.
            var p = line.Split('|', 5);
            item = (int)Math.Max(0, Num(p[1]));
            items = (int)Math.Max(0, Num(p[2]));
            // Streams joined with "+" are a video and an audio track that get merged into one file.
            parts = p[3].Split('+').Length;
            part = 0;
            alreadyThis = false;
            SetTitle(p[4]);
            Set(items > 1 ? $"Video {item} of {Shown} · starting" : "Starting…", Overall(0));
        }
        else if (line.StartsWith("[download] Destination:"))
        {
            // yt-dlp prints one Destination line per stream it fetches.
            part++;
        }
        else if (line.StartsWith("FILE|"))
        {
            // Strips the "FILE|" prefix, leaving the saved path.
            FilePath = line[5..];
            Saved++;
            if (!alreadyThis) CountSave();
        }
        else if (line.StartsWith("PP|") && line.EndsWith("|started"))
        {
            string? detail = line.Split('|')[1] switch
            {
                "Merger" => "Joining video and audio…",
                "FFmpegExtractAudio" => "Converting audio…",
                "EmbedThumbnail" => "Adding cover art…",
                "FFmpegMetadata" => "Adding details…",
                _ => null,
            };
            // Post-processors not listed map to null and leave the status text as it was.
            if (detail != null) Set(detail, Overall(1));
        }
        else if (line.Contains("has already been downloaded"))
        {
            already = alreadyThis = true;
            Set("Already in your folder", Overall(1));
        }
        else if (line.StartsWith("ERROR:"))
        {
            error = Friendly(line);
        }
    }

    /// <summary>
    /// With items 350 and capped, this shows 200.
    /// </summary>
    int Shown => capped ? Math.Min(items, FreePlaylistMax) : items;

    /// <summary>
    /// Item 3 of 10 at fraction 0.5 gives (2 + 0.5) / 10 = 0.25; a single item uses the fraction
    /// unchanged.
    /// </summary>
    double Overall(double fraction) =>
        items <= 1 ? fraction : ((Math.Max(item, 1) - 1) + fraction) / Math.Max(Shown, 1);
}
