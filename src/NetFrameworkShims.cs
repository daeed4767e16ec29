/*
 * The few .NET (Core) members the app calls that .NET Framework 4.8 lacks and the Polyfill package
 * doesn't cover, written in place so the call sites stay as they are.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

/// <summary>How the app asks to be scaled; on .NET Framework the manifest or app.config decides.</summary>
enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

static class NetFrameworkShims
{
    extension(Application)
    {
        /// <summary>Nothing to set at run time on .NET Framework, so it reports that nothing changed.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(source);
        }
    }

    extension(TextBox box)
    {
        /// <summary>The grey hint in an empty box: Windows' cue banner. Where there is no user32 it is only kept.</summary>
        public string PlaceholderText
        {
            get => box.Tag as string ?? "";
            set
            {
                box.Tag = value;
                if (!Mono) box.HandleCreated += (_, _) => SendMessage(box.Handle, 0x1501, 1, value);
            }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>.NET Framework's dialog shows the description inside itself instead.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    static readonly bool Mono = Type.GetType("Mono.Runtime") is not null;

    /// <summary>
    /// LogicalToDeviceUnits, which Mono's Windows Forms lacks; there the screen is taken as 96 DPI.
    /// It sits in its own method so Mono never compiles the missing call.
    /// </summary>
    public static int Scaled(this Control control, int logical) => Mono ? logical : DeviceUnits(control, logical);

    static int DeviceUnits(Control control, int logical) => control.LogicalToDeviceUnits(logical);

    public static bool Any(this MatchCollection matches, Func<Match, bool> predicate) => matches.Cast<Match>().Any(predicate);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr window, int message, int wParam, string lParam);
}
