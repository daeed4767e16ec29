namespace VidPull;

// a song's file name and tags as found, before NameCleaner tidies them.
internal record RawName(string File, string? Title, string? Artist, string? Album);
