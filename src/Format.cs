/*
 * Each format pairs the label the user sees with an audio flag and a function that turns "is
 * ffmpeg available" into yt-dlp arguments. With ffmpeg, the arguments can merge a separate best
 * video and audio stream into MP4, or extract and convert audio. Without it, they pick one
 * ready-made file. Download passes Tools.HasFfmpeg into Args, and ToString hands the label to list
 * controls.
 */
namespace VidPull;

/// <summary>
/// Output format for a download. Builds the yt-dlp format selector plus the conversion flags that go with it.
/// </summary>
record Format(string Label, bool Audio, Func<bool, string[]> Args)
{
    /// <summary>Video formats first; audio sits at the foot of the list.</summary>
    public static readonly Format[] All =
    [
        new("Best quality video (MP4)", false, ff => ff
            ? ["-f", "bv*+ba/b", "-S", "res,vcodec:h264,acodec:m4a", "--merge-output-format", "mp4"]
            : ["-f", "b[ext=mp4]/b"]),
        Video(1080),
        Video(720),
        Video(480),
        new("Audio only (MP3)", true, ff => ff
            ? ["-f", "ba/b", "-x", "--audio-format", "mp3", "--audio-quality", "0", "--embed-thumbnail"]
            : ["-f", "ba[ext=m4a]/ba"]),
        new("Audio only (M4A)", true, ff => ff
            ? ["-f", "ba[ext=m4a]/ba/b", "-x", "--audio-format", "m4a", "--embed-thumbnail"]
            : ["-f", "ba[ext=m4a]/ba"]),
    ];

    /// <summary>Plain audio, used on the free tier so a playlist can only ever come out as MP3.</summary>
    public static Format Mp3Audio => All.First(f => f.Mp3);

    /// <summary>
    /// A fixed height, MP4 only.
    /// </summary>
    static Format Video(int h) => new(
        $"{h}p video (MP4)",
        false,
        ff => ff
            ? ["-f", $"bv*[height<={h}]+ba/b[height<={h}]/b", "-S", "res,vcodec:h264,acodec:m4a", "--merge-output-format", "mp4"]
            : ["-f", $"b[height<={h}][ext=mp4]/b[height<={h}]/b"]);

    public override string ToString() => Label;
    /// <summary>
    /// Only the "Audio only (MP3)" label contains "MP3", so Mp3Audio's First always lands on that
    /// entry.
    /// </summary>
    public bool Mp3 => Label.Contains("MP3");
}
