/*
 * Installs VidPull just for this user: the app's files go into a folder under local application
 * data, and a Start menu entry points at the copy there. The installed copy is started with
 * --installed so it opens with the pin tip.
 */
using System.Diagnostics;

namespace VidPull;

static class Installer
{
    public const string JustInstalled = "--installed";

    static string InstallFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VidPull");

    static string RunningFolder => AppDomain.CurrentDomain.BaseDirectory;
    static string InstalledExe => Path.Combine(InstallFolder, Path.GetFileName(Application.ExecutablePath));

    public static bool RunningInstalled => string.Equals(
        Path.GetFullPath(RunningFolder).TrimEnd(Path.DirectorySeparatorChar),
        Path.GetFullPath(InstallFolder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    /// <summary>Copies this copy's files into the install folder and adds the Start menu entry.</summary>
    public static void Install()
    {
        foreach (var file in Directory.EnumerateFiles(RunningFolder, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(InstallFolder, file.Substring(RunningFolder.Length).TrimStart(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
        // An Internet Shortcut to the program file is the one Start menu entry that needs no COM.
        var menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs");
        Directory.CreateDirectory(menu);
        File.WriteAllText(Path.Combine(menu, "VidPull.url"),
            "[InternetShortcut]\r\nURL=" + new Uri(InstalledExe).AbsoluteUri + "\r\nIconFile=" + InstalledExe + "\r\nIconIndex=0\r\n");
    }

    public static void LaunchInstalled()
    {
        if (!File.Exists(InstalledExe)) throw new InvalidOperationException("The installed copy wasn't found.");
        Process.Start(new ProcessStartInfo(InstalledExe, JustInstalled) { UseShellExecute = false, WorkingDirectory = InstallFolder });
    }
}
