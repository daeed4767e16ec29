/*
 * Runs the main window: it builds the link box, format picker, download list and footer, then
 * sends each pasted or dropped link through FindLinks into a Job with its own DownloadCard. Pump
 * runs queued jobs strictly one at a time, and only once SetUpTools or UpdateTools has marked the
 * downloader ready and not busy. While the user types, a debounced timer starts StartProbe, which
 * fills the hint with a size estimate or a playlist summary. Stale probe results are dropped by
 * comparing a captured probeVersion with the current one. License changes, window activation and
 * closing feed back into the queue through PlanChanged and OnClosing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VidPull;

/// <summary>
/// First run: get the downloader. After that, a link goes in and comes out with
/// a format. Downloads wait their turn one at a time.
/// </summary>
class MainForm : Form
{
    /// <summary>
    /// Loaded once in the constructor and saved straight after each user change (format, playlist
    /// box, folder, install decline, update time), so the next start sees the same choices.
    /// </summary>
    readonly Settings settings;

    readonly TextBox urlBox = new()
    {
        BorderStyle = BorderStyle.None,
        BackColor = Theme.Back,
        ForeColor = Theme.Text,
        PlaceholderText = "Paste a video link…",
        Dock = DockStyle.Fill,

    };
    readonly ComboBox formatBox = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat,
        BackColor = Theme.Card,
        ForeColor = Theme.Text,
        Width = 230,
    };
    readonly CheckBox playlistBox = new()
    {
        Text = "Whole playlist when the link has one",
        AutoSize = true,
        ForeColor = Theme.Text,
        BackColor = Theme.Card,
    };
    readonly Button downloadButton = Theme.Button("Download", true);
    readonly Button pasteButton = Theme.Button("Paste", false);
    readonly Label folderLabel = new()
    {
        AutoEllipsis = true,
        ForeColor = Theme.Text,
        BackColor = Theme.Card,
        Anchor = AnchorStyles.Left | AnchorStyles.Right,
        TextAlign = ContentAlignment.MiddleLeft,
    };
    /// <summary>
    /// Shows either the default hint, a size or playlist summary, or an error, set through SetHint
    /// or directly by Add.
    /// </summary>
    readonly Label hint = new()
    {
        // Its height is fixed in BuildInputCard so a longer text doesn't move
        // the controls below it.
        AutoSize = false,
        AutoEllipsis = true,
        ForeColor = Theme.Muted,
        BackColor = Theme.Card,
        Text = HintText,
        Dock = DockStyle.Fill,
    };

    // Fires a little after you stop typing or pasting.
    readonly System.Windows.Forms.Timer probeTimer = new() { Interval = 600 };
    /// <summary>
    /// The size lookup for the last single link measured. It is reused while the box still holds
    /// that link, disposed when a different link replaces it, and disposed again when the form
    /// closes.
    /// </summary>
    SizeProbe? probe;
    /// <summary>
    /// Cancels the size or playlist read in flight; a new source is made for each read, so
    /// cancelling only reaches the latest one.
    /// </summary>
    CancellationTokenSource? probeCts;
    /// <summary>
    /// Bumped whenever the box changes meaningfully; each probe captures it at its start and
    /// discards its own result if the number has moved on by the time the await returns.
    /// </summary>
    int probeVersion;

    readonly FlowLayoutPanel list = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        BackColor = Theme.Back,
    };
    readonly Label empty = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Theme.Muted,
        BackColor = Theme.Back,
        Text = "Your downloads will show up here.",
    };
    readonly Label toolStatus = new()
    {
        AutoSize = true,
        ForeColor = Theme.Muted,
        BackColor = Theme.Back,
        Margin = new(0, 4, 8, 0),
    };
    readonly LinkLabel updateLink = new()
    {
        AutoSize = true,
        Text = "Check for updates",
        LinkColor = Theme.Accent,
        ActiveLinkColor = Theme.AccentDeep,
        BackColor = Theme.Back,
        Margin = new(0, 4, 0, 0),
    };
    readonly LinkLabel installLink = new()
    {
        AutoSize = true,
        Text = "Add to Start menu",
        LinkColor = Theme.Accent,
        ActiveLinkColor = Theme.AccentDeep,
        BackColor = Theme.Back,
    };
    readonly Label planLabel = new()
    {
        AutoSize = true,
        ForeColor = Theme.Muted,
        BackColor = Theme.Back,
        Margin = new(0, 0, 0, 2),
        Anchor = AnchorStyles.Right,
    };
    readonly LinkLabel unlockLink = new()
    {
        AutoSize = true,
        Text = "Get unlimited",
        LinkColor = Theme.Accent,
        ActiveLinkColor = Theme.AccentDeep,
        BackColor = Theme.Back,
        Margin = new(0),
        Anchor = AnchorStyles.Right,
    };

    const string HintText =
        "Works with YouTube videos and playlists, Spotify and Apple Music playlists, and many other sites.";

    /// <summary>
    /// Every job that has a card, finished ones included, in the order added; Pump takes the first
    /// Queued one.
    /// </summary>
    readonly List<Job> queue = [];
    /// <summary>
    /// The one job Pump is awaiting, or null; while it is set no other job starts and updates are
    /// refused.
    /// </summary>
    Job? running;
    
    /// <summary>
    /// toolsReady stays false until the downloader is usable; toolsBusy is true while setup or an
    /// update runs. Pump waits on both.
    /// </summary>
    bool toolsReady, toolsBusy;
    string version = "";
    /// <summary>
    /// The clipboard text last offered or submitted, so OfferClipboard doesn't put the same text
    /// back into the box.
    /// </summary>
    string? lastClipboard;
    MusicToolsForm? musicTools;
    /// <summary>
    /// Cache of the last playlist read: the link it was read for and its result. ShowEstimate and
    /// ProbePlaylist reuse it instead of reading again.
    /// </summary>
    string? playlistUrl;
    ReadPlaylist? playlistRead;

    /// <summary>
    /// Scales a size meant for 96 DPI to this window's DPI; at 150% scaling S(20) gives 30 pixels.
    /// </summary>
    int S(int logical) => this.Scaled(logical);

    public MainForm(bool justInstalled = false)
    {
        settings = Settings.Load();

        Text = "VidPull";
        Font = Theme.Font(9.5f);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;
        ClientSize = new(S(780), S(600));
        MinimumSize = new(S(560), S(440));
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.FromHandle(Theme.Logo(64).GetHicon());
        AllowDrop = true;

        var content = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new(S(20), S(16), S(20), S(10)),
            BackColor = Theme.Back,
        };
        var body = new Panel { Dock = DockStyle.Fill, Padding = new(0, S(14), 0, 0), BackColor = Theme.Back };
        // The list and the empty-state label share one panel; only one is visible at a time,
        // switched by Enqueue and Remove.
        body.Controls.Add(list);
        body.Controls.Add(empty);
        // Docked controls are laid out in reverse of the order they were added, so body is added
        // first to take the space left over after the header and input card.
        content.Controls.Add(body);
        content.Controls.Add(BuildInputCard());
        content.Controls.Add(BuildHeader());
        Controls.Add(content);
        Controls.Add(BuildFooter());

        list.Resize += (_, _) => SizeCards();
        list.Visible = false;

        // Enter submits like the Download button; SuppressKeyPress stops the text box from
        // handling the key itself.
        urlBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Add(); } };
        urlBox.TextChanged += (_, _) =>
        {
            // Restarting the timer on every change is the debounce: typing three characters within
            // 600 ms starts only one probe, 600 ms after the last.
            probeTimer.Stop();
            if (urlBox.TextLength == 0)
            {
                probeCts?.Cancel();
                // Bumping the version makes any probe still finishing see that it is stale and
                // leave the hint alone.
                probeVersion++;
                SetHint(HintText);
                return;
            }
            var link = SingleLink();
            // When the text now names a different link than the cached probe or playlist, the old
            // read is cancelled and the hint says a check is coming right away, rather than
            // showing the old link's size during the 600 ms wait.
            if ((probe is not null && probe.Url != link)
                || (playlistUrl is not null && playlistUrl != link))
            {
                probeCts?.Cancel();
                probeVersion++;
                SetHint(link is not null && (Links.IsImport(link) || (playlistBox.Checked && Links.IsYouTubePlaylist(link)))
                    ? "Reading the playlist…" : "Checking the size…");
            }
            probeTimer.Start();
        };
        probeTimer.Tick += (_, _) => { probeTimer.Stop(); StartProbe(); };

        pasteButton.Click += (_, _) =>
        {
            // Only text is taken, trimmed; a clipboard holding no text leaves the box as it is and
            // just focuses it.
            if (Clipboard.ContainsText()) urlBox.Text = Clipboard.GetText().Trim();
            urlBox.Focus();
        };
        downloadButton.Click += (_, _) => Add();

        formatBox.Items.AddRange(Format.All);
        // A stored index outside the list is clamped, so a saved 9 with five formats becomes 4 and
        // a negative one becomes 0.
        formatBox.SelectedIndex = Math.Clamp(settings.Format, 0, Format.All.Length - 1);
        formatBox.SelectedIndexChanged += (_, _) =>
        {
            settings.Format = formatBox.SelectedIndex;
            settings.Save();
            // A new format changes only the size estimate, which the current probe may already
            // know, so no new probe is started.
            ShowEstimate();
        };

        playlistBox.Checked = settings.Playlist;
        playlistBox.CheckedChanged += (_, _) =>
        {
            settings.Playlist = playlistBox.Checked;
            settings.Save();
            // Checking or unchecking decides whether a YouTube playlist link is read as a playlist
            // or measured as one video, so the probe runs again at once instead of waiting for the
            // timer.
            if (urlBox.TextLength > 0) StartProbe();
        };

        folderLabel.Text = settings.SaveFolder;

        updateLink.LinkClicked += async (_, _) => await UpdateTools(manual: true);

        License.Load();
        // BeginInvoke runs PlanChanged on this window's thread whatever thread raises Changed,
        // since PlanChanged updates controls and the queue.
        License.Changed += () => BeginInvoke(new Action(PlanChanged));
        unlockLink.LinkClicked += (_, _) => ShowLicense();
        ShowPlan();
        // Coming back to the window is when a copied link or a new day's allowance is most likely,
        // so each activation checks the clipboard and re-evaluates limited jobs.
        Activated += (_, _) =>
        {
            OfferClipboard();
            ShowPlan();
            PlanChanged();
        };

        // The drop cursor shows a copy only for Unicode or plain text; anything else is refused.
        DragEnter += (_, e) =>
            e.Effect = e.Data!.GetDataPresent(DataFormats.UnicodeText)
                    || e.Data.GetDataPresent(DataFormats.Text)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        DragDrop += (_, e) =>
        {
            // Unicode text is preferred, with plain text as the fallback; a drop is submitted at
            // once, as if Download had been pressed.
            var text = (e.Data!.GetData(DataFormats.UnicodeText)
                ?? e.Data.GetData(DataFormats.Text)) as string;
            if (string.IsNullOrWhiteSpace(text)) return;
            urlBox.Text = text.Trim();
            Add();
        };
        installLink.LinkClicked += (_, _) => OfferInstall(asked: true);
        // The install link is hidden when this copy is already the installed one.
        installLink.Visible = !Installer.RunningInstalled;

        Shown += async (_, _) =>
        {
            // A fresh install shows how to pin. Otherwise, an uninstalled copy whose offer hasn't
            // been declined asks first; if that install goes ahead, this window is already
            // closing, so license checks and tool setup are skipped.
            if (justInstalled) ShowPinTip();
            else if (!Installer.RunningInstalled
                && !settings.InstallOfferDeclined
                && OfferInstall(asked: false)) return;
            License.Recheck();
            await SetUpTools();
        };

        FormClosing += OnClosing;
        FormClosed += (_, _) => probe?.Dispose();
    }

    Control BuildHeader()
    {
        // Three columns: logo, a title block that takes the spare width, and plan text with the
        // unlock link pushed to the right edge.
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            BackColor = Theme.Back,
            Padding = new(0, 0, 0, S(14)),
        };
        header.ColumnStyles.Add(new(SizeType.AutoSize));
        header.ColumnStyles.Add(new(SizeType.Percent, 100));
        header.ColumnStyles.Add(new(SizeType.AutoSize));

        // Plan + unlock, on the right of the logo / title block.
        var plan = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Margin = new(0),
            BackColor = Theme.Back,
            Anchor = AnchorStyles.Right,
        };
        plan.Controls.AddRange(new Control[] { planLabel, unlockLink });
        header.Controls.Add(plan, 2, 0);

        var logo = new PictureBox
        {
            Image = Theme.Logo(S(40)),
            Size = new(S(40), S(40)),
            Margin = new(0, 0, S(12), 0),
        };
        var title = new Label
        {
            Text = "VidPull",
            AutoSize = true,
            Font = Theme.Font(17f, FontStyle.Bold),
            ForeColor = Theme.Text,
            Margin = new(0),
        };
        var tagline = new Label
        {
            Text = "Save videos and audio to your PC from a link.",
            AutoSize = true,
            ForeColor = Theme.Muted,
            Margin = new(S(2), 0, 0, 0),
        };
        var text = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Margin = new(0),
            BackColor = Theme.Back,
        };
        text.Controls.AddRange(new Control[] { title, tagline });

        header.Controls.Add(logo, 0, 0);
        header.Controls.Add(text, 1, 0);

        return header;
    }

    Control BuildInputCard()
    {
        // Rows top to bottom: link field with Paste, hint, format/playlist/Download, and save
        // folder with its buttons and Music tools.
        var card = new CardPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new(S(16)),
        };

        var inner = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            BackColor = Theme.Card,
        };
        inner.ColumnStyles.Add(new(SizeType.Percent, 100));

        // One row: link field + Paste, both as tall as the field.
        urlBox.Font = Theme.Font(11.5f);
        // The text box is undocked so it can be centered by hand inside the rounded field, which
        // is taller than the box.
        urlBox.Dock = DockStyle.None;
        // Row height is the box's own height plus 22 scaled pixels, so the field and the Paste
        // button beside it get some room around the text.
        int fieldH = urlBox.PreferredHeight + S(22);
        var field = new CardPanel(Theme.Back)
        {
            Radius = 8,
            Dock = DockStyle.Fill,
            Margin = new(0),
        };
        field.Controls.Add(urlBox);
        // On each resize the box sits 12 px in, is centered vertically, and keeps 12 px on the
        // right, but is never narrower than 20 px, even in a tiny field.
        field.Resize += (_, _) => urlBox.SetBounds(
            S(12),
            (field.Height - urlBox.Height) / 2,
            Math.Max(S(20), field.Width - S(24)),
            urlBox.Height);
        // Clicks on the field's border area go to the text box, so the whole rounded field behaves
        // as the input.
        field.Click += (_, _) => urlBox.Focus();
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            Height = fieldH,
            BackColor = Theme.Card,
            Margin = new(0),
        };
        row.ColumnStyles.Add(new(SizeType.Percent, 100));
        row.ColumnStyles.Add(new(SizeType.AutoSize));
        row.RowStyles.Add(new(SizeType.Absolute, fieldH));
        row.Controls.Add(field, 0, 0);
        pasteButton.Margin = new(S(8), 0, 0, 0);
        pasteButton.Dock = DockStyle.Fill;
        row.Controls.Add(pasteButton, 1, 0);

        hint.Margin = new(S(2), S(6), 0, S(10));
        // One line of text plus a little; AutoEllipsis cuts longer hints instead of growing the
        // card.
        hint.Height = hint.Font.Height + S(4);

        var options = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            BackColor = Theme.Card,
            Margin = new(0),
        };
        options.ColumnStyles.Add(new(SizeType.AutoSize));
        options.ColumnStyles.Add(new(SizeType.Percent, 100));
        options.ColumnStyles.Add(new(SizeType.AutoSize));
        formatBox.Width = S(230);
        formatBox.Anchor = AnchorStyles.Left;
        formatBox.Margin = new(0, 0, S(14), 0);
        playlistBox.Anchor = AnchorStyles.Left;
        downloadButton.Margin = new(0);
        downloadButton.Anchor = AnchorStyles.Right;
        options.Controls.Add(formatBox, 0, 0);
        options.Controls.Add(playlistBox, 1, 0);
        options.Controls.Add(downloadButton, 2, 0);

        var folderRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 5,
            BackColor = Theme.Card,
            Margin = new(0, S(12), 0, 0),
        };
        folderRow.ColumnStyles.Add(new(SizeType.AutoSize));
        folderRow.ColumnStyles.Add(new(SizeType.Percent, 100));
        folderRow.ColumnStyles.Add(new(SizeType.AutoSize));
        folderRow.ColumnStyles.Add(new(SizeType.AutoSize));
        folderRow.ColumnStyles.Add(new(SizeType.AutoSize));
        var saveToLabel = new Label
        {
            Text = "Save to",
            AutoSize = true,
            ForeColor = Theme.Muted,
            Anchor = AnchorStyles.Left,
            Margin = new(0, 0, S(8), 0),
        };
        var change = Theme.Button("Change…", false);
        var open = Theme.Button("Open", false);
        change.Margin = new(S(8), 0, 0, 0);
        open.Margin = new(S(6), 0, 0, 0);
        change.Click += (_, _) => ChooseFolder();
        open.Click += (_, _) =>
        {
            // The folder is created first so the shell has something to open even before the first
            // download lands there.
            Directory.CreateDirectory(settings.SaveFolder);
            Process.Start(new ProcessStartInfo(settings.SaveFolder) { UseShellExecute = true });
        };
        folderLabel.Height = folderLabel.Font.Height + S(4);
        new ToolTip().SetToolTip(folderLabel, "Where downloads are saved");
        folderRow.Controls.Add(saveToLabel, 0, 0);
        folderRow.Controls.Add(folderLabel, 1, 0);
        folderRow.Controls.Add(change, 2, 0);
        folderRow.Controls.Add(open, 3, 0);

        var music = Theme.Button("Music tools", false);
        music.Margin = new(S(6), 0, 0, 0);
        music.Click += (_, _) => OpenMusicTools();
        new ToolTip().SetToolTip(music, "Tidy song names and tags, and remove duplicates");
        folderRow.Controls.Add(music, 4, 0);

        inner.Controls.Add(row);
        inner.Controls.Add(hint);
        inner.Controls.Add(options);
        inner.Controls.Add(folderRow);
        card.Controls.Add(inner);
        return card;
    }

    Control BuildFooter()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            WrapContents = true,
            Padding = new(S(20), S(4), S(20), S(10)),
            BackColor = Theme.Back,
        };
        bar.Controls.Add(toolStatus);
        bar.Controls.Add(updateLink);
        installLink.Margin = new(S(14), 4, 0, 0);
        bar.Controls.Add(installLink);
        // Hidden until SetUpTools or ShowToolStatus decides whether it should say Try again,
        // Finish setup or Check for updates.
        updateLink.Visible = false;
        toolStatus.Text = "Getting ready…";
        return bar;
    }

    /// <summary>
    /// Offers to put a Start menu entry in. True when it installed and this
    /// window is closing for the installed copy.
    /// </summary>
    bool OfferInstall(bool asked)
    {
        // Installing closes this window and relaunches from the new place, so it is refused while
        // any job is waiting or working.
        if (queue.Any(d => d.State is State.Queued or State.Running))
        {
            Prompt.Show(this, "Finish your downloads first",
                "VidPull restarts from its new place after installing, "
                + "so let the current downloads finish first.", "OK");
            return false;
        }
        var question = "Add VidPull to your Start menu?";
        var details = "Install VidPull to find it in Start, where you can pin it to Start or the taskbar. "
              + "It installs just for you, with no admin rights needed, and you can remove it any time from Settings › Apps.";
        // Prompt.Show returns the index of the chosen button; 0 is Install, and anything else,
        // closing the prompt included, counts as a no.
        if (Prompt.Show(this, question, details, "Install", "Not now") != 0)
        {
            // Only the automatic offer records the refusal, so the Start menu link can still be
            // used after declining the offer at startup.
            if (!asked) { settings.InstallOfferDeclined = true; settings.Save(); }
            return false;
        }
        try
        {
            // Installs, starts the installed copy, then closes this one; returning true tells the
            // Shown handler to skip setup here.
            Installer.Install();
            Installer.LaunchInstalled();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidOperationException or COMException)
        {
            // Only these exception kinds are turned into a message; the app keeps running from
            // where it is.
            Prompt.Show(this, "Couldn't install VidPull", e.Message + " You can keep using it from here.", "OK");
            return false;
        }
        Close();
        return true;
    }

    void ShowPinTip() => Prompt.Show(this, "VidPull is in your Start menu",
        "To pin it, open Start, find VidPull under All apps (or search for it), right-click it and choose Pin to Start. "
        + "For the taskbar, choose More, then Pin to taskbar. You can also right-click its icon on the taskbar now and choose Pin to taskbar.", "Got it");

    void ChooseFolder()
    {
        // Starts at the current save folder; cancelling leaves the setting and label unchanged.
        using var dialog = new FolderBrowserDialog
        {
            SelectedPath = settings.SaveFolder,
            Description = "Choose where downloads are saved",
            UseDescriptionForTitle = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        settings.SaveFolder = dialog.SelectedPath;
        settings.Save();
        folderLabel.Text = settings.SaveFolder;
    }

    /// <summary>
    /// Offers a copied YouTube, Spotify or Apple Music link once, when this
    /// window comes forward, as long as nothing's already in the box. Each
    /// clipboard text is tried once, so it isn't offered again on every click.
    /// </summary>
    void OfferClipboard()
    {
        // Never overwrites something the user has already typed.
        if (urlBox.TextLength > 0) return;
        try
        {
            if (!Clipboard.ContainsText()) return;
            var text = Clipboard.GetText().Trim();
            if (text == lastClipboard) return;
            // Set before the link checks, so clipboard text that turns out not to be a link also
            // isn't read again on the next activation.
            lastClipboard = text;   // remember, so it isn't asked another time
            if (FindLinks(text).Count == 0) return;
            // Needs at least one parsed link and one of these four site addresses; a copied link
            // from any other site is left alone.
            if (text.Contains("youtube.com/") || text.Contains("youtu.be/")
                || text.Contains("open.spotify.com/") || text.Contains("music.apple.com/"))
            {
                urlBox.Text = text;
                urlBox.SelectAll();
            }
        }
        catch (ExternalException) { /* clipboard busy */ }
    }

    /// <summary>
    /// The http and https links in a pasted block of text. Tokens without a
    /// scheme are given one, so "youtu.be/abc" is taken.
    /// </summary>
    static List<string> FindLinks(string text)
    {
        var found = new List<string>();
        // Splitting on null separators splits on any whitespace, so links on separate lines or
        // separated by spaces each become a token.
        foreach (var token in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var cleaned = token.Trim().Trim('<', '>', '"', '\'');
            if (!cleaned.Contains("://") && cleaned.Contains('.')) cleaned = "https://" + cleaned;
            if (!Uri.TryCreate(cleaned, UriKind.Absolute, out var uri)) continue;
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) continue;
            // A host without a dot, such as one made from a single word, is not taken as a link.
            if (!uri.Host.Contains('.')) continue;
            found.Add(uri.ToString());
        }
        return found;
    }

    void Add()
    {
        var links = FindLinks(urlBox.Text);
        if (links.Count == 0)
        {
            // An empty box and text without a link get different messages; both are shown in the
            // error color until the next SetHint.
            hint.Text = urlBox.TextLength == 0 ? "Paste a link first." : "That doesn't look like a link. It should start with https://";
            hint.ForeColor = Theme.Error;
            urlBox.Focus();
            return;
        }

        var format = (Format)formatBox.SelectedItem!;
        foreach (var url in links)
        {
            // Links that Links.IsImport picks out become playlist imports; every other link is a
            // Download that follows the playlist box.
            Job job = Links.IsImport(url)
                ? new PlaylistImport(url, format, settings.SaveFolder)
                : new Download(url, format, playlistBox.Checked, settings.SaveFolder);
            Enqueue(job);
        }
        // Marked as handled so OfferClipboard won't offer this link again if it is still on the
        // clipboard.
        lastClipboard = urlBox.Text.Trim();   // already handled
        urlBox.Clear();
        urlBox.Focus();
        Pump();
    }

    /// <summary>
    /// Also used for retries: the new job's card takes the old card's place and the old card and
    /// job are removed.
    /// </summary>
    void Enqueue(Job download, DownloadCard? replacing = null)
    {
        queue.Add(download);

        // Each card raises its own events; retry builds a fresh job from the old one through Again
        // and enqueues it in the old card's place.
        var card = new DownloadCard(download) { Margin = new(0, 0, 0, S(10)) };
        card.RetryRequested += c => Enqueue(c.Download.Again(), replacing: c);
        card.RemoveRequested += Remove;
        card.UnlockRequested += ShowLicense;

        // A job that saves something counts against the day's allowance.
        download.VideoSaved += License.CountVideo;
        download.PlaylistStarted += License.CountPlaylist;

        list.Controls.Add(card);
        // Newest at the top, or in the place of the card it replaces.
        list.Controls.SetChildIndex(card,
            replacing is not null ? list.Controls.GetChildIndex(replacing) : 0);
        if (replacing is not null) Remove(replacing);
        list.Visible = true;
        empty.Visible = false;
        SizeCards();
        list.ScrollControlIntoView(card);

        Pump();
    }

    void Remove(DownloadCard card)
    {
        queue.Remove(card.Download);
        list.Controls.Remove(card);
        card.Dispose();
        // With the last card gone, the list is hidden and the empty-state label shows again.
        list.Visible = list.Controls.Count > 0;
        empty.Visible = !list.Visible;
    }

    /// <summary>
    /// Cards keep the width of the list, minus its padding,
    /// so resizing the window resizes them too.
    /// </summary>
    void SizeCards()
    {
        // With a 700 px client width and 10 px padding each side, every card gets 679 px.
        var width = list.ClientSize.Width - list.Padding.Horizontal - 1;
        foreach (Control card in list.Controls) card.Width = width;
    }

    async void Pump()
    {
        // At most one job runs: nothing starts before the tools are ready, while setup or an
        // update is busy, or while a job is already running.
        if (!toolsReady || toolsBusy || running is not null) return;
        var next = queue.FirstOrDefault(d => d.State == State.Queued);
        if (next is null) return;
        running = next;
        // The allowance passed is read at the moment this job starts, so a job queued earlier
        // still sees what is left when its turn comes.
        await next.Run(new Allowance(License.Licensed,
            License.VideosLeftToday, License.PlaylistsLeftToday));
        running = null;
        // After each job the next Queued one is looked for, so the queue drains one job at a time
        // until none is waiting.
        Pump();
    }
    void OpenMusicTools()
    {
        // Only one music tools window exists; a second click brings the existing one forward
        // unless it has been closed and disposed.
        if (musicTools is null || musicTools.IsDisposed)
        {
            musicTools = new MusicToolsForm(settings);
            musicTools.Show(this);
        }
        else musicTools.Activate();
    }

    void ShowLicense()
    {
        using var dialog = new LicenseDialog();
        dialog.ShowDialog(this);
    }

    void ShowPlan()
    {
        if (License.Licensed)
        {
            planLabel.Text = "Unlimited downloads";
            planLabel.ForeColor = Theme.Accent;
            unlockLink.Visible = false;
        }
        else
        {
            var videos = License.VideosLeftToday;
            var playlists = License.PlaylistsLeftToday;
            // With 1 video and 0 playlists left this shows "Free today: 1 video · 0 playlists";
            // only when both are zero does the text switch to the error message.
            planLabel.Text = videos == 0 && playlists == 0
                ? "No free downloads left today"
                : $"Free today: {videos} {(videos == 1 ? "video" : "videos")}" +
                  $" · {playlists} {(playlists == 1 ? "playlist" : "playlists")}";
            planLabel.ForeColor = videos == 0 && playlists == 0 ? Theme.Error : Theme.Muted;
            unlockLink.Visible = true;
        }
    }

    /// <summary>
    /// After a key arrives, or a new day means there's an allowance back, the
    /// downloads stopped for want of one can have another go. Nothing else
    /// moves a Limited row back into the queue, so without this they would
    /// wait until one was restarted.
    /// </summary>
    void PlanChanged()
    {
        ShowPlan();
        var released = false;
        foreach (var row in queue.Where(d => d.State == State.Limited))
        {
            // A limited row is left alone when unlicensed and its own kind has nothing left; with
            // 0 playlists and 2 videos left, limited video rows go back to waiting while playlist
            // rows stay limited.
            if (!License.Licensed && (row.IsPlaylist
                ? License.PlaylistsLeftToday : License.VideosLeftToday) <= 0) continue;
            row.Requeue();
            released = true;
        }
        if (released) Pump();
    }

    /// <summary>
    /// Downloads the binaries if they're missing, then says what's there now.
    /// </summary>
    async Task SetUpTools()
    {
        // Finds whatever tools are already on disk before deciding what is missing.
        Tools.Find();
        // Holds Pump back for the whole setup or update, so no job starts with tools that are
        // being replaced, and holds the link back so a second setup can't start over this one.
        toolsBusy = true;
        updateLink.Enabled = false;
        try
        {
            var missing = Tools.Missing();
            if (missing.Count > 0)
            {
                // Each tool's own bar only fills after it arrives and restarts
                // at zero, so say how far along the run is as well.
                toolStatus.ForeColor = Theme.Muted;
                toolStatus.Text = "Setting up VidPull (one time only)…";
                // The step number is the tool's position in the missing list; with two missing and
                // the second at half way the text ends "… 50% · step 2 of 2".
                await Tools.Setup((what, p) => toolStatus.Text =
                    $"Setting up VidPull (one time only): {what} {p:P0} · step {missing.IndexOf(what) + 1} of {missing.Count}",
                    CancellationToken.None);
                // A fresh setup counts as an update check, so the daily check doesn't run again
                // straight afterward.
                settings.LastUpdateCheck = DateTime.Now;
                settings.Save();
            }
            else if (DateTime.Now - settings.LastUpdateCheck > TimeSpan.FromDays(1))
            {
                // Sites change often enough that a stale copy breaks downloads
                // long before the app itself is due an update.
                toolStatus.Text = "Checking for downloader updates…";
                await Tools.Update();
                settings.LastUpdateCheck = DateTime.Now;
                settings.Save();
            }
            version = await Tools.Version();
            toolsReady = true;
            // A link typed while the tools weren't ready only got a "getting ready" hint, so it is
            // measured now.
            if (urlBox.TextLength > 0) StartProbe();
            ShowToolStatus();
        }
        catch (Exception e)
        {
            // Tools may already be on disk from an earlier run; keep working
            // with them instead of failing outright.
            Tools.Find();
            // Usable as long as the main downloader exists, even if an update or another tool
            // failed.
            toolsReady = File.Exists(Tools.YtDlp);
            // Three outcomes: all tools present but the check failed; some tools missing; or no
            // downloader at all, in which case nothing can run.
            toolStatus.Text = toolsReady && Tools.Missing().Count == 0
                ? "Couldn't check for updates (" + e.Message + ")."
                : toolsReady
                    ? "Setup didn't finish, so some formats may be limited. Check your internet connection, then click Try again."
                    : "Couldn't set up the downloader. Check your internet connection, then click Try again.";
            toolStatus.ForeColor = Theme.Error;
            // Try again while anything is missing; the link's handler then reruns SetUpTools
            // through UpdateTools.
            updateLink.Text = Tools.Missing().Count > 0 ? "Try again" : "Check for updates";
            updateLink.Visible = true;
            if (toolsReady) version = await Tools.Version();
        }
        finally { toolsBusy = false; updateLink.Enabled = true; }
        // Runs after the finally, so jobs queued during setup start as soon as the tools are
        // usable.
        Pump();
    }

    async Task UpdateTools(bool manual)
    {
        // Updating replaces tools a running job may be using, so the request is refused instead of
        // waited for.
        if (running is not null)
        {
            toolStatus.Text = "Updates can be checked when nothing is downloading.";
            return;
        }
        // Missing tools or a failed setup send this to the full setup path instead.
        if (!toolsReady || Tools.Missing().Count > 0) { await SetUpTools(); return; }

        toolsBusy = true;
        updateLink.Enabled = false;
        toolStatus.ForeColor = Theme.Muted;
        toolStatus.Text = "Checking for downloader updates…";
        try
        {
            var before = version;
            await Tools.Update();
            version = await Tools.Version();
            settings.LastUpdateCheck = DateTime.Now;
            settings.Save();
            // A manual check reports "Updated to …" when the version string changed, else "Up to
            // date."; an automatic one adds no lead text.
            ShowToolStatus(manual ? version != before ? "Updated to " + version + "." : "Up to date." : null);
        }
        catch (Exception e) { toolStatus.Text = "Couldn't check for updates (" + e.Message + ")."; }
        finally { toolsBusy = false; updateLink.Enabled = true; Pump(); }
    }

    /// <summary>
    /// What is working and what isn't, in one place, so a video that stops at
    /// 720p is explained rather than silent.
    /// </summary>
    void ShowToolStatus(string? lead = null)
    {
        var parts = new List<string>();
        if (lead is not null) parts.Add(lead);
        parts.Add("Downloader " + version);
        // Each missing optional tool adds its own note, joined with the rest by " · ".
        if (!Tools.HasFfmpeg) parts.Add("ffmpeg isn't set up yet, so video stops at 720p and MP3 is unavailable");
        if (!Tools.HasJsRuntime) parts.Add("Deno isn't set up yet, so some YouTube formats may be missing");
        toolStatus.Text = string.Join(" · ", parts);
        toolStatus.ForeColor = Theme.Muted;
        // The link's words follow whether anything is still missing.
        updateLink.Text = Tools.Missing().Count > 0 ? "Finish setup" : "Check for updates";
        updateLink.Visible = true;
    }

    // --- size checking ---

    void SetHint(string text, bool error = false)
    {
        hint.Text = text;
        hint.ForeColor = error ? Theme.Error : Theme.Muted;
    }

    /// <summary>
    /// The one link in the box, if that's all that's there. A paste with two or
    /// more ready to go isn't measured; each quotes its own size as it downloads.
    /// </summary>
    string? SingleLink()
    {
        var links = FindLinks(urlBox.Text);
        // Zero or several links give null, which callers take as nothing to measure.
        return links.Count == 1 ? links[0] : null;
    }

    /// <summary>
    /// Says how long a playlist is and roughly how big as audio, instead of
    /// answering with a video size it doesn't have.
    /// </summary>
    async Task ProbePlaylist(string url, int version)
    {
        // A playlist already read for this link is described again straight from the cache.
        if (playlistUrl == url && playlistRead is not null)
        {
            SetHint(DescribePlaylist(playlistRead));
            return;
        }
        SetHint("Reading the playlist…");
        // The source is replaced, not reused, so StartProbe's cancel reaches this read.
        probeCts = new();
        try
        {
            var result = await PlaylistReader.Read(url, probeCts.Token);
            // A newer probe started while this read was running owns the hint now, so this result
            // is dropped, not cached.
            if (version != probeVersion) return;
            playlistUrl = url;
            playlistRead = result;
            SetHint(DescribePlaylist(result));
        }
        catch (OperationCanceledException) { /* typed on; a new read is already going */ }
        catch (Exception e) when (e is IOException or HttpRequestException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Errors are shown only when this read is still the latest, in the error color.
            if (version != probeVersion) return;
            SetHint(e.Message, error: true);
        }
    }

    string DescribePlaylist(ReadPlaylist p)
    {
        bool free = !License.Licensed;
        bool extracted = p.Service != "YouTube";
        var chosen = (Format)formatBox.SelectedItem!;
        // A free playlist is MP3 whatever is picked, and only the first 200
        // songs of anything longer.
        var format = free || (extracted && !chosen.Audio) ? Format.Mp3Audio : chosen;
        int total = p.Tracks.Count;
        // A free 250-track playlist keeps 200 tracks, and only their lengths count toward the
        // size.
        // Imports stop at PlaylistImport's cap and YouTube playlists at Download's.
        int cap = extracted ? PlaylistImport.FreeMax : Download.FreePlaylistMax;
        int kept = free ? Math.Min(total, cap) : total;

        var bits = new List<string>();
        // Names over 50 characters keep their first 47, trimmed, plus an ellipsis.
        var name = p.Name.Length > 50 ? p.Name[..47].TrimEnd() + "…" : p.Name;
        bits.Add($"{p.Service} playlist “{name}”");
        bits.Add($"{total} {(extracted ? (total == 1 ? "song" : "songs") : (total == 1 ? "video" : "videos"))}");

        if (format.Audio)
        {
            double seconds = p.Tracks.Take(kept).Sum(t => t.Seconds);
            // Bits per second: 278000 for MP3 and 130000 for M4A. An hour of MP3 is 3600 × 278000
            // / 8 = 125,100,000 bytes before Job.Size formats it; an hour of M4A is 58,500,000.
            double bitrate = format.Mp3 ? 278000 : 130000;
            // Tracks with no known length add nothing, and with no length at all the size is left
            // out.
            if (seconds > 0)
                bits.Add("about " + Job.Size(seconds * bitrate / 8) + " as " + (format.Mp3 ? "MP3" : "M4A"));
        }
        if (free && total > cap)
            bits.Add($"free playlists stop at the first {cap}");
        // MaybeMore adds a note that the list may be cut short.
        if (p.MaybeMore)
            bits.Add("Spotify shares only the first 100 songs");
        if (free && !chosen.Mp3) bits.Add("free playlists save as MP3");
        if (free && License.PlaylistsLeftToday == 0) bits.Add("today's free playlist is used");
        return string.Join(" · ", bits);
    }

    async void StartProbe()
    {
        // Always drop the in-flight one; a newer check makes it stale.
        probeCts?.Cancel();
        // The captured number identifies this probe; every await below is followed by a check
        // against it.
        var version = ++probeVersion;
        var links = FindLinks(urlBox.Text);
        // Cases in order: no link, several links, tools not ready, playlist, the same single link
        // as before, and a new single link to measure.
        if (links.Count == 0) { SetHint(HintText); return; }
        if (links.Count > 1)
        {
            SetHint($"{links.Count} links ready. Each shows its size as it downloads.");
            return;
        }
        if (!toolsReady) { SetHint("Getting ready… the size will show in a moment."); return; }

        var url = links[0];

        // Imports always read as playlists; YouTube playlists do only when the playlist box is
        // checked.
        if (Links.IsImport(url) || (playlistBox.Checked && Links.IsYouTubePlaylist(url)))
        {
            await ProbePlaylist(url, version);
            return;
        }

        // Same link, already measured: only the format may have changed, so the cached probe
        // answers.
        if (probe?.Url == url) { ShowEstimate(); return; }

        probe?.Dispose();
        probe = null;
        SetHint("Checking the size…");

        probeCts = new();
        SizeProbe next;
        try { next = await SizeProbe.Look(url, probeCts.Token); }
        catch (OperationCanceledException) { return; }                // typed on; a new probe is already going
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidOperationException)
        {
            if (version != probeVersion) return;
            SetHint("Couldn't check this link's size, but you can still try downloading it.");
            return;
        }
        // A lookup that finished after the user moved on is disposed, so only the current link's
        // probe is kept.
        if (version != probeVersion) { next.Dispose(); return; }

        probe = next;
        ShowEstimate();

        // Look up the other formats too, so switching between them is instant.
        foreach (var format in Format.All)
        {
            if (probe != next) return;       // moved on to another link
            try { await next.For(format); }
            catch (Exception e) when (e is IOException or OperationCanceledException or InvalidOperationException) { /* shown per-format, later */ }
        }
    }

    async void ShowEstimate()
    {
        // A playlist that has already been read is described from that read.
        var link = SingleLink();
        // The cached playlist counts only if the link still qualifies as one; unchecking the
        // playlist box for a YouTube playlist falls through to the single-video probe.
        if (link is not null && link == playlistUrl && playlistRead is not null
            && (Links.IsImport(link) || playlistBox.Checked))
        {
            SetHint(DescribePlaylist(playlistRead));
            return;
        }

        var current = probe;
        // No probe, or a probe for another link, means a newer StartProbe owns the hint.
        if (current is null || current.Url != link) return;
        var format = (Format)formatBox.SelectedItem!;

        // If it's already known, this says so straight away; otherwise say the
        // title and length now and come back for the size when it lands.
        var pending = current.For(format);
        // A finished lookup skips the interim text and goes straight to the size line below.
        if (!pending.IsCompleted)
        {
            SetHint(Describe(current, null, format));
        }
        try
        {
            var estimate = await pending;
            // The size is written only if the link and the selected format are still those this
            // call began with; otherwise a later call owns the hint.
            if (probe == current && Equals(formatBox.SelectedItem, format))
                SetHint(Describe(current, estimate, format));
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or InvalidOperationException)
        {
            // A failed lookup shows as a zero estimate, which Describe turns into "size not known
            // until it starts".
            if (probe == current && Equals(formatBox.SelectedItem, format))
                SetHint(Describe(current, new Estimate(0, 0), format));
        }
    }

    static string Describe(SizeProbe p, Estimate? estimate, Format format)
    {
        var bits = new List<string>();
        if (!string.IsNullOrWhiteSpace(p.Title))
            bits.Add(p.Title.Length > 70 ? p.Title[..67].TrimEnd() + "…" : p.Title);
        if (p.Duration > 0)
        {
            var ts = TimeSpan.FromSeconds(p.Duration);
            // 3725 seconds shows as "1:02:05"; 125 seconds as "2:05", with no hour part.
            bits.Add(ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}:{ts:mm\\:ss}" : $"{ts:m\\:ss}");
        }
        if (estimate is null)
            bits.Add("checking the size…");
        else if (estimate.Bytes <= 0)
            bits.Add("size not known until it starts");
        else
        {
            // MP3 is named only when the format's label says MP3 and ffmpeg is present, otherwise
            // M4A; video shows its height, such as "720p MP4", when one is known.
            var kind = format.Audio
                ? (format.Mp3 && Tools.HasFfmpeg) ? "MP3" : "M4A"
                : (estimate.Height > 0 ? $"{estimate.Height}p MP4" : "MP4");
            bits.Add("about " + Job.Size(estimate.Bytes) + " as " + kind);
        }
        return string.Join(" · ", bits);
    }
    void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // Only waiting and working jobs block closing; finished, failed or limited ones don't ask.
        var active = queue.Where(d => d.State is State.Queued or State.Running).ToList();
        if (active.Count == 0) return;

        var answer = MessageBox.Show(this,
            active.Count == 1 ? "A download is still in progress. Stop it and close?"
                              : $"{active.Count} downloads aren't finished. Stop them and close?",
            "VidPull", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer != DialogResult.Yes)
        {
            // Anything but Yes keeps the window open and every job untouched.
            e.Cancel = true;
            return;
        }
        // On Yes each active job is cancelled and the form goes on closing.
        foreach (var item in active) item.Cancel();
    }
}
