using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace VidPull;

/// <summary>
/// Free: 4 video downloads + 1 playlist a day. Licensed: unlimited.
/// </summary>
internal static class License
{
    public const int FreeVideosPerDay = 4;
    public const int FreePlaylistsPerDay = 1;

    public const string BuyUrl = "https://shop.example/apps/vidpull/#buy";
    static readonly string Api = Environment.GetEnvironmentVariable("VIDPULL_API")
        ?? "https://api.shop.example/vidpull";

    /// <summary>Tests get their own registry key, so run them and you can't touch your real quota.</summary>
    static readonly string RegistryPath = Environment.GetEnvironmentVariable("VIDPULL_TEST") == "1"
        ? @"Software\VidPull-Test" : @"Software\VidPull";

    static string LicenseFile => Path.Combine(Tools.Folder, "license.json");
    static string UsageFile => Path.Combine(Tools.Folder, "usage.dat");

    public static string? Key { get; private set; }

    public static bool Licensed => Key is not null;

    record Saved(string Key, string Machine, DateTime Checked);

    public static readonly string Machine = MakeMachineId();

    /// <summary>The raw Windows MachineGuid. It leaves here as a hash: it only needs to be stable.</summary>
    static string MakeMachineId()
    {
        string? raw = null;
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            raw = root?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }

        raw ??= Environment.MachineName + Environment.UserName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("vidpull:" + raw));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static void Load()
    {
        try
        {
            // The key travels with the PC it activated on. Copy license.json to another machine and it stays a free copy.
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(LicenseFile));
            if (saved?.Key is not null && saved.Machine == Machine) Key = saved.Key;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    public static event Action? Changed;

    static void Save(string key)
    {
        Directory.CreateDirectory(Tools.Folder);
        File.WriteAllText(LicenseFile, JsonSerializer.Serialize(new Saved(key, Machine, DateTime.UtcNow)));
        Key = key;
        Changed?.Invoke();
    }

    static void Drop()
    {
        try { File.Delete(LicenseFile); } catch (IOException) { }
        Key = null;
        Changed?.Invoke();
    }

    /// <returns>An error to show, or null when the key is good.</returns>
    public static async Task<string?> Activate(string typed)
    {
        var key = (typed ?? "").Trim();
        if (key.Length == 0) return "Paste your license key first.";

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var response = await Post(http, key);

            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadFromJsonAsync<JsonElement>();
                Save(body.TryGetProperty("key", out var k) ? k.GetString()! : key.ToUpperInvariant());
                return null;
            }

            // Name every kind of failure, or it's a key that someone typed in wrong, and they'll never know which.
            return response.StatusCode switch
            {
                HttpStatusCode.NotFound => "That key wasn't found. Check it against the one on your thank-you page.",
                HttpStatusCode.Gone => "That key was refunded, so it no longer works.",
                HttpStatusCode.Conflict => "That key is already in use on 3 PCs, which is the most it covers.",
                (HttpStatusCode)429 => "Too many tries. Wait a minute, then try again.",
                _ => "The license server couldn't check the key right now. Try again in a little while.",
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Couldn't reach the license server. Check your internet connection and try again.";
        }
    }

    /// <summary>
    /// Now and then, in the background, asks the server whether the saved key is still good. A key
    /// the server no longer knows is dropped; an unreachable server keeps it.
    /// </summary>
    public static async void Recheck()
    {
        Saved? saved;
        try { saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(LicenseFile)); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return; }
        if (Key is null || saved is null || DateTime.UtcNow - saved.Checked < TimeSpan.FromDays(7)) return;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var response = await Post(http, Key, "/v1/check");
            if (response.IsSuccessStatusCode) Save(Key);
            else if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone or HttpStatusCode.Conflict) Drop();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    static Task<HttpResponseMessage> Post(HttpClient http, string key, string path = "/v1/activate") =>
        http.PostAsync(Api + path, new StringContent(
            JsonSerializer.Serialize(new Dictionary<string, string> { ["key"] = key, ["machine"] = Machine }),
            Encoding.UTF8, "application/json"));

    // ---- Free tier: 4 videos a day ---------------------------------------------------------

    static string Today => DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The larger count wins: deleting the file can't get you another 4 downloads today.</summary>
    static (int videos, int playlists) UsedToday()
    {
        var a = Read(ReadFile());
        var b = Read(ReadRegistry());
        return (Math.Max(a.videos, b.videos), Math.Max(a.playlists, b.playlists));
    }

    public static int VideosLeftToday => Licensed ? int.MaxValue : Math.Max(0, FreeVideosPerDay - UsedToday().videos);
    public static int PlaylistsLeftToday => Licensed ? int.MaxValue : Math.Max(0, FreePlaylistsPerDay - UsedToday().playlists);

    /// <summary>Kept on disk, and again in the registry, mirrored: one place being gone isn't a reset.</summary>
    public static void CountVideo()
    {
        var (videos, playlists) = UsedToday();
        Write(videos + 1, playlists);
    }

    public static void CountPlaylist()
    {
        var (videos, playlists) = UsedToday();
        Write(videos, playlists + 1);
    }

    static void Write(int videos, int playlists)
    {
        if (Licensed) return;
        var text = $"{Today}|{videos}|{playlists}";
        var line = text + "|" + Mac(text);

        try { Directory.CreateDirectory(Tools.Folder); File.WriteAllText(UsageFile, line); }
        catch (IOException) { }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key.SetValue("u", line);
        }
        catch (UnauthorizedAccessException) { }

        Changed?.Invoke();
    }

    static string Mac(string text) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("vidpull-usage:" + Machine), Encoding.UTF8.GetBytes(text)))[..16];

    /// <summary>"date|videos|playlists|mac", with the second format ("date|videos|mac") read as 0 playlists. Unreadable is the free limit, not a reset.</summary>
    static (int videos, int playlists) Read(string? value)
    {
        if (string.IsNullOrEmpty(value)) return (0, 0);
        var floor = (FreeVideosPerDay, FreePlaylistsPerDay);

        var parts = value!.Split('|');
        if (parts.Length == 4
            && int.TryParse(parts[1], out var videos) && int.TryParse(parts[2], out var playlists)
            && Mac(string.Join("|", parts, 0, 3)) == parts[3])
            return parts[0] == Today ? (videos, playlists) : (0, 0);

        if (parts.Length == 3 && int.TryParse(parts[1], out var oldVideos) && Mac(parts[0] + "|" + parts[1]) == parts[2])
            return parts[0] == Today ? (oldVideos, 0) : (0, 0);

        return floor;
    }

    static string? ReadFile()
    {
        try { return File.ReadAllText(UsageFile).Trim(); } catch (IOException) { return null; }
    }

    static string? ReadRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            return key?.GetValue("u") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { return null; }
    }
}
