/*
 * Shows one Job as a row and redraws it in Refresh whenever the job raises Changed. A single
 * button changes meaning with the job's state: cancel, retry, unlock, or open the folder. Act
 * sends the press either to the job itself or to events the owning list handles. Arrange places
 * every child by hand from the right edge, so its arithmetic must change together with any new
 * control.
 */
using System.Diagnostics;

namespace VidPull;

/// <summary>A job as a row: name, one plain line under it, and a bar while it runs.</summary>
class DownloadCard : CardPanel
{
    /// <summary>
    /// Holds any Job, not only a Download.
    /// </summary>
    public readonly Job Download;
    public event Action<DownloadCard>? RetryRequested;
    public event Action<DownloadCard>? RemoveRequested;
    public event Action? UnlockRequested;

    readonly Label title = new() { AutoEllipsis = true, ForeColor = Theme.Text, BackColor = Theme.Card, Font = Theme.Font(10.5f, FontStyle.Bold) };
    readonly Label status = new() { AutoEllipsis = true, ForeColor = Theme.Muted, BackColor = Theme.Card, Font = Theme.Font(9f) };
    readonly ProgressLine bar = new();
    readonly Button action = Theme.Button("Cancel", false);
    readonly Button remove = Theme.Button("×", false);

    public DownloadCard(Job download)
    {
        Download = download;
        remove.Font = Theme.Font(13f);
        remove.AutoSize = false;
        remove.Padding = new Padding(0);
        // A square as tall as the action button.
        remove.Size = new Size(action.PreferredSize.Height, action.PreferredSize.Height);
        remove.Visible = false;
        new ToolTip().SetToolTip(remove, "Remove from list");
        Controls.AddRange([title, status, bar, action, remove]);
        action.Click += (_, _) => Act();
        remove.Click += (_, _) => RemoveRequested?.Invoke(this);
        // Subscribed before the first Refresh, so the row fills at once and follows every later
        // change.
        download.Changed += Refresh;
        Refresh();
    }

    public void Refresh()
    {
        Job d = Download;
        title.Text = d.Title;
        status.Text = d.Status;
        status.ForeColor = d.State == State.Failed ? Theme.Error
                         : d.State == State.Done ? Theme.Accent
                         : Theme.Muted;
        bar.Value = d.Progress;
        bar.Visible = d.State is State.Queued or State.Running;
        action.Text = d.State switch
        {
            State.Done => d.IsPlaylist || d.FilePath == null ? "Open folder" : "Show in folder",
            State.Failed or State.Canceled => "Try again",
            State.Limited => "Get unlimited",
            _ => "Cancel",
        };
        // A row can always go from the list, minus one that's running or waiting.
        remove.Visible = d.State is State.Done or State.Failed or State.Canceled or State.Limited;
        Arrange();
    }

    void Act()
    {
        Job d = Download;
        if (d.State == State.Done)
        {
            // Show the saved file itself, not just its folder.
            if (!d.IsPlaylist && d.FilePath is { } file && File.Exists(file))
                Process.Start("explorer.exe", $"/select,\"{file}\"");
            else
                Process.Start(new ProcessStartInfo(d.IsPlaylist && d.FilePath is { } given
                    ? (Directory.Exists(given) ? given : Path.GetDirectoryName(given)!)
                    : d.Folder)
                { UseShellExecute = true });
        }
        else if (d.State is State.Failed or State.Canceled)
        {
            // The card only raises the event; the owner decides how to retry.
            RetryRequested?.Invoke(this);
        }
        else if (d.State == State.Limited)
        {
            UnlockRequested?.Invoke();
        }
        else
        {
            // Queued or running, so the button reads Cancel.
            d.Cancel();
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Arrange();
    }

    void Arrange()
    {
        int titleH = title.Font.Height + S(2);
        int statusH = status.Font.Height + S(2);
        // From the top: 12 margin, title, 2 gap, status, 8 gap, 6 for the bar, then 12 margin.
        int h = S(12) + titleH + S(2) + statusH + S(8) + S(6) + S(12);
        // Setting Height only when it differs avoids re-entering Arrange through OnResize with no
        // change.
        if (Height != h) Height = h;

        int x = Width - S(12);
        if (remove.Visible)
        {
            remove.Location = new Point(x - remove.Width, (Height - remove.Height) / 2);
            x = remove.Left - S(6);
        }
        action.Location = new Point(x - action.Width, (Height - action.Height) / 2);
        int left = S(16);
        // Text never gets narrower than S(40), even when the buttons crowd the row.
        int width = Math.Max(S(40), action.Left - S(16) - left);
        title.SetBounds(left, S(12), width, titleH);
        status.SetBounds(left, title.Bottom + S(2), width, statusH);
        bar.SetBounds(left, status.Bottom + S(8), width, S(6));
    }
}
