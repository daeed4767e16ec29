namespace VidPull;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(justInstalled: args.Contains(Installer.JustInstalled)));
    }
}
