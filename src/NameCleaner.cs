/*
 * Cleans a raw file name plus optional title, artist and album tags into a CleanName with a
 * confidence flag. Prepare strips copy marks, extensions, entities, noise brackets, site marks,
 * pipe tails and track numbers into a Prepared record. Clean then either trusts the artist tag and
 * strips its echo from the title, or splits at the first dash and picks the artist side from
 * Signal, cross-file hints or a bitrate mark. OrderSignal exposes the same per-side evidence so
 * callers can gather hints across files. Shared state is only static readonly patterns and word
 * sets.
 */
using System.Text.RegularExpressions;

namespace VidPull;

/// <summary>
/// Splits a filename/tag into (Artist, Title) using the structure of YouTube
/// titles rather than fixed noise-word lists:
///   bracketed groups describe versions (Live, Remastered, …),
///   an artist-side channel marker (TOPIC, VEVO, OFFICIAL) with its partner
///   side in the title spot identifies which part is the artist,
///   remaining noise is tokens that can't occur in a normal title.
///
/// Tag artist and album are never trusted as-is: YouTube ripping tools copy
/// channel names into them and shared Android storage mixes years of junk,
/// so tags are cleaned too and used only where they pass.
///
/// Pure string logic, no I/O — everything here is unit-testable.
/// </summary>
internal static class NameCleaner
{
    private const RegexOptions I = RegexOptions.IgnoreCase;

    /// <summary>
    /// Shared source for VersionWords (found anywhere) and VersionWordsWhole (one whole word). The
    /// word boundaries keep "mix" from matching inside a longer word. "from" is listed, so a "(from
    /// X)" bracket counts as a version bracket in HasVersionBracket.
    /// </summary>
    private const string VersionWordsPattern = @"\b(?:live|remaster(?:ed)?|remix|mix|edit|version|acoustic|demo|mono|stereo|instrumental|unplugged|session|reprise|single|radio|extended|original|cover|karaoke|slowed|reverb|sped\s+up|bonus|deluxe|from|soundtrack|theme|pt\.?|part|interlude|intro|outro)\b";
    /// <summary>
    /// Unanchored marker that every feat pattern here is built around; FeatWordAnywhere adds word
    /// edges to it and tests the title side with it before Clean appends "(feat. …)", so "Gift" or
    /// "Left" holds no marker.
    /// </summary>
    private const string FeatWord = @"(?:feat\.?|ft\.?|featuring|feat:)";

    /// <summary>Placeholder tags produced by sloppy rippers and tag editors.</summary>
    private static readonly HashSet<string> Unknown = new(StringComparer.Ordinal)
    {
        "", "<unknown>", "unknown", "unknown artist", "unknown album",
        "<unknown artist>", "<unknown album>", "artist", "album", "title",
        "various", "n/a", "na", "none", "null", "-", "?",
    };

    /// <summary>
    /// Album folder/tags that mean "no album": storage and downloader default
    /// folders showing up as albums hundreds of times over.
    /// </summary>
    private static readonly HashSet<string> GenericAlbums = new(StringComparer.Ordinal)
    {
        "download", "downloads", "music", "my music", "audio", "audios",
        "audio files", "songs", "my songs", "mp3", "mp3s", "media", "sounds",
        "whatsapp audio", "telegram audio", "telegram", "bluetooth", "snaptube",
        "vidmate", "ringtones", "notifications", "alarms", "recordings",
        "documents", "0", "sdcard", "emulated", "storage", "new folder",
        "music downloads", "youtube", "y2mate", "savefrom", "playlist",
        "internal storage",
    };

    /// <summary>
    /// Anchored at the end and applied once, so "song.mp3.mp3" loses only the last extension.
    /// StripExtension trims first so trailing spaces can't hide it.
    /// </summary>
    private static readonly Regex AudioExt = new(@"\.(mp3|m4a|mp4|aac|flac|ogg|oga|opus|wav|wma|webm|mka|alac|aiff?|amr|3gp)$", I);
    /// <summary>
    /// Matches whole trimmed titles such as "Track 05" or "untitled"; Prepare then ignores the
    /// title tag and cleans the file name instead.
    /// </summary>
    private static readonly Regex PlaceholderTitle = new(@"^(?:track|audio|song|untitled|unknown)\s*\d*$", I);

    /// <summary>
    /// Words that mark a bracket as decoration: no song title is made of these.
    /// Deliberately short — unknown junk simply stays glued onto the title,
    /// which is a safe failure.
    /// </summary>
    private static readonly HashSet<string> StrongNoise = new(StringComparer.Ordinal)
    {
        "official", "officiel", "oficial", "video", "videoclip", "clip", "audio",
        "lyric", "lyrics", "letra", "visualizer", "visualiser", "hd", "hq", "sd",
        "uhd", "4k", "8k", "1080p", "720p", "480p", "360p", "60fps", "kbps", "mp3",
        "m4a", "aac", "flac", "wav", "ogg", "opus", "mv", "m/v", "explicit",
        "download", "downloaded", "topic", "ncs", "vevo", "youtube", "yt",
        "song", "subtitulado", "subtitles", "subs", "premiere", "prod", "prod.",
    };
    /// <summary>
    /// Second tier for IsNoise: these words never make a bracket noise on their own, but they don't
    /// stop one either. "(Official Music Video)" is noise because "official" and "video" are strong
    /// and "music" is weak, while "(Music)" alone stays. Entries are lowercase because IsNoise
    /// lowercases first.
    /// </summary>
    private static readonly HashSet<string> WeakNoise = new(StringComparer.Ordinal)
    {
        "music", "musical", "full", "new", "the", "a", "with", "and", "&", "+",
        "-", "|", "/", "high", "quality", "only", "free", "out", "now", "color",
        "coded", "sub", "español", "english", "release", "no", "copyright",
        "nocopyright", "version", "exclusive", "original", "by", "in", "on",
        "best", "hq", "bitrate",
    };

    /// <summary>An 11-character YouTube video id: it needs a digit, '_', '-' or an inner capital.</summary>
    private static readonly Regex YouTubeId = new(@"^(?=.*(?:[0-9_-]|.[A-Z]))[A-Za-z0-9_-]{11}$");

    /// <summary>The (N) suffix browsers add when a file already exists.</summary>
    /// <remarks>Only 1-9, so years and other numbers in brackets stay.</remarks>
    private static readonly Regex CopyMark = new(@" \([1-9]\)$");
    /// <summary>
    /// One bracket pair in any of four styles, with no pair of the same kind inside. Each style
    /// fills its own capture group. Inner pairs of a nested bracket match first, which is one
    /// reason RemoveNoise loops.
    /// </summary>
    private static readonly Regex Bracket = new(@"\(([^()]*)\)|\[([^\[\]]*)\]|\{([^\{\}]*)\}|【([^【】]*)】");

    /// <summary>A bare site address (no scheme) with an optional path.</summary>
    /// <remarks>TLD list instead of a generic [a-z]{2,6} so "feat.<x>" and
    /// "prod.<name>" can't false-positive; URLs with a scheme also match via
    /// the optional prefix.</remarks>
    private static readonly string SitePattern = @"(?:https?://)?(?:www\.)?[a-z0-9][a-z0-9-]{1,}(?:\.[a-z0-9-]+)*\.(?:com|net|org|info|biz|co|io|ru|in|cc|to|xyz|fm|tv|pk|us|uk|ws|top|site|online|club|mobi|pro|lk|ng|ke|ug|za)(?:/\S*)?(?=$|[\s)\]}|~:,_-])";
    /// <summary>
    /// Case-insensitive form of SitePattern, used by RemoveNoise as a yes/no test on bracket
    /// content.
    /// </summary>
    private static readonly Regex Site = new(SitePattern, I);
    /// <summary>
    /// Takes a site mark together with the separators around it and a leading "from" or "downloaded
    /// from". RemoveNoise replaces it with " - ", so "Song ~ &lt;site&gt;" becomes "Song - ", and
    /// FinalTidy trims the dangling dash.
    /// </summary>
    private static readonly Regex SiteWithSeparator = new($@"(?:\s*[-|~:]+\s*)?(?:downloaded\s+from\s+|from\s+)?{SitePattern}(?:\s*[-|~:]+\s*)?", I);
    /// <summary>
    /// All anchored at the end and applied in order, each once per RemoveNoise pass. The first four
    /// accept a separator or plain space before the noise. The last needs a separator, so a title
    /// ending in a bare "Lyrics" or "Topic" keeps it.
    /// </summary>
    private static readonly Regex[] TrailingNoise =
    {
        new(@"(?:\s*[-|:~/]+\s*|\s+)(?:official\s+)?(?:music\s+)?(?:lyrics?\s+)?(?:video|audio|visuali[sz]er)(?:\s+(?:hd|hq|4k))?\s*$", I),
        new(@"(?:\s*[-|:~/]+\s*|\s+)(?:official|oficial|officiel|ufficiale)\s*$", I),
        new(@"(?:\s*[-|:~/]+\s*|\s+)(?:with\s+lyrics|lyrics?\s+video|audio\s+only|full\s+song|free\s+download|out\s+now)\s*$", I),
        new(@"(?:\s*[-|:~/]+\s*|\s+)(?:\d{2,3}\s?kbps|hd|hq|4k|1080p|720p|480p|360p)\s*$", I),
        new(@"\s*[-|:~/]+\s*(?:lyrics?|letra|topic|youtube|yt|mp3|explicit)\s*$", I),
    };
    /// <summary>
    /// Strips a prefix only when a separator follows it: "HQ - Song" becomes "Song", but a title
    /// that merely starts with "Lyrics" survives.
    /// </summary>
    private static readonly Regex LeadingNoise = new(@"^(?:official\s+(?:music\s+)?(?:video|audio)|lyrics?|\d{2,3}\s?kbps|hd|hq)\s*[-|:~]+\s*", I);

    /// <summary>Junk that is only noise in the middle of a title ("(from ...)" is not, and stays).</summary>
    private static readonly Regex FreeDownload = new(@"\s*\b(?:free\s+download|downloaded\s+(?:from|with)\s+\S+|\d{2,3}\s?kbps)\b\s*", I);

    /// <summary>
    /// Leading track numbers; a bare number needs a separator or a leading
    /// zero, so "50 Cent" stays whole.
    /// </summary>
    private static readonly Regex[] TrackNumber =
    {
        new(@"^\s*(?:track|tr\.?|no\.?|#)\s*\d{1,3}\s*(?:[-–.:)_]\s*|\s+)(?=\S)", I),
        new(@"^\s*[(\[]\d{1,3}[)\]]\s*(?:[-–.:]\s*)?(?=\S)"),
        new(@"^\s*\d{1,2}-\d{1,3}\s*(?:[-–.]\s*|\s+)(?=\S)"),
        // "07. Title", "A1 - Title"; timestamps like "07.48" and "09_99" stay
        new(@"^\s*(?:\d{1,3}|[A-D]\d{1,2})\s*(?:[-–]\s+|\s+[-–]\s*|[.)\]_:]\s*)(?![\d)\]])(?=\S)"),
        new(@"^\s*\d{2,3}-(?=[^\d\s])"), // "003-Artist - Title"
        new(@"^\s*0\d{1,2}\s+(?=\S)"), // "07 Artist - Title": a leading zero marks a track number
    };

    /// <summary>
    /// A separator needs whitespace on both sides, so hyphenated words like "Ik-billa" never split.
    /// It is one or two dash/tilde characters or a spaced bar.
    /// </summary>
    private static readonly Regex Dash = new(@"\s+[-–—~]{1,2}\s+|\s+\|\s+");
    private static readonly Regex VersionWords = new(VersionWordsPattern, I);

    /// <summary>
    /// Anchored whole-word form, used by SplitArtistTitle on the first one or two words of the
    /// right side.
    /// </summary>
    private static readonly Regex VersionWordsWhole = new($@"^(?:{VersionWordsPattern})$", I);
    /// <summary>
    /// Captures the names inside "(feat. X)" or "[ft X]". Whitespace must follow the marker, so
    /// "(ft.X)" is not matched.
    /// </summary>
    private static readonly Regex FeatBracket = new($@"[(\[]\s*{FeatWord}\s+([^)\]]+?)\s*[)\]]", I);
    /// <summary>
    /// Unbracketed "feat. X" in a title. The lazy capture stops before the next bracket, a spaced
    /// dash or bar, or the end, so "Song feat. X (Live)" captures only "X".
    /// </summary>
    private static readonly Regex FeatLoose = new($@"\s+{FeatWord}\s+(.+?)(?=\s*(?:[(\[]|\s[-–|]\s|$))", I);
    /// <summary>
    /// Locates the marker in an artist string; callers cut at Index and at Index+Length to separate
    /// the main artist from the features.
    /// </summary>
    private static readonly Regex FeatArtist = new($@"\s+{FeatWord}\s+", I);
    private static readonly Regex FeatWordAnywhere = new($@"\b{FeatWord}(?!\w)", I);

    /// <summary>HTML entities and %XX in filenames: rippers used to write literal entities</summary>
    private static readonly (string Entity, string Char)[] Entities =
    {
        ("&amp;", "&"), ("&#39;", "'"), ("&#039;", "'"), ("&apos;", "'"),
        ("&quot;", "\""), ("&lt;", "<"), ("&gt;", ">"),
        ("%20", " "), ("%26", "&"), ("%27", "'"),
    };

    /// <summary>A bitrate mark anywhere in the name: "(128k)", "[320kbps]", "128 kbps".</summary>
    private static readonly Regex Bitrate = new(@"[(\[]\s*\d{2,3}\s?k(?:bps|b/s|bit/s|bit)?\s*[)\]]|\b\d{2,3}\s?kbps\b", I);
    /// <summary>The short bracket form (128k)/[128k] at the end of the name.</summary>
    private static readonly Regex ShortBitrate = new(@"[(\[]\s*\d{2,3}\s?k\s*[)\]]\s*$", I);
    /// <summary>Dash-separated title with a pipe tail: "Artist - Song | Official Video"</summary>
    private static readonly Regex PipeTail = new(@"^(.+?\s[-–—]\s.+?)\s\|\s.+$");
    /// <summary>An artist slot may hold several artists: Last.fm and titles use any of these separators.</summary>
    private static readonly Regex ArtistJoin = new(@"\s*(?:,|&|\+|\s(?:x|y|and|with|feat\.?|ft\.?|featuring)\s)\s*", I);

    private static readonly Regex Spaces = new(@"\s+");

    /// <summary>
    /// Lowercase connectors that TitleCase leaves uncapitalised mid-title. "vs." and "feat." carry
    /// their dot because words are compared with their punctuation.
    /// </summary>
    private static readonly HashSet<string> SmallWords = new(StringComparer.Ordinal)
    { "a", "an", "and", "as", "at", "but", "by", "for", "in", "nor", "of", "on",
      "or", "so", "the", "to", "up", "vs", "vs.", "via", "yet", "feat.", "ft." };

    // -------------------------------------------------------- unknown detection

    public static bool IsUnknown(string? s) => s == null || Unknown.Contains(s.Trim().ToLowerInvariant());

    // --------------------------------------------------------------- split per-side signals
    //
    // Which side of a dash holds the artist: only concrete evidence counts,
    // otherwise null and the caller falls back on cross-file hints.

    /// <summary>Normalized artist for cross-source comparison.</summary>
    public static string ArtistKey(string s) => CleanArtist(s).ToLowerInvariant();

    /// <summary>First artist of a possibly multi-artist string, normalized: "A, B x C" → "a".</summary>
    public static string MainArtistKey(string s) => ArtistJoin.Split(ArtistKey(s))[0].Trim();

    /// <summary>Drops a preceding path from a filename: "Folder/track" → "track".</summary>
    private static string AfterLastSlash(string s) => s.Contains('/') ? s[(s.LastIndexOf('/') + 1)..] : s;

    /// <summary>Copy marks must be dead by the time anything else inspects the name.</summary>
    private static Prepared Prepare(RawName raw)
    {
        // The copy mark is found on the file name only, then removed from the file and from a
        // title tag that ends with the same mark. For example, "Song (2).mp3" yields the mark "
        // (2)".
        var copyMark = CopyMark.Match(StripExtension(AfterLastSlash(raw.File))) is { Success: true } cm ? cm.Value : null;
        string Unmark(string s) => copyMark != null && s.EndsWith(copyMark) ? s[..^copyMark.Length] : s;

        var file = Unmark(StripExtension(AfterLastSlash(raw.File)));
        // A title tag counts only if it is neither an unknown placeholder nor a "Track 3"-style
        // title; otherwise the file name is cleaned instead.
        var title = raw.Title is { } t && !IsUnknown(t) && !PlaceholderTitle.IsMatch(t.Trim()) ? Unmark(t) : null;
        // Order matters. StripExtension runs again so a title tag ending in an audio extension
        // loses it too. BasicTidy decodes entities and underscores before RemoveNoise looks at
        // words. The pipe tail and track number go only after noise is gone.
        var tidied = BasicTidy(StripExtension(title ?? file));
        var cleaned = RemoveNoise(tidied);
        // "Artist - Song | Channel" keeps only the part before the bar. A spaced dash must come
        // earlier, so "Song | Channel" is left for SplitArtistTitle, where the bar acts as a
        // separator.
        cleaned = PipeTail.Replace(cleaned, "$1");
        cleaned = StripTrackNumber(cleaned);
        // Tests both the tidied text and the raw file; Clean uses it as the last fallback for
        // choosing title-first order.
        var shortBitrate = ShortBitrate.IsMatch(tidied) || ShortBitrate.IsMatch(file);
        // Any bitrate mark in either the tidied title or the tidied file name makes a guessed
        // order unconfident in Clean.
        var bitrate = Bitrate.IsMatch(tidied + " " + BasicTidy(file));
        return new(cleaned, tidied, shortBitrate, bitrate, title, file);
    }

    /// <summary>
    /// Which side of an untagged "A - B" name holds the artist: true for the
    /// right side (title first), false for the left, null without evidence.
    /// </summary>
    public static bool? OrderSignal(RawName raw, HashSet<string>? knownArtists = null)
    {
        // With a usable artist tag there is no order question, so the answer is null.
        if (!IsUnknown(raw.Artist)) return null;
        var p = Prepare(raw);
        // No dash, an empty side or a version-only right side gives null.
        if (SplitArtistTitle(p.Title) is not { } split) return null;
        var (left, right) = split;
        // Evidence comes only from Signal. A missing knownArtists set becomes an empty one, which
        // makes IsKnown false for both sides.
        return Signal(left, right, p.Tidied, knownArtists ?? new HashSet<string>());
    }

    /// <summary>
    /// Per-side evidence: true means the right side is the artist, false the
    /// left side, null means no evidence.
    /// </summary>
    private static bool? Signal(string left, string right, string tidied, HashSet<string> known)
    {
        // Tests run in a fixed order, and the first one where the two sides differ decides.
        // Example: tidied "Song - Artist - Topic" gives Title "Song - Artist"; no side is known,
        // ChannelLike finds "Artist - Topic" only for the right side, so the result is true.
        bool IsKnown(string s) => known.Count > 0 && (known.Contains(ArtistKey(s)) || known.Contains(MainArtistKey(s)));

        // A side is known if its whole normalised name or its first listed artist is in the set.
        var lk = IsKnown(left);
        var rk = IsKnown(right);
        if (lk != rk) return rk;

        var lc = ChannelLike(left, tidied);
        var rc = ChannelLike(right, tidied);
        if (lc != rc) return rc;

        var lBrack = NamedInBrackets(left, right);
        var rBrack = NamedInBrackets(right, left);
        if (lBrack != rBrack) return lBrack; // a bracket naming the other side makes that side the artist

        var lVer = HasVersionBracket(left);
        var rVer = HasVersionBracket(right);
        if (lVer != rVer) return lVer; // brackets hold versions, not artists

        // Ties on every test, including both sides known, give null, so the caller's fallbacks
        // apply.
        return null;
    }

    /// <summary>
    /// A side carrying a bracket with any version word, such as "Song (Live)", is taken to be the
    /// title.
    /// </summary>
    private static bool HasVersionBracket(string part) => Bracket.Matches(part).Any(m => VersionWords.IsMatch(m.Value));

    /// <summary>
    /// A side that the name marks as a channel: "X - Topic", "X VEVO",
    /// "X Official".
    /// </summary>
    private static bool ChannelLike(string part, string tidied)
    {
        // Sides under two characters are skipped. The side is looked up in tidied, the text before
        // noise removal, because the Title the sides came from may already have lost " - Topic".
        if (part.Length < 2) return false;
        var name = Regex.Escape(part);
        // The marker must be followed by the end, a separator or an opening bracket, so "X
        // Officially" doesn't count. The regex is built on every call.
        return new Regex(name + @"(?:\s*-\s*topic|\s*vevo|\s+(?:official|oficial|officiel|ufficiale))(?=\s*(?:$|[-–|(\[]))", I).IsMatch(tidied);
    }

    /// <summary>
    /// The other side's name inside a bracket of this side: "Song (from X)"
    /// — the bracket names the artist.
    /// </summary>
    private static bool NamedInBrackets(string titleSide, string name)
    {
        var n = name.Trim();
        // Names under three characters are ignored. The name must appear as a whole word inside
        // some bracket of the title side, e.g. "Song (from Film)" against the other side "Film".
        if (n.Length < 3) return false;
        var word = new Regex(@"(?:^|\W)" + Regex.Escape(n) + @"(?:\W|$)", I);
        return Bracket.Matches(titleSide).Any(m => word.IsMatch(m.Value));
    }

    /// <summary>
    /// Main cleaning routine.
    /// </summary>
    /// <param name="hints">
    /// Cross-file evidence — see <see cref="NameHints"/>. Omit to clean one
    /// name in isolation.
    /// </param>
    public static CleanName Clean(RawName raw, NameHints? hints = null)
    {
        // Prepare runs once, then one of two branches runs depending on whether the artist tag is
        // usable, then shared finishing steps. confident starts true and is only ever cleared.
        hints ??= NameHints.None;
        var confident = true;
        var prep = Prepare(raw);
        var file = prep.FileBase;
        var titleTag = prep.TitleTag;

        // --- a tag we can trust is taken directly ------------------------
        var title = prep.Title;
        // CleanArtist strips channel suffixes from the tag; CleanAlbum turns unknown or generic
        // folder names into an empty album.
        var artist = IsUnknown(raw.Artist) ? "" : CleanArtist(raw.Artist!);
        var album = CleanAlbum(raw.Album);

        if (artist.Length > 0)
        {
            title = StripRepeated(title, artist, album);
            title = StripTrackNumber(title);
            var parts = Dash.Split(title);
            // With artist tag "A", title "A - Song" is stripped to "Song" and stays confident. "B
            // - Song" keeps its dash, and "Song" holds no version word, so the result is flagged.
            if (parts.Length > 1 && !VersionWords.IsMatch(string.Join(" ", parts.Skip(1))))
                confident = false; // "Artist" tag but "Artist - Song" file: could be either
        }
        else
        {
            // With no artist tag, the artist must come from one side of the first dash.
            var split = SplitArtistTitle(title);
            if (split != null)
            {
                var (left, right) = split.Value;
                var sig = Signal(left, right, prep.Tidied, hints.KnownArtists);
                // Precedence: per-side evidence, then the cross-file hint, then a short bracket
                // bitrate such as "(128k)", which means title first. Without any of these, the
                // left side is the artist.
                var titleFirst = sig ?? hints.TitleFirst ?? prep.ShortBitrate;
                // Only a guessed order is flagged: title-first chosen without evidence, or any
                // bitrate mark even when left-first is chosen.
                if (sig is null && (titleFirst || prep.Bitrate)) confident = false; // the order is a guess
                var artistSide = titleFirst ? right : left;
                var titleSide = titleFirst ? left : right;
                artist = CleanArtist(artistSide);
                // a feature on the artist side moves to the title, so each
                // artist keeps one bucket
                var feat = FeatArtist.Match(artist);
                if (feat.Success)
                {
                    // "A feat. B" with title side "Song" gives artist "A" and title "Song (feat.
                    // B)". If the title side already has a feat marker, the features are dropped
                    // rather than added twice.
                    var features = artist[(feat.Index + feat.Length)..].Trim();
                    artist = artist[..feat.Index].Trim();
                    title = features.Length > 0 && !FeatWordAnywhere.IsMatch(titleSide)
                        ? titleSide + " (feat. " + features + ")"
                        : titleSide;
                }
                else title = titleSide;
                // A track number can sit at the start of the title side, e.g. "01. Song" from
                // "Artist - 01. Song"; Prepare only stripped the front of the whole name.
                title = StripTrackNumber(title);
                title = StripRepeated(title, artist, album);
                var parts = Dash.Split(title);
                // A second dash left in the title makes the result unconfident unless the tail is
                // a version. For example, "A - B - C" gives title "B - C".
                if (parts.Length > 1 && !VersionWords.IsMatch(string.Join(" ", parts.Skip(1))))
                    confident = false;
            }
            else
            {
                // Without a split, the whole cleaned name is the title and the artist stays empty.
                confident = false;
            }
        }

        (artist, title) = NormalizeFeat(artist, title);
        // FinalTidy runs before Unquote so edge junk can't hide the quotes, and again after it to
        // tidy what unquoting leaves.
        title = FinalTidy(Unquote(FinalTidy(title)));
        artist = FinalTidy(artist);
        album = FinalTidy(album);

        if (!title.Any(char.IsLetterOrDigit))
        {
            // A title with no letter or digit, such as one made only of noise, falls back to the
            // tidied title tag or file name, with the raw file base as a last resort.
            title = FinalTidy(BasicTidy(titleTag ?? file)); // never emit an empty or symbol-only title
            if (title.Length == 0) title = file;
            confident = false;
        }

        // rippers and tag editors alike produce SHOUTED or whispered titles
        var letters = new string(title.Where(char.IsLetter).ToArray());
        // Only titles with more than four letters, all in one case, in a script that has case, are
        // re-cased. "LOVE" (four letters) and caseless scripts keep their form.
        if (letters.Length > 4 && (letters == letters.ToLowerInvariant() || letters == letters.ToUpperInvariant())
            && letters.ToLowerInvariant() != letters.ToUpperInvariant())
        {
            title = TitleCase(title);
            confident = false;
        }

        if (title.Length > 70) confident = false; // probably still junk or two titles merged
        // Noise words that survived cleaning, matched as whole words anywhere, keep the result
        // flagged.
        if (Regex.IsMatch(title, @"\b(?:official|oficial|lyrics?|kbps|video)\b", I)) confident = false;
        if (title.Contains('_') || title.Contains('@')) confident = false;

        return new CleanName(title, artist, album, confident);
    }

    public static string StripExtension(string s) => AudioExt.Replace(s.Trim(), "");

    /// <summary>Decodes entities and escapes; underscores and dot-joined words become spaces.</summary>
    private static string BasicTidy(string s)
    {
        var t = s;
        // Entities are replaced case-insensitively in table order, and a "$" in the replacement is
        // doubled so it is taken literally. "&amp;" comes first, so "&amp;#39;" decodes in two
        // steps to an apostrophe.
        foreach (var (entity, ch) in Entities)
            t = Regex.Replace(t, Regex.Escape(entity), ch.Replace("$", "$$"), I);
        // spaced bare underscore → pipe ("Song _ Channel"); the rest are word gaps
        t = Regex.Replace(t, @"\s_\s", " | ");
        // After the spaced case, each remaining underscore becomes a space: "My_Song" becomes "My
        // Song".
        if (t.Contains('_')) t = t.Replace('_', ' ');
        // Dots become spaces only in a name with no spaces and at least two dots, so "Mr. Song"
        // and "Song v1.2" keep theirs.
        if (!t.Contains(' ') && t.Count(c => c == '.') >= 2) t = t.Replace('.', ' '); // "Ik-billa.Full.Song"
        return Spaces.Replace(t, " ").Trim();
    }

    /// <summary>Removes every piece of scene noise that is not part of the song itself.</summary>
    /// <remarks>
    /// Decoration sits at the edges: a bracket whose whole content is noise
    /// ("(Official Video)", "[HD 1080p]"), site marks, trailing noise words,
    /// or bitrate marks in the middle.
    /// Version words ("Live", "Remastered", "Remix") are never noise. Looping
    /// until stable is what lets "(Remix) (Official Video)" fall apart into
    /// its real parts.
    /// </remarks>
    public static string RemoveNoise(string input)
    {
        var s = input;
        // Each pass repeats the same steps and stops once a pass changes nothing; six passes bound
        // the work. "Song (Live [HD])" loses "[HD]" in the first pass and is tidied to "Song
        // (Live)"; the second pass finds nothing and stops.
        const int maxPasses = 6;
        for (var pass = 0; pass < maxPasses; pass++)
        {
            var before = s;
            s = Bracket.Replace(s, m =>
            {
                // Only one group of a match is non-empty, because each group belongs to one
                // bracket style.
                var inner = Enumerable.Range(1, m.Groups.Count - 1)
                    .Select(g => m.Groups[g].Value).FirstOrDefault(v => v.Length > 0) ?? "";
                if (IsNoise(inner)) return " ";
                // Content that is neither noise nor holds a site is kept verbatim. A site in a
                // bracket of up to three words is a download mark and goes; longer content stays.
                if (!Site.IsMatch(inner)) return m.Value;
                // a short bracket holding a site is a download mark
                return Spaces.Split(inner.Trim()).Length <= 3 ? " " : m.Value;
            });

            // Site marks become " - " so the text on either side stays separated. FinalTidy below
            // removes a separator left at an edge or doubled, e.g. "A - <site> - B" becomes "A -
            // B".
            s = SiteWithSeparator.Replace(s, " - ");
            s = FreeDownload.Replace(s, " ");
            s = LeadingNoise.Replace(s, "");
            foreach (var re in TrailingNoise) s = re.Replace(s, "");

            // Tidying every pass makes the stability check compare normalised text.
            s = FinalTidy(Spaces.Replace(s, " "));
            if (s == before) break;
        }
        return s;
    }

    /// <summary>
    /// True when a bracket/paren chunk is decoration rather than part of the
    /// title: a video id, a production credit, a bitrate, or words that are
    /// all filler with at least one strong noise word. "(Remix)" alone is
    /// never noise: it names the version.
    /// </summary>
    private static bool IsNoise(string inner)
    {
        // a bracketed video id: "[dQw4w9WgXcQ]"
        if (YouTubeId.IsMatch(inner.Trim())) return true;

        // Lowercased once for all set lookups; a blank bracket counts as noise.
        var v = inner.Trim().ToLowerInvariant();
        if (v.Length == 0) return true;

        // "Prod. by X" / "prod. beats": production credits never title a song
        // and can hold many words
        if (Regex.IsMatch(v, @"^prod(?:uced)?(?:\.\s*|\s+)(?:by\s+)?\S.*$")) return true;
        // A bare bitrate such as "320k" or "128 kbps".
        if (Regex.IsMatch(v, @"^\d{2,3}\s?k(?:bps|b/s|bit/s|bit)?$")) return true;

        // Words are split on spaces and commas. Each is checked with edge dots, "!", ":" and "-"
        // trimmed, and also as written. "(HD 1080p, 2019)" is noise: two strong words and a year.
        // "(Live 2019)" is not, because "live" is a content word.
        var words = Regex.Split(v, @"[\s,]+").Where(w => w.Length > 0);
        var hasStrong = false;
        foreach (var word in words)
        {
            var w = word.Trim('.', '!', ':', '-');
            if (StrongNoise.Contains(w) || StrongNoise.Contains(word)) hasStrong = true;
            else if (Regex.IsMatch(w, @"^\d{2,3}kbps$") || Regex.IsMatch(w, @"^\d{3,4}p$")) hasStrong = true;
            else if (WeakNoise.Contains(w) || w.Length == 0 || Regex.IsMatch(w, @"^(?:19|20)\d\d$")) continue; // filler or a year is decoration
            else return false; // a content word makes this part of the title
        }
        // Filler alone, such as "(The Music)", has no strong word and is kept as title.
        return hasStrong;
    }

    /// <summary>Leading track numbers in all common styles ("01 - ", "1.", "01 – ", "(01) ").</summary>
    private static string StripTrackNumber(string s)
    {
        // Patterns are tried in order, and the first one whose match leaves a letter after it
        // wins; other matches are skipped. "01 - 1999" keeps its number because every match would
        // leave only digits. One number is removed per call.
        foreach (var re in TrackNumber)
        {
            var m = re.Match(s);
            if (m.Success && s[(m.Index + m.Length)..].Any(char.IsLetter)) return s[(m.Index + m.Length)..].Trim();
        }
        return s;
    }

    /// <summary>
    /// Splits at the earliest separator that leaves text on both sides.
    /// A version descriptor on the right side ("Madhubala - Live",
    /// "Song - Remix") is not an artist.
    /// </summary>
    private static (string Left, string Right)? SplitArtistTitle(string s)
    {
        // Only the first separator splits; later ones stay inside the right side.
        var m = Dash.Match(s);
        if (!m.Success) return null;

        var left = s[..m.Index].Trim();
        var right = s[(m.Index + m.Length)..].Trim();
        if (left.Length == 0 || right.Length == 0) return null;
        if (!left.Any(char.IsLetter)) return null; // a number alone is no artist

        // The right side is only a version tail when it starts with a version word (or a year then
        // one), has at most four words, and this is the only separator. "Song - Live Acoustic" is
        // not split.
        var rightWords = Spaces.Split(right.Trim());
        // a year on the right side ("Hello - 2015 Remastered") is part of the title
        if ((VersionWordsWhole.IsMatch(rightWords[0]) || (rightWords.Length > 1 && Regex.IsMatch(rightWords[0], @"^(?:19|20)\d\d$") && VersionWordsWhole.IsMatch(rightWords[1])))
            && VersionWords.IsMatch(Bracket.Replace(right, " ")) && Dash.Matches(s).Count == 1 && rightWords.Length <= 4)
        {
            return null;
        }

        return (left, right);
    }

    /// <summary>
    /// Removes an artist name the title echoes: the clean-start "(Feat) Artist -"
    /// form, the leading copy, and the safe "- Artist" / "| Artist" and
    /// " by Artist" tails. Album only ever loses a trailing copy of itself.
    /// </summary>
    private static string StripRepeated(string input, string artist, string album)
    {
        var s = input;

        // Names to strip: the artist, the main artist before any feature, and the album unless the
        // whole title equals it. Names under two characters are dropped.
        var names = new List<string> { artist };
        var mainArtist = FeatArtist.Split(artist)[0].Trim(); // "A" when the artist is "A feat. B"
        if (mainArtist != artist) names.Add(mainArtist);
        if (album.Length > 0 && !album.Equals(s, StringComparison.OrdinalIgnoreCase))
            names.Add(album);
        names = names.Where(n => n.Length >= 2).ToList();

        // Up to three passes, each trying every name and then a track number; it stops early once
        // a pass changes nothing. With artist "A", "A - Song - A" loses the lead and the tail in
        // one pass and becomes "Song".
        for (var pass = 0; pass < 3; pass++)
        {
            var before = s;
            foreach (var name in names)
            {
                var n = Regex.Escape(name);

                // The lead form needs a separator after the name and may include a feature: "A ft
                // B - Song" matches "A ft B - ". The tail and trailBy forms only remove a copy at
                // the very end.
                var lead = new Regex(@"^" + n + @"(?:\s+" + FeatWord + @"\s+[^-–|]+?)?\s*(?:[-–—~|:]+)\s*", I);
                var tail = new Regex(@"\s*(?:[-–—~|]+)\s*" + n + @"\s*$", I);
                var trailBy = new Regex(@"\s+by\s+" + n + @"\s*$", I);

                // "Alan Walker feat Iselin Solheim - Unstoppable" → keeps the feature, drops the separator
                var mLead = lead.Match(s);
                // The lead is removed only when text would remain, so a title that is nothing but
                // the name and a separator is kept.
                if (mLead.Success && s.Length > mLead.Value.Length)
                {
                    var featureMatch = new Regex(@"\s+" + FeatWord + @"\s+([^-–|]+?)\s*$", I)
                        .Match(mLead.Value.TrimEnd(' ', '-', '–', '—', '~', '|', ':'));
                    s = s[mLead.Value.Length..]; // strip just the leading "ARTIST ft FEATURE" without the separator
                    // The captured feature is re-added as "(feat. X)" unless the remaining title
                    // already has a bracketed or loose feat marker.
                    if (featureMatch.Success && !FeatBracket.IsMatch(s) && !FeatLoose.IsMatch(s))
                    {
                        s = s + " (feat. " + featureMatch.Groups[1].Value.Trim() + ")";
                    }
                }

                s = trailBy.Replace(tail.Replace(s, ""), "");
            }

            s = StripTrackNumber(s.Trim());
            if (s == before) break;
        }
        return s;
    }

    /// <summary>Normalizes collaboration markers to "(feat. X)" / "feat. X".</summary>
    private static (string Artist, string Title) NormalizeFeat(string artistIn, string titleIn)
    {
        var t = titleIn;
        var a = artistIn;

        // Bracketed markers are normalised first, so "Song [ft X]" becomes "Song (feat. X)". Loose
        // markers are converted only when no "(feat. " exists yet, so a loose marker isn't
        // converted alongside a bracketed one.
        t = FeatBracket.Replace(t, m => "(feat. " + m.Groups[1].Value.Trim() + ")");
        if (!t.Contains("(feat. "))
            t = FeatLoose.Replace(t, m => " (feat. " + m.Groups[1].Value.Trim() + ")");

        var featMatch = FeatArtist.Match(a);
        // An artist "A ft B" becomes "A feat. B", or just "A" when the title already holds "(feat.
        // B)" ignoring case.
        if (featMatch.Success)
        {
            var main = a[..featMatch.Index].Trim();
            var features = a[(featMatch.Index + featMatch.Length)..].Trim().Trim('(', ')', '[', ']');
            a = main + " feat. " + features;

            // already present in the title as feat.: drop it from the artist instead
            if (features.Length > 0 && t.Contains("(feat. " + features + ")", StringComparison.OrdinalIgnoreCase))
                a = main;
        }

        // FeatArtist needs whitespace right before the marker, so "A (feat. B)" reaches this line
        // unchanged and loses its parentheses here, becoming "A feat. B".
        a = Regex.Replace(a, @"\(\s*feat\.\s+(.+?)\)", "feat. $1");
        return (a, t);
    }

    /// <summary>Cleans an artist tag ("X - Topic", "X official", "X VEVO").</summary>
    private static string CleanArtist(string s)
    {
        var t = BasicTidy(s);
        // Suffixes come off the tidied tag in order: " - Topic", then a glued or spaced "VEVO",
        // then a spaced "Official" with an optional "Channel", then a case-sensitive "Official"
        // glued after a lowercase letter. The lookbehinds keep a tag that is only "VEVO" or
        // "Official".
        t = Regex.Replace(t, @"\s*-\s*topic\s*$", "", I);
        t = Regex.Replace(t, @"(?<=\S)\s*vevo\s*$", "", I);
        t = Regex.Replace(t, @"(?<=\S)\s+(?:official|oficial|officiel|ufficiale)(?:\s+channel)?\s*$", "", I);
        t = Regex.Replace(t, @"(?<=[a-z])(?:Official|Oficial)$", ""); // "NameOfficial"
        // RemoveNoise then clears noise brackets, site marks and trailing noise words from the
        // artist.
        return FinalTidy(RemoveNoise(t));
    }

    /// <summary>Cleans an album tag, dropping generic folder names.</summary>
    private static string CleanAlbum(string? s)
    {
        if (IsUnknown(s)) return "";
        var basicTidied = BasicTidy(s!);
        // Generic folder names are checked before and after noise removal, since removing noise
        // can expose one.
        if (IsGenericFolder(basicTidied)) return "";
        var t = FinalTidy(RemoveNoise(basicTidied));
        // removing noise can uncover a folder name ("Music (Official)")
        return GenericAlbums.Contains(t.ToLowerInvariant()) || IsGenericFolder(t) ? "" : t;
    }

    /// <summary>"Audios", "Audios (1)", "download" and storage paths are folders, not albums</summary>
    private static bool IsGenericFolder(string s)
    {
        // Lowercases and drops one trailing "(n)" counter of any length: "Audios (12)" becomes
        // "audios".
        var t = Regex.Replace(s.ToLowerInvariant(), @"\s*\(\d+\)$", "").Trim();
        return GenericAlbums.Contains(t);
    }

    /// <summary>Removes quotes that wrap the whole string, or only the part before a bracket.</summary>
    private static string Unquote(string s)
    {
        var pairs = new[] { ('"', '"'), ('\'', '\''), ('“', '”'), ('‘', '’'), ('«', '»') };
        foreach (var (a, b) in pairs)
        {
            // Outer quotes go only when the quote characters appear exactly twice in all, counting
            // both sides of a distinct pair. A title like "A" and "B" in quotes keeps them.
            if (s.Length > 2 && s[0] == a && s[^1] == b
                && s.Count(c => c == a) + (a == b ? 0 : s.Count(c => c == b)) == 2)
            {
                return s[1..^1].Trim();
            }
        }
        // quoted title followed by a bracket: "\"Song\" (Live)"
        var m = Regex.Match(s, "^\"([^\"]+)\"(\\s*\\(.*\\))?$");
        // Straight double quotes only: "\"Song\" (Live)" becomes "Song (Live)", with group 2
        // keeping the space before the bracket.
        return m.Success ? m.Groups[1].Value + m.Groups[2].Value : s;
    }

    /// <summary>Title-cases a string, preserving small connector words in the middle.</summary>
    public static string TitleCase(string s)
    {
        // Lowercases everything first and splits on single spaces. Words with a digit stay
        // lowercased, so "3AM" becomes "3am".
        var words = s.ToLowerInvariant().Split(' ');
        for (var i = 0; i < words.Length; i++)
        {
            var w = words[i];
            if (w.Length == 0 || w.Any(char.IsDigit)) continue; // mixed words like 'mar2b', '3am'
            var firstLetter = 0;
            while (firstLetter < w.Length && !char.IsLetter(w[firstLetter])) firstLetter++;
            if (firstLetter == w.Length) continue;
            // The first letter after leading punctuation is capitalised, so "(live)" becomes
            // "(Live)". Small words stay lower except as the first or last word or when
            // punctuation comes before them.
            if (i != 0 && i != words.Length - 1 && firstLetter == 0 && SmallWords.Contains(w)) continue;

            var chars = w.ToCharArray();
            chars[firstLetter] = char.ToUpperInvariant(chars[firstLetter]);

            // hyphenated words: State-Of-The-Art
            for (var k = firstLetter + 1; k < chars.Length - 1; k++)
            {
                // The loop stops one short of the end, so k+1 stays in range; a hyphen at the very
                // end is left alone.
                if (chars[k] == '-' && char.IsLetter(chars[k + 1]))
                    chars[k + 1] = char.ToUpperInvariant(chars[k + 1]);
            }
            words[i] = new string(chars);
        }
        return string.Join(' ', words);
    }

    /// <summary>Final pass: empty brackets, dangling separators, trimmed spaces, punctuation at edges.</summary>
    public static string FinalTidy(string s)
    {
        // Empty brackets left by noise removal become spaces first, so the following steps treat
        // them as gaps.
        var t = Regex.Replace(s, @"\(\s*\)|\[\s*\]|\{\s*\}|【\s*】", " ");
        t = Spaces.Replace(t, " ").Trim();
        // Removes the space before ",", ")" and "]" and after "(" and "[".
        t = Regex.Replace(Regex.Replace(t, @"\s+([,)\]])", "$1"), @"([(\[])\s+", "$1");
        // Edge junk is trimmed together with whitespace: "- Song |" becomes "Song".
        t = TrimWhere(t, c => char.IsWhiteSpace(c) || EdgeJunk.Contains(c));
        // leading dots go; dots inside and at the end are the title's own punctuation
        t = t.TrimStart('.', ' ');

        // dangling separators left when noise was cut from "A - B - C" style titles
        return Regex.Replace(t, @"(\s[-–|~]\s)(?:[-–|~]\s)+", "$1").Trim();
    }

    private static string TrimWhere(string s, Func<char, bool> junk)
    {
        // Scans inward from both ends; a string made only of junk yields an empty string.
        var start = 0;
        var end = s.Length;
        while (start < end && junk(s[start])) start++;
        while (end > start && junk(s[end - 1])) end--;
        return s[start..end];
    }

    /// <summary>
    /// Characters FinalTidy strips from both ends. "." is not among them; only leading dots are
    /// removed, separately.
    /// </summary>
    private const string EdgeJunk = "-–—|~:_/,;•·";

    /// <summary>
    /// Title is the fully cleaned text used for splitting. Tidied is the text before noise removal
    /// that ChannelLike searches. TitleTag is null when the tag was unusable. FileBase is the file
    /// name without folder, extension or copy mark.
    /// </summary>
    private sealed record Prepared(string Title, string Tidied, bool ShortBitrate, bool Bitrate, string? TitleTag, string FileBase);
}
