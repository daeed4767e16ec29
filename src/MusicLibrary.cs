/*
 * Finds audio files under a folder, reads their tags into Song records, and drives two jobs over
 * that list. Tidying first plans cleaned titles, artists, albums and file names using hints drawn
 * from the whole list, then applies them while writing a JSON undo log into the app's undo folder;
 * undo replays the newest log backwards. Duplicate finding groups byte-identical files by size and
 * SHA-256, then groups remaining files by a cleaned artist/title key and similar length. It merges
 * overlapping sets and picks one copy to keep in each group. Recycle sends unwanted copies to the
 * Recycle Bin.
 */
using System.Security.Cryptography;
using ATL;
using Microsoft.VisualBasic.FileIO;

namespace VidPull;

/// <summary>
/// Reads music files off the computer and tidies them up.
/// </summary>
internal static class MusicLibrary
{
    static MusicLibrary() => Settings.UseFileNameWhenNoTitle = false; // a nameless file is nameless, that's said below

    /// <summary>
    /// Matched against Path.GetExtension, so the dot is part of each entry and ".MP3" matches too.
    /// </summary>
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".mp3", ".m4a", ".aac", ".flac", ".ogg", ".oga", ".opus", ".wav", ".wma", ".aiff", ".aif" };

    private static string UndoFolder => Path.Combine(Tools.Folder, "undo");

    /// <summary>
    /// Walks every subfolder, skipping ones it can't open rather than throwing, and keeps only
    /// files whose extension is in AudioExtensions.
    /// </summary>
    public static List<string> Find(string folder) => Directory
        .EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
        .Where(f => AudioExtensions.Contains(Path.GetExtension(f)))
        .ToList();

    public static Song Read(string path)
    {
        var tags = new Track(path);
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Lossless is decided by extension for FLAC, WAV and AIFF; other containers such as .m4a
        // count as lossless only when ATL reports an ALAC codec.
        var lossless = ext is ".flac" or ".wav" or ".aiff" or ".aif"
            ? true
            : (tags.AudioFormat?.Name ?? "").Contains("ALAC", StringComparison.OrdinalIgnoreCase);
        // Blank tags become null, and duration is stored in seconds, so 215300 ms becomes 215.3.
        return new Song(path, Blank(tags.Title), Blank(tags.Artist), Blank(tags.Album),
            tags.DurationMs / 1000d, tags.Bitrate, lossless,
            tags.EmbeddedPictures.Count > 0, new FileInfo(path).Length);
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // ----- Tidy the names -----

    /// <summary>What tidying would do, track by track, knowing what the whole folder holds.</summary>
    public static List<TidyChange> PlanTidy(List<Song> songs, bool rename)
    {
        // Artist keys from every song with a known artist, so one track's name can be checked
        // against artists seen anywhere in the list.
        var known = songs.Where(s => !NameCleaner.IsUnknown(s.Artist)).Select(s => NameCleaner.ArtistKey(s.Artist)).ToHashSet();
        var order = songs.GroupBy(s => Path.GetDirectoryName(s.Path)!).ToDictionary(g => g.Key, g => // one whole album or none of it
        {
            // Each file votes true, false or no opinion; the folder takes the majority, so votes
            // true, true, false, null give true, and a tie gives null.
            var votes = g.Select(s => NameCleaner.OrderSignal(Raw(s), known)).ToList();
            var a = votes.Count(v => v is true);
            var b = votes.Count(v => v is false);
            return a > b ? true : b > a ? false : (bool?)null;
        });
        var changes = new List<TidyChange>();
        foreach (var song in songs)
        {
            var dir = Path.GetDirectoryName(song.Path)!;
            var clean = NameCleaner.Clean(Raw(song), new NameHints(known, order[dir]));
            string? rewrite = null;
            // A rename is only planned when there is a title, giving "Artist - Title" plus the old
            // extension, or just the title when the artist is empty.
            if (rename && clean.Title.Length > 0)
            {
                var name = PlaylistImport.SafeName(clean.Artist.Length > 0 ? $"{clean.Artist} - {clean.Title}" : clean.Title) + Path.GetExtension(song.Path);
                var target = Path.Combine(dir, name);
                // The target is dropped when it already exists or differs from the current path
                // only by letter case, so a case-only rename is never planned.
                if (!string.Equals(target, song.Path, StringComparison.OrdinalIgnoreCase) && !File.Exists(target)) rewrite = target;
            }
            var change = new TidyChange(song, clean, rewrite);
            // Songs with nothing to change are left out, so an empty list means nothing needs
            // tidying.
            if (change.TagsChange || rewrite != null) changes.Add(change);
        }
        return changes;
    }

    private static RawName Raw(Song s) => new(Path.GetFileName(s.Path), s.Title, s.Artist, s.Album);

    /// <summary>Tags first, then the file, and every step is logged as soon as it's done so nothing is lost if the app is closed in the middle of it.</summary>
    public static int ApplyTidy(List<TidyChange> changes, Action<int> progress)
    {
        Directory.CreateDirectory(UndoFolder);
        // One log per batch, named by local time so that newer batches sort after older ones by
        // file name.
        var log = Path.Combine(UndoFolder, $"tidy-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        var done = new List<UndoEntry>();
        // The whole list so far is rewritten after each logged change, so the log on disk always
        // matches what has been done.
        void Log(UndoEntry entry) { done.Add(entry); File.WriteAllText(log, System.Text.Json.JsonSerializer.Serialize(done)); }
        var failed = 0;
        for (var i = 0; i < changes.Count; i++)
        {
            var c = changes[i];
            try
            {
                // The entry keeps the old path and old tags before anything is written, which is
                // what undo restores.
                var entry = new UndoEntry(c.Song.Path, c.NewPath, c.Song.Title, c.Song.Artist, c.Song.Album);
                if (c.TagsChange)
                {
                    var tags = new Track(c.Song.Path) // only these are being written, so only these are touched
                    { Title = c.Clean.Title, Artist = c.Clean.Artist, Album = c.Clean.Album };
                    if (!tags.Save()) throw new IOException("Couldn't write the tags.");
                    // Logged as soon as the tags are written, so undo can put them back even if
                    // the move below fails; undo moves a file back only when it is at its new path.
                    Log(entry);
                }
                if (c.NewPath != null) File.Move(c.Song.Path, c.NewPath);
                if (!c.TagsChange) Log(entry);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                // A failed change is counted, and logged only if its tags were already written,
                // and the batch goes on with the next one.
                failed++;
            }
            progress(i + 1);
        }
        // A log holding nothing would make CanUndo true with nothing to put back, so it is
        // removed.
        if (done.Count == 0) { try { File.Delete(log); } catch (IOException) { } } // nothing happened, nothing to undo
        return failed;
    }

    public static bool CanUndo => Directory.Exists(UndoFolder) && Directory.EnumerateFiles(UndoFolder, "tidy-*.json").Any();

    /// <summary>Puts back the last batch of tidying, or returns 0 if there isn't one.</summary>
    public static int UndoLastTidy()
    {
        // The yyyyMMdd-HHmmss stamp sorts by string the same as by time, so the greatest name is
        // the newest batch.
        var log = Directory.EnumerateFiles(UndoFolder, "tidy-*.json").OrderByDescending(f => f).FirstOrDefault();
        if (log == null) return 0;
        var done = System.Text.Json.JsonSerializer.Deserialize<List<UndoEntry>>(File.ReadAllText(log)) ?? [];
        var back = 0;
        var left = new List<UndoEntry>();
        foreach (var c in ((IEnumerable<UndoEntry>)done).Reverse()) // last change first, in case a file was moved about within the batch
        {
            try
            {
                // The file is moved back only when it is still at its new path and nothing has
                // taken the old one.
                if (c.NewPath is { } moved && File.Exists(moved) && !File.Exists(c.OldPath)) File.Move(moved, c.OldPath);
                if (!File.Exists(c.OldPath)) continue;
                // Null tags from before the tidy are written back as empty strings.
                var tags = new Track(c.OldPath) { Title = c.Title ?? "", Artist = c.Artist ?? "", Album = c.Album ?? "" };
                // The return value counts entries whose tags were saved, not files moved.
                if (!tags.Save()) throw new IOException("Couldn't write the tags.");
                back++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) { left.Insert(0, c); }
        }
        // Renaming the log out of the tidy-*.json pattern means the next undo reaches the batch
        // before it; entries that failed stay in it, in their order, for the next undo to retry.
        if (left.Count > 0) File.WriteAllText(log, System.Text.Json.JsonSerializer.Serialize(left));
        else File.Move(log, log + ".undone", true);
        return back;
    }

    // ----- The same songs in different files -----

    /// <summary>Duplicate copies that are the same recording: byte-identical ones, and copies of one song.</summary>
    public static List<DuplicateGroup> FindDuplicates(List<Song> songs, Action<string> progress, CancellationToken ct)
    {
        var sets = new List<(List<Song> Files, bool Identical)>();
        var extraCopies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. Byte-identical copies, whatever they're called: two files can't have the same bytes
        //    unless they're the same size, so hashing starts where more than one file is even possible.
        var byBytes = songs.GroupBy(s => s.Bytes).Where(g => g.Count() > 1).ToList();
        var checkedCount = 0;
        // Only files sharing a size with another file are hashed, and this is how many that is,
        // for the progress text.
        var toCheck = byBytes.Sum(g => g.Count());
        foreach (var same in byBytes)
        {
            // The hash is the grouping key, so every candidate is read in full and cancellation is
            // checked once per file.
            foreach (var set in same
                .GroupBy(s => { ct.ThrowIfCancellationRequested(); progress($"Comparing files… {++checkedCount} of {toCheck}"); return Hash(s.Path); })
                .Where(g => g.Count() > 1))
            {
                var files = set.ToList();
                var keep = Best(files);
                sets.Add((files, true));
                // Every copy but the best one is recorded so step 2 ignores it and a
                // byte-identical extra is not grouped a second time.
                foreach (var extra in files.Where(s => s != keep)) extraCopies.Add(extra.Path);
            }
        }

        // 2. The same *song* under more than one name. Same artist, same title inside three seconds
        //    of each other: what's left here only differs by bitrate or by how it was tagged.
        progress("Looking for the same songs in different files…");
        foreach (var same in songs.Where(s => !extraCopies.Contains(s.Path))
            .Select(s => (Song: s, Key: SongKey(s)))
            .Where(x => x.Key != null)
            .GroupBy(x => x.Key!)
            .Where(g => g.Count() > 1))
        {
            ct.ThrowIfCancellationRequested();
            var candidates = same.Select(x => x.Song).OrderBy(s => s.Seconds).ToList();
            var cluster = new List<Song> { candidates[0] };
            foreach (var song in candidates.Skip(1))
            {
                // The gap is measured from the last song added, so 200, 202.5 and 205 s form one
                // cluster even though the ends are 5 s apart, while 210 s starts a new one.
                if (song.Seconds - cluster[^1].Seconds <= 3) cluster.Add(song); // so a copy's track 2 of an album stays out
                else
                {
                    KeepIfDuplicates(cluster);
                    cluster = [song];
                }
            }
            KeepIfDuplicates(cluster);
        }

        return Merge(sets);

        void KeepIfDuplicates(List<Song> cluster)
        {
            if (cluster.Count > 1) sets.Add((cluster.ToList(), false));
        }
    }

    // These sets can overlap: the copy kept from a set of identical files can turn up again among
    // the copies of the same song. Sets that share a file are put together into one group each.
    private static List<DuplicateGroup> Merge(List<(List<Song> Files, bool Identical)> sets)
    {
        var parent = Enumerable.Range(0, sets.Count).ToArray();
        // Find uses path halving: each step points a node at its grandparent, so later lookups are
        // shorter.
        int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        var owner = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < sets.Count; i++)
        {
            foreach (var song in sets[i].Files)
            {
                // A path already owned by an earlier set joins the two sets, so identical set {A,
                // B} and song set {A, C} become one group.
                if (owner.TryGetValue(song.Path, out var j)) parent[Find(i)] = Find(j);
                else owner[song.Path] = i;
            }
        }
        return Enumerable.Range(0, sets.Count).GroupBy(Find).Select(g =>
        {
            // Paths are compared case-insensitively, so a file appearing in both joined sets is
            // listed once.
            var files = g.SelectMany(i => sets[i].Files).DistinctBy(s => s.Path.ToLowerInvariant()).ToList();
            // Only files that came from byte-identical sets are marked identical, even within a
            // merged group.
            var identical = g.Where(i => sets[i].Identical).SelectMany(i => sets[i].Files).Select(s => s.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return new DuplicateGroup(files, Best(files), identical);
        }).ToList();
    }

    /// <summary>Artist and title as the tidy view would have them written, or null when either is missing.</summary>
    private static string? SongKey(Song s)
    {
        // Null hints are passed, so the key depends only on this song's own tags and file name,
        // not on the rest of the folder.
        var clean = NameCleaner.Clean(Raw(s), null);
        var artist = NameCleaner.MainArtistKey(clean.Artist);
        if (artist.Length == 0 || clean.Title.Length == 0) return null;
        // A "(feat. …)" in the title doesn't make it a different song.
        var title = System.Text.RegularExpressions.Regex.Replace(clean.Title.ToLowerInvariant(), @"\s*\(feat\.[^)]*\)", "");
        // Runs of anything but letters, digits, parentheses and brackets become one space, so
        // "Hey-Ya!" and "Hey Ya" both give "hey ya".
        title = System.Text.RegularExpressions.Regex.Replace(title, @"[^\p{L}\p{N}()\[\]]+", " ").Trim();
        // The NUL character separates artist and title, so artist "ab" with title "c" can't match
        // artist "a" with title "bc".
        return $"{artist}\0{title}";
    }

    /// <summary>Lossless over lossy, then the higher bitrate, then one with artwork, then one with both title and artist, then the shorter path.</summary>
    private static Song Best(List<Song> list) => list
        .OrderByDescending(s => s.Lossless).ThenByDescending(s => s.Bitrate)
        .ThenByDescending(s => s.HasCover).ThenByDescending(s => s.Title != null && s.Artist != null)
        .ThenBy(s => s.Path.Length).First();

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // Streams the file through SHA-256 and returns the hash as uppercase hex, used only to
        // compare files.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>Into the Recycle Bin, where it can still be got back. Returns whether it went.</summary>
    public static bool Recycle(string path)
    {
        try
        {
            // OnlyErrorDialogs shows Windows' dialog only when something goes wrong; the
            // exceptions caught below turn a refused or cancelled delete into false.
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            return false;
        }
    }
}
