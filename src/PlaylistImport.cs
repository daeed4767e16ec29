/*
 * Imports a playlist from a music service one song at a time. PlaylistReader supplies the track
 * list, Search asks yt-dlp for eight YouTube results and lets SongMatcher pick one, Fetch
 * downloads that video's audio through a yt-dlp process, and Tag rewrites the file with FFmpeg to
 * add the playlist's metadata. Run drives the loop, counts each outcome, writes an .m3u8 of the
 * files in playlist order and turns the counts into the job's final sentence. The cancellation
 * source and the running process are shared with Stop, which cancels the token and kills the
 * process tree so a download in progress ends at once.
 */
using System.Diagnostics;

namespace VidPull;

/// <summary>A playlist that lives off YouTube: a Spotify or Apple Music link. Each track is found on
/// YouTube, downloaded as audio, and tagged.</summary>
class PlaylistImport(string url, Format format, string folder) : Job(url, format, folder)
{
    /// <summary>A free copy imports this many songs and stops, with a sentence saying why.</summary>
    public const int FreeMax = 200;

    /// <summary>Pause between songs, so searches are not fired back to back. Cancelable in the middle.</summary>
    const int GapMs = 4000;

    /// <summary>
    /// Shared by the playlist read, the gap delay, the yt-dlp query and the check after each
    /// download, so one Cancel in Stop reaches whichever step is running.
    /// </summary>
    readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Set only while Fetch's yt-dlp is running and cleared after it exits, so Stop has something
    /// to kill just during a download.
    /// </summary>
    Process? process;

    public override bool IsPlaylist => true;
    public override Job Again() => new PlaylistImport(Url, Format, Folder);

    protected override void Stop()
    {
        cts.Cancel();
        // Killing the whole tree also ends any child process yt-dlp started; the two caught
        // exceptions cover a process that has already exited or can't be killed, where there is
        // nothing left to do.
        try { process?.Kill(entireProcessTree: true); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    public override async Task Run(Allowance allowance)
    {
        if (canceled || Blocked(allowance)) return;
        State = State.Running;

        Set("Reading the playlist…", 0);
        ReadPlaylist list;
        // A read failure ends the job at once, before any folder is created for the list.
        try { list = await PlaylistReader.Read(Url, cts.Token); }
        catch (OperationCanceledException) { Finish(State.Canceled, "Canceled"); return; }
        catch (Exception ex) when (ex is IOException or HttpRequestException or System.Text.Json.JsonException)
        { Finish(State.Failed, ex.Message); return; }

        SetTitle(list.Name + " · " + list.Service);
        // Only the working list is cut: list.Tracks keeps its full count, which the summary below
        // uses to say how many were left out.
        var tracks = allowance.Licensed ? list.Tracks : list.Tracks.Take(FreeMax).ToList();

        // Audio only: these are songs. A free copy always gets MP3 audio.
        var format = allowance.Licensed && Format.Audio ? Format : Format.Mp3Audio;
        // The extension must match what yt-dlp writes for the chosen format, because dest below is
        // built from it and both existence checks compare against that exact name; without FFmpeg
        // no MP3 conversion happens, so m4a is expected.
        var ext = Tools.HasFfmpeg && format.Mp3 ? "mp3" : "m4a";
        var folder = Path.Combine(Folder, SafeName(list.Name));
        Directory.CreateDirectory(folder);
        FilePath = folder;

        // got counts new downloads, had counts files already present, notFound counts searches
        // with no accepted match, failed counts broken downloads, and refusals counts sign-in
        // demands since the last successful save.
        int got = 0, had = 0, notFound = 0, failed = 0, refusals = 0;
        // Only a real attempt clears this, so songs skipped because they are already on disk cost
        // no wait, and the first search after them starts straight away.
        var first = true;
        var pausedByYouTube = false;
        // File names in playlist order, both skipped and newly saved, so the .m3u8 lists the whole
        // folder and not only this run's downloads.
        var inOrder = new List<string>();

        for (int i = 0; i < tracks.Count && !canceled; i++)
        {
            var t = tracks[i];
            // Artist "A, B" and title "Song" give "A - Song"; an empty artist leaves just the
            // title. Fetch uses the same name in its output template, so the file yt-dlp writes
            // lands at dest.
            var name = SafeName(string.IsNullOrWhiteSpace(t.Artist) ? t.Title : FirstArtist(t.Artist) + " - " + t.Title);
            var dest = Path.Combine(folder, name + "." + ext);

            // Re-importing the same playlist is the normal way to get the rest past daily limits. A
            // song already on disk stays where it is and is never fetched, searched, or tagged again.
            if (File.Exists(dest))
            {
                had++;
                inOrder.Add(Path.GetFileName(dest));
                continue;
            }

            try
            {
                // The delay takes the token, so canceling during the pause ends it at once with
                // OperationCanceledException, which leaves the loop.
                if (!first) await Task.Delay(GapMs, cts.Token);
                first = false;

                // The fraction is songs finished over the total, so the 3rd of 12 shows 2/12.
                // Inside Fetch it is advanced by that song's own fraction, so song 3 at half done
                // shows 2.5/12.
                Set($"Song {i + 1} of {tracks.Count} · finding “{t.Title}”", (double)i / tracks.Count);
                var id = await Search(t);
                if (id is null) { notFound++; continue; }

                await Fetch(id, folder, name, format, (frac, size) =>
                    Set($"Song {i + 1} of {tracks.Count} · {t.Title} – {t.Artist} · {frac:P0}{size}", (i + frac) / tracks.Count));

                // yt-dlp can exit cleanly without a file under the expected name, for instance if
                // the file it wrote has another extension. Counting that as a failed download
                // keeps Tag off a missing file.
                if (!File.Exists(dest)) throw new IOException("YouTube sent no audio.");
                // The track number is the position in the list as imported, so a free copy capped
                // at 200 numbers its tracks out of 200, such as "5/200".
                await Tag(dest, t, list.Name, i + 1, tracks.Count);
                got++;
                Saved++;
                // Reset only here: not-found songs and failed downloads between refusals leave the
                // count as it is.
                refusals = 0;
                inOrder.Add(Path.GetFileName(dest));
                CountSave();
            }
            catch (OperationCanceledException) { break; }
            catch (Refused)
            {
                // YouTube asking for a sign-in is a rate signal, not a property of the song. After
                // three in a row the import stops instead of going on.
                if (++refusals >= 3) { pausedByYouTube = true; break; }
            }
            catch (IOException) { failed++; }
        }

        // Written even after a cancel or a break from YouTube, listing only files known to this
        // run, in playlist order.
        WriteM3u(folder, list.Name, inOrder);

        var parts = new List<string>();
        parts.Add(got == 1 ? "Saved 1 new song" : $"Saved {got} new songs");
        if (had > 0) parts.Add($"{had} already in the folder");
        if (notFound > 0) parts.Add($"{notFound} not found on YouTube");
        if (failed > 0) parts.Add($"{failed} couldn't download");
        // Compares against the full list, not the capped one, so a 350-song list in a free copy
        // adds "stopped at the first 200 of 350".
        if (!allowance.Licensed && list.Tracks.Count > FreeMax)
            parts.Add($"stopped at the first {FreeMax} of {list.Tracks.Count}");
        if (list.MaybeMore)
            parts.Add("Spotify shares only the first 100 songs");
        if (pausedByYouTube)
            parts.Add("YouTube asked for a break: import the same link again later to get the rest");

        // A run that only found songs already on disk still ends Done, because had counts toward
        // success; Failed is left for a run where no track ended up in the folder.
        if (canceled) Finish(State.Canceled, "Canceled · " + string.Join(" · ", parts));
        else if (got + had > 0) Finish(State.Done, string.Join(" · ", parts));
        else Finish(State.Failed, pausedByYouTube
            ? "YouTube asked this PC to slow down. Try again in a little while."
            : failed > 0 ? string.Join(" · ", parts) : "None of this playlist's songs could be found on YouTube.");
    }

    async Task<string?> Search(PlaylistTrack t)
    {
        // Artist and title together: it is what finds the right version of a song that has
        // versions. If no result is a plausible match, the song counts as not found.
        var q = string.Join(" ", new[] { FirstArtist(t.Artist), t.Title }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var lines = Tools.CommonArgs();
        // --flat-playlist lists the eight search results without extracting each video, and
        // --print makes each result one tab-separated line of id, duration, title and channel.
        lines.AddRange(["--flat-playlist", "--print", "%(id)s\t%(duration)s\t%(title)s\t%(channel)s", "ytsearch8:" + q]);
        string output;
        try { output = await Tools.Query(lines, cts.Token); }
        catch (IOException ex) when (ex.Message.Contains("Sign in to confirm you")) { throw new Refused(); }

        // A line is kept only if it splits into exactly four fields and the first has the 11
        // characters of a YouTube video id, so any other text yt-dlp prints drops out.
        var found = output.Split('\n')
            .Select(l => l.TrimEnd('\r').Split('\t'))
            .Where(f => f.Length == 4 && f[0].Length == 11)
            .Select(f => new Candidate(f[0], Num(f[1]), f[2], f[3]))
            .ToList();
        // A null from SongMatcher means no candidate was accepted, which Run counts as not found.
        return SongMatcher.Best(t, found)?.Id;
    }

    async Task Fetch(string id, string folder, string name, Format format, Action<double, string> progress)
    {
        string? error = null;
        // Called for every line of both output streams. It keeps the last ERROR: line for the exit
        // check and turns each progress line into a fraction and a size text.
        void Line(string line)
        {
            if (line.StartsWith("PROG|"))
            {
                var f = line.Split('|');
                var done = Num(f[1]);
                // total_bytes is used when known, otherwise yt-dlp's estimate; with neither, the
                // fraction is 0 and no size is shown.
                var total = Num(f[2]) > 0 ? Num(f[2]) : Num(f[3]);
                Post(() => progress(total > 0 ? Math.Clamp(done / total, 0, 1) : 0, total > 0 ? " of " + Size(total) : ""));
            }
            else if (line.StartsWith("ERROR:")) error = line;
        }

        var lines = Tools.CommonArgs();
        lines.AddRange([
            "--newline", "--no-mtime", "--no-playlist", "--no-quiet", "--progress",
            "-o", Path.Combine(folder, name + ".%(ext)s"),
            "--progress-template", "download:PROG|%(progress.downloaded_bytes)s|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s"
        ]);
        lines.AddRange(format.Args(Tools.HasFfmpeg));
        if (Tools.HasFfmpeg)
            lines.AddRange(["--convert-thumbnails", "jpg",
                "--ppa", "ThumbnailsConvertor+ffmpeg_o:-c:v mjpeg -vf crop=\"'if(gt(ih,iw),iw,ih)':'if(gt(iw,ih),ih,iw)'\""]);
        // Everything after "--" is taken as an address, not as an option.
        lines.Add("--");
        lines.Add("https://www.youtube.com/watch?v=" + id);

        var psi = new ProcessStartInfo(Tools.YtDlp)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        Tools.Prepare(psi);
        foreach (var a in lines) psi.ArgumentList.Add(a);

        // Stored in the field before waiting, so Stop can kill this exact process while it runs.
        process = Process.Start(psi)!;
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) Line(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Line(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync();
        var code = process.ExitCode;
        process.Dispose();
        process = null;
        // Checking the token before the exit code makes a kill by Stop end as a cancel rather than
        // as a failed download.
        cts.Token.ThrowIfCancellationRequested();

        if (code != 0)
        {
            // Only the last ERROR: line is checked, and only after a failed exit.
            if (error?.Contains("Sign in to confirm you") == true) throw new Refused();
            throw new IOException(Friendly(error ?? "Couldn't download this song."));
        }
    }

    /// <summary>Stamps the file with what the playlist service already knew.</summary>
    async Task Tag(string file, PlaylistTrack t, string album, int number, int count)
    {
        // Without FFmpeg the file stays as downloaded, untagged.
        if (!Tools.HasFfmpeg) return;
        var ext = Path.GetExtension(file);
        // The temp name keeps the original extension at its end, such as "Song.mp3.tagging.mp3",
        // so FFmpeg picks the same container for its output.
        var temp = file + ".tagging" + ext;

        var psi = new ProcessStartInfo(Path.Combine(Tools.FfmpegFolder, "ffmpeg.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true
        };
        // -map 0 with -c copy carries every stream across unchanged, cover art included, so only
        // the metadata differs. -y lets a leftover temp file be overwritten.
        foreach (var a in (string[])["-v", "error", "-y", "-i", file, "-map", "0", "-c", "copy"]) psi.ArgumentList.Add(a);
        // MP3 files get ID3v2.3 tags.
        if (ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase)) { psi.ArgumentList.Add("-id3v2_version"); psi.ArgumentList.Add("3"); }
        Meta("title", t.Title); if (!string.IsNullOrWhiteSpace(t.Artist)) Meta("artist", t.Artist);
        // The track tag is written as number/count, such as "3/12".
        Meta("album", album); Meta("track", $"{number}/{count}");
        psi.ArgumentList.Add(temp);
        void Meta(string key, string value) { psi.ArgumentList.Add("-metadata"); psi.ArgumentList.Add(key + "=" + value); }

        using var p = Process.Start(psi)!;
        // Standard error is drained while standard output is read, so neither pipe can fill up and
        // stall FFmpeg.
        var stderr = p.StandardError.ReadToEndAsync();
        await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        await stderr;

        // The tagged copy replaces the download only when FFmpeg succeeded and actually produced
        // it.
        if (p.ExitCode == 0 && File.Exists(temp)) File.Move(temp, file, overwrite: true);
        else
        {
            // Keeping the untagged file: the download is the point, not the metadata.
            try { File.Delete(temp); } catch (IOException) { }
        }
    }

    /// <summary>An .m3u8 listing the tracks in the folder, so a media player can use it as the
    /// playlist it is. Best effort.</summary>
    static void WriteM3u(string folder, string name, List<string> files)
    {
        // Nothing is written when no track is in the folder, so a run with nothing saved leaves no
        // empty playlist.
        if (files.Count == 0) return;
        try
        {
            // Entries are bare file names, relative to the .m3u8 in the same folder; the file is
            // UTF-8 without a byte order mark.
            var body = "#EXTM3U\n" + string.Concat(files.Select(f => f + "\n"));
            File.WriteAllText(Path.Combine(folder, SafeName(name) + ".m3u8"), body, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Only the name before the first comma, ampersand or semicolon is used, so "A &amp; B; C"
    /// gives "A".
    /// </summary>
    static string FirstArtist(string artist) => artist.Split([',', '&', ';'])[0].Trim();

    /// <summary>Drops characters Windows will not put in a file name.</summary>
    public static string SafeName(string name)
    {
        var clean = new System.Text.StringBuilder();
        // Control characters and the nine characters Windows forbids in file names become spaces.
        foreach (var c in name) clean.Append(c < 32 || "\\/:*?\"<>|".Contains(c) ? ' ' : c);
        // Runs of spaces collapse to one and trailing dots are removed, so "AC/DC: Live." becomes
        // "AC DC Live".
        var trimmed = string.Join(' ', clean.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim().TrimEnd('.');
        if (trimmed.Length > 120) trimmed = trimmed[..120].Trim();
        // A name that is empty after cleaning falls back to "Playlist", so a folder or file name
        // is never empty.
        return trimmed.Length == 0 ? "Playlist" : trimmed;
    }

    /// <summary>YouTube asked for proof this PC is not a robot. Retrying the same machine does not fix it.</summary>
    class Refused : Exception { }
}
