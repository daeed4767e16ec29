/*
 * Drives real Windows Forms code: a modal prompt is answered by a timer that clicks one of its
 * buttons, and settings are saved and then loaded again.
 */
using VidPull;

namespace VidPull.Tests;

/// <summary>Needs a display: tests/run gives it Xvfb's.</summary>
public class WindowTests
{
    [Fact]
    public void PromptReturnsTheButtonClicked()
    {
        // The timer ticks on this thread while the modal prompt is running. It clicks the named
        // button on the newest open form, which ends Show.
        int Click(string text)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                var form = Application.OpenForms.Cast<Form>().Last();
                Descendants(form).OfType<Button>().First(b => b.Text == text).PerformClick();
            };
            timer.Start();
            return Prompt.Show(null, "Add VidPull to your Start menu?", "…", "Install", "Not now");
        }
        // Show returns the position of the clicked button among its two button arguments: 1 for
        // "Not now" and 0 for "Install".
        Assert.Equal(1, Click("Not now"));
        Assert.Equal(0, Click("Install"));
    }

    [Fact]
    public void ChoicesAreBackAfterARestart()
    {
        // A fresh Load after Save must read back the stored values rather than defaults.
        var settings = Settings.Load();
        settings.Format = 4;
        settings.SaveFolder = "/tmp/somewhere else";
        settings.Save();
        var again = Settings.Load();
        Assert.Equal((4, "/tmp/somewhere else"), (again.Format, again.SaveFolder));
    }

    /// <summary>
    /// Visits every nested control depth first, so buttons inside panels are found too.
    /// </summary>
    static IEnumerable<Control> Descendants(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));
}
