/*
 * The base of one queued download: what the user asked for, what the card shows, and the shared
 * helpers that turn yt-dlp's output into plain words. Download and PlaylistImport fill in Run.
 */
using System.Globalization;

namespace VidPull;

/// <summary>Where a job stands.</summary>
enum State
{
    Queued,
    Running,
    Done,
    Failed,
    Canceled,
    Limited,
}

/// <summary>What today's plan still allows, read when a job's turn comes.</summary>
record Allowance(bool Licensed, int VideosLeft, int PlaylistsLeft);

abstract class Job(string url, Format format, string folder)
{
    public string Url { get; } = url;
    public Format Format { get; } = format;
    public string Folder { get; } = folder;
    public string Title { get; private set; } = url;
    public string Status { get; private set; } = "Waiting…";
    public double Progress { get; private set; }
    public State State { get; protected set; } = State.Queued;
    public string? FilePath { get; protected set; }
    public int Saved { get; protected set; }

    protected bool canceled;
    bool started;

    /// <summary>Raised on the UI thread whenever anything the card shows changes.</summary>
    public event Action? Changed;
    public event Action? VideoSaved;
    public event Action? PlaylistStarted;

    readonly SynchronizationContext? ui = SynchronizationContext.Current;

    public virtual bool IsPlaylist => false;
    public abstract Job Again();
    public abstract Task Run(Allowance allowance);
    protected abstract void Stop();

    public void Cancel()
    {
        canceled = true;
        if (State == State.Running) Stop();
        else if (State == State.Queued) Finish(State.Canceled, "Canceled");
    }

    public void Requeue()
    {
        if (State != State.Limited) return;
        State = State.Queued;
        Set("Waiting…", 0);
    }

    /// <summary>True, with the job marked Limited, when today's free allowance can't cover it.</summary>
    protected bool Blocked(Allowance allowance)
    {
        if (allowance.Licensed) return false;
        if (IsPlaylist ? allowance.PlaylistsLeft > 0 : allowance.VideosLeft > 0) return false;
        Finish(State.Limited, IsPlaylist
            ? "Today's free playlist is used. Get unlimited, or come back tomorrow."
            : $"Today's {License.FreeVideosPerDay} free videos are used. Get unlimited, or come back tomorrow.");
        return true;
    }

    protected void Set(string text, double progress)
    {
        Status = text;
        Progress = Math.Clamp(progress, 0, 1);
        Changed?.Invoke();
    }

    protected void SetTitle(string title)
    {
        Title = title;
        Changed?.Invoke();
    }

    protected void Finish(State state, string text)
    {
        State = state;
        Set(text, state == State.Done ? 1 : Progress);
    }

    /// <summary>Runs the action on the thread that made the job, the window's.</summary>
    protected void Post(Action action)
    {
        if (ui is null) action();
        else ui.Post(_ => action(), null);
    }

    /// <summary>A saved video counts as one of the day's videos; a playlist counts once, at its first save.</summary>
    protected void CountSave()
    {
        if (!IsPlaylist) VideoSaved?.Invoke();
        else if (!started) { started = true; PlaylistStarted?.Invoke(); }
    }

    public static string Size(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int unit = 0;
        while (bytes >= 1000 && unit < units.Length - 1) { bytes /= 1000; unit++; }
        return unit == 0 ? $"{bytes:0} B" : $"{bytes:0.0} {units[unit]}";
    }

    public static string Eta(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t:mm\\:ss} left" : $"{t:m\\:ss} left";
    }

    /// <summary>yt-dlp's numbers: "NA", "None" or empty read as 0.</summary>
    public static double Num(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>A yt-dlp "ERROR:" line as a sentence for the card.</summary>
    public static string Friendly(string line)
    {
        var text = line.StartsWith("ERROR:") ? line[6..].Trim() : line.Trim();
        if (text.Contains("Unsupported URL")) return "This link isn't a video VidPull can download.";
        if (text.Contains("Video unavailable") || text.Contains("not available")) return "This video isn't available.";
        if (text.Contains("Private video")) return "This video is private.";
        if (text.Contains("Sign in to confirm your age")) return "This video is age-restricted and needs a sign-in.";
        if (text.Contains("Unable to download") || text.Contains("timed out") || text.Contains("getaddrinfo"))
            return "Couldn't reach the site. Check your internet connection and try again.";
        // "[youtube] abc: Some reason" keeps only the reason.
        var reason = System.Text.RegularExpressions.Regex.Replace(text, @"^\[[^\]]+\]\s*[^:\s]+:\s*", "");
        return reason.Length == 0 ? "Couldn't download this link." : reason;
    }
}
