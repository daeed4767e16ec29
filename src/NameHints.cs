/*
 * Carries per-channel hints for splitting names, with None as empty defaults.
 */
namespace VidPull;

// per-channel knowledge that helps split a noisy video name into artist + title.
internal record NameHints(HashSet<string> KnownArtists, bool? TitleFirst)
{
    /// <summary>
    /// One shared instance: adding to its artist set changes it wherever None is used.
    /// </summary>
    public static readonly NameHints None = new(new HashSet<string>(), null);
}
