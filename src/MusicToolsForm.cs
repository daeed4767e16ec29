/*
 * The Music tools window: picks a music folder and reads it, then runs MusicLibrary's jobs over the
 * songs: tidy names and tags (and undo the last tidy), and find duplicate copies to recycle. All the
 * logic is MusicLibrary's; this only asks, shows and reports.
 */
namespace VidPull;

class MusicToolsForm : Form
{
    readonly Settings settings;
    readonly Label folderLabel = new() { AutoSize = true, ForeColor = Theme.Text, Text = "No folder chosen yet.", Margin = new Padding(0, 6, 8, 0) };
    readonly Button choose = Theme.Button("Choose folder…", true);
    readonly Button tidy = Theme.Button("Clean up names", false);
    readonly CheckBox rename = new() { Text = "Rename files too", AutoSize = true, Checked = true, ForeColor = Theme.Text, Margin = new Padding(8, 6, 8, 0) };
    readonly Button undo = Theme.Button("Undo last clean-up", false);
    readonly Button duplicates = Theme.Button("Find duplicates", false);
    readonly Button stop = Theme.Button("Stop", false);
    readonly Button recycle = Theme.Button("Recycle extra copies", false);
    readonly ListBox view = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Text, IntegralHeight = false };
    readonly Label status = new() { Dock = DockStyle.Bottom, Height = 28, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft };
    readonly ProgressLine bar = new() { Dock = DockStyle.Bottom, Height = 4 };

    string? folder;
    List<Song> songs = [];
    List<DuplicateGroup> groups = [];
    CancellationTokenSource? finding;

    public MusicToolsForm(Settings settings)
    {
        this.settings = settings;
        Text = "Music tools";
        Font = Theme.Font(9.5f);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;
        ClientSize = new Size(this.Scaled(720), this.Scaled(500));
        StartPosition = FormStartPosition.CenterParent;
        Icon = Icon.FromHandle(Theme.Logo(64).GetHicon());
        Padding = new Padding(this.Scaled(16));

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Back };
        top.Controls.AddRange(new Control[] { choose, folderLabel });
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Back, Padding = new Padding(0, 8, 0, 8) };
        actions.Controls.AddRange(new Control[] { tidy, rename, undo, duplicates, stop, recycle });
        Controls.Add(view);
        Controls.Add(bar);
        Controls.Add(status);
        Controls.Add(actions);
        Controls.Add(top);

        choose.Click += async (_, _) => await ChooseFolder();
        tidy.Click += async (_, _) => await Tidy();
        undo.Click += async (_, _) => await Undo();
        duplicates.Click += async (_, _) => await FindDuplicates();
        stop.Click += (_, _) => finding?.Cancel();
        recycle.Click += async (_, _) => await Recycle();
        Enable(true);
    }

    void Enable(bool idle)
    {
        choose.Enabled = idle;
        tidy.Enabled = duplicates.Enabled = idle && songs.Count > 0;
        undo.Enabled = idle && MusicLibrary.CanUndo;
        recycle.Enabled = idle && groups.Count > 0;
        stop.Enabled = !idle && finding is not null;
    }

    void Say(string text, double progress = 0)
    {
        status.Text = text;
        bar.Value = progress;
    }

    async Task ChooseFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose the folder that holds your music",
            SelectedPath = folder ?? settings.SaveFolder,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath)) return;
        folder = dialog.SelectedPath;
        folderLabel.Text = folder;
        await ReadFolder();
    }

    async Task ReadFolder()
    {
        if (folder is null) return;
        Enable(false);
        view.Items.Clear();
        groups = [];
        songs = [];
        Say("Looking for music…");
        try
        {
            var files = await Task.Run(() => MusicLibrary.Find(folder));
            for (int i = 0; i < files.Count; i++)
            {
                var file = files[i];
                try
                {
                    var song = await Task.Run(() => MusicLibrary.Read(file));
                    songs.Add(song);
                    view.Items.Add(song.Shown);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { view.Items.Add("Couldn't read " + Path.GetFileName(file)); }
                Say($"Reading songs… {i + 1} of {files.Count}", (i + 1.0) / files.Count);
            }
            Say(songs.Count == 0 ? "There's no music in this folder." : $"{songs.Count} songs in this folder.", songs.Count == 0 ? 0 : 1);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Say("Couldn't read this folder: " + ex.Message); }
        Enable(true);
    }

    async Task Tidy()
    {
        var changes = MusicLibrary.PlanTidy(songs, rename.Checked);
        if (changes.Count == 0) { Say("Every name here is already tidy."); return; }
        view.Items.Clear();
        foreach (var c in changes)
            view.Items.Add($"{c.Song.Shown}  →  {(c.Clean.Artist.Length > 0 ? c.Clean.Artist + " – " : "")}{c.Clean.Title}"
                + (c.NewPath is null ? "" : $"  ({Path.GetFileName(c.NewPath)})"));
        if (Prompt.Show(this, $"Clean up {changes.Count} songs?",
            "The list shows the new names. You can undo this afterwards.", "Clean up", "Cancel") != 0)
        {
            Say("Nothing was changed.");
            return;
        }
        Enable(false);
        var failed = await Task.Run(() => MusicLibrary.ApplyTidy(changes,
            done => BeginInvoke(new Action(() => Say($"Cleaning up… {done} of {changes.Count}", (double)done / changes.Count)))));
        await ReadFolder();
        Say($"Cleaned up {changes.Count - failed} songs" + (failed > 0 ? $"; {failed} couldn't be changed." : "."), 1);
    }

    async Task Undo()
    {
        Enable(false);
        var back = await Task.Run(MusicLibrary.UndoLastTidy);
        await ReadFolder();
        Say($"Put back {back} songs as they were.", 1);
    }

    async Task FindDuplicates()
    {
        finding = new CancellationTokenSource();
        Enable(false);
        view.Items.Clear();
        try
        {
            var token = finding.Token;
            groups = await Task.Run(() => MusicLibrary.FindDuplicates(songs,
                text => BeginInvoke(new Action(() => Say(text))), token));
            foreach (var g in groups)
            {
                view.Items.Add("Keep: " + Path.GetFileName(g.Keep.Path) + "  ·  " + g.Keep.Shown);
                foreach (var s in g.Songs.Where(s => s != g.Keep))
                    view.Items.Add("      extra copy: " + Path.GetFileName(s.Path) + (g.Exact.Contains(s.Path) ? "  (identical)" : ""));
            }
            Say(groups.Count == 0 ? "No duplicates found." : $"{groups.Count} songs have extra copies.", 1);
        }
        catch (OperationCanceledException) { groups = []; Say("Stopped looking for duplicates."); }
        finding = null;
        Enable(true);
    }

    async Task Recycle()
    {
        var extras = groups.SelectMany(g => g.Songs.Where(s => s != g.Keep)).Select(s => s.Path).ToList();
        if (Prompt.Show(this, $"Move {extras.Count} extra copies to the Recycle Bin?",
            "The copy marked Keep stays in each group.", "Recycle", "Cancel") != 0) return;
        Enable(false);
        var failed = (await Task.Run(() => extras.Where(p => !MusicLibrary.Recycle(p)).ToList())).Count;
        await ReadFolder();
        Say($"Moved {extras.Count - failed} copies to the Recycle Bin" + (failed > 0 ? $"; {failed} couldn't be moved." : "."), 1);
    }
}
