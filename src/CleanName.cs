namespace VidPull;

// the result of stripping promo tags from a video title. Sure tells whether the split is certain.
internal record CleanName(string Title, string Artist, string? Album, bool Sure);
