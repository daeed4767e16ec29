/*
 * Shows a fixed, self-sizing dialog that advertises the license, opens the purchase page in the
 * default browser, and activates a pasted key. The controls stack top-down, with the key box
 * inside a rounded panel beside the Activate button, which is also the form's AcceptButton so
 * Enter presses it. CheckKey passes the typed text to License.Activate, shows any returned error,
 * and on success thanks the user and closes with DialogResult.OK. Saving the key and raising
 * License.Changed happen inside License.Activate.
 */
using System.Diagnostics;

namespace VidPull;

/// <summary>
/// Offers a license to buy and activates a pasted key.
/// </summary>
internal class LicenseDialog : Form
{
    readonly TextBox keyBox;
    readonly Button activate;
    /// <summary>
    /// Shows progress, error or success text; its colour is set for each state.
    /// </summary>
    readonly Label message;

    /// <summary>Native pixels at this screen's DPI, from pixels at 96.</summary>
    int S(int logical) => this.Scaled(logical);

    public LicenseDialog()
    {
        keyBox = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Back,
            ForeColor = Theme.Text,
            PlaceholderText = "VP-XXXX-XXXX-XXXX-XXXX",
            CharacterCasing = CharacterCasing.Upper,
        };
        activate = Theme.Button("Activate", false);
        message = new Label { AutoSize = true, ForeColor = Theme.Muted, BackColor = Theme.Back };

        Text = "Unlimited downloads";
        Font = Theme.Font(9.5f);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // The stack is placed at this padding's top-left corner further down, so these values set
        // the margin around the content.
        Padding = new Padding(S(24), S(20), S(24), S(20));

        var stack = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = Theme.Back,
            Margin = new Padding(0),
        };

        var heading = new Label
        {
            Text = "Get unlimited downloads",
            AutoSize = true,
            Font = Theme.Font(14, FontStyle.Bold),
            ForeColor = Theme.Text,
            Margin = new Padding(0, 0, 0, S(8)),
        };
        // The counts come from the License constants, so the text matches the enforced limits; a
        // zero MaximumSize height lets the label wrap at 400 logical pixels and grow downward.
        var pitch = new Label
        {
            Text = $"VidPull is free for {License.FreeVideosPerDay} video downloads and {License.FreePlaylistsPerDay} playlist a day " +
                $"(free playlists save as MP3, up to {Download.FreePlaylistMax} songs). A license removes the limits for good and lets " +
                     "playlists save in any format: one payment of $5, no subscription, on up to 3 of your PCs.",
            MaximumSize = new Size(S(400), 0),
            AutoSize = true,
            ForeColor = Theme.Muted,
            Margin = new Padding(0, 0, 0, S(16)),
        };
        var buy = Theme.Button("Buy a license · $5", true);
        buy.Margin = new Padding(0, 0, 0, S(20));
        // UseShellExecute lets the URL open in the default browser instead of being started as an
        // executable.
        buy.Click += (_, _) => Process.Start(new ProcessStartInfo(License.BuyUrl) { UseShellExecute = true });

        var keyLabel = new Label
        {
            Text = "Already bought one? Paste your key:",
            AutoSize = true,
            ForeColor = Theme.Text,
            Margin = new Padding(0, 0, 0, S(6)),
        };

        // The font is set before the host is sized, because keyBox.PreferredHeight depends on it.
        keyBox.Font = new Font(FontFamily.GenericMonospace, 11);
        var keyHost = new CardPanel(Theme.Back)
        {
            Radius = 8,
            Size = new Size(S(300), keyBox.PreferredHeight + S(18)),
            Margin = new Padding(0),
        };
        keyHost.Controls.Add(keyBox);
        // Centres the borderless box vertically with a 10-pixel inset on each side: a 40-pixel
        // host and a 22-pixel box give a top of 9.
        keyBox.SetBounds(S(10), (keyHost.Height - keyBox.Height) / 2, keyHost.Width - S(20), keyBox.Height);

        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Back, Margin = new Padding(0, 0, 0, S(8)) };
        activate.Margin = new Padding(S(8), 0, 0, 0);
        activate.Height = keyHost.Height;
        // AutoSize is turned off so the height matching the key panel and the widened width are
        // kept.
        activate.AutoSize = false;
        activate.Width = activate.PreferredSize.Width + S(8);
        row.Controls.AddRange(new Control[] { keyHost, activate });

        message.MaximumSize = new Size(S(400), 0);
        stack.Controls.AddRange(new Control[] { heading, pitch, buy, keyLabel, row, message });
        stack.Location = new Point(Padding.Left, Padding.Top);
        Controls.Add(stack);

        AcceptButton = activate;
        activate.Click += async (_, _) => await CheckKey();

        // A key somebody just copied is usually the one they want: let Enter do the obvious thing.
        if (Clipboard.ContainsText() && Clipboard.GetText().Trim().ToUpperInvariant().StartsWith("VP-"))
            keyBox.Text = Clipboard.GetText().Trim();
    }

    async Task CheckKey()
    {
        // Disabling the button stops a second click or Enter from starting another activation
        // while this one awaits the server.
        activate.Enabled = false;
        message.ForeColor = Theme.Muted;
        message.Text = "Checking your key…";

        // Returns null on success, or a message for an empty key, a rejected key, a server error
        // or no connection.
        var error = await License.Activate(keyBox.Text);
        activate.Enabled = true;

        if (error is not null)
        {
            message.ForeColor = Theme.Error;
            message.Text = error;
            return;
        }

        message.ForeColor = Theme.Accent;
        message.Text = "Thank you! Downloads are now unlimited on this PC.";
        // The pause keeps the thank-you readable; setting DialogResult then closes the modal
        // dialog.
        await Task.Delay(1400);
        DialogResult = DialogResult.OK;
    }
}
