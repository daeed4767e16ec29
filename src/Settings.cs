/*
 * The user's choices, kept as a small JSON file in the app's data folder. A missing or unreadable
 * file gives the defaults.
 */
using System.Text.Json;

namespace VidPull;

class Settings
{
    /// <summary>Set by MusicLibrary; nothing reads it yet.</summary>
    public static bool UseFileNameWhenNoTitle { get; set; }

    /// <summary>The index of the chosen entry in Format.All.</summary>
    public int Format { get; set; }
    public bool Playlist { get; set; }
    public string SaveFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    public bool InstallOfferDeclined { get; set; }
    public DateTime LastUpdateCheck { get; set; }

    static string File => Path.Combine(Tools.Folder, "settings.json");

    public static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(System.IO.File.ReadAllText(File)) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Tools.Folder);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
