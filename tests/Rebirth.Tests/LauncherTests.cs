/*
 * Drives the Launcher form through Session, which gives each test a throwaway client whose
 * Start-Rebirth.ps1 prints chosen lines, then checks the form's labels, the tray icon and
 * launcher.log. The hosted tests instead start the built Rebirth.exe under mono with --core and
 * read what it writes to standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void OpensTheGameLogsItAndEndsWithIt()
    {
        // The script prints the REBIRTH_DESKTOP variable, writes one line to stderr and prints a
        // REBIRTH_LOGIN line, so the log assertions below can check environment passing, stderr
        // capture and that the login line is kept out of the log.
        string root = Session.Client(
            "Write-Output 'Preparing game files'\n" +
            "Write-Output \"desktop $env:REBIRTH_DESKTOP\"\n" +
            "Write-Output 'REBIRTH_LOGIN token secret'\n" +
            "[Console]::Error.WriteLine('error from the game')\n" +
            "Write-Output 'REBIRTH_CLIENT login-screen-ready'\n" +
            "Start-Sleep -Seconds 1\n" +
            "Write-Output 'REBIRTH_CLIENT exited'\n");
        // Ended waits up to 60 seconds for FormClosed, so the form must close by itself after the
        // client prints its exited line.
        using (var session = new Session(root))
            Assert.True(session.Ended());
        string log = File.ReadAllText(Session.Log);
        Assert.Contains("desktop 1", log);
        Assert.Contains("error from the game", log);
        Assert.Contains("REBIRTH_CLIENT exited", log);
        Assert.DoesNotContain("REBIRTH_LOGIN", log);
    }

    [Fact]
    public void SaysWhatWentWrongAndTriesAgain()
    {
        // The temp folder has no client/ layout, so the launcher has to report the incomplete
        // installation.
        using (var session = new Session(Path.GetTempPath()))
            Assert.True(session.WaitFor(() => session.Form.Controls.OfType<Label>().Any(label => label.Text == "The client installation is incomplete.")));
        // This client only appends "run" to runs.txt beside itself and never prints the ready
        // line; the test expects each run to end in the failure message.
        string root = Session.Client("Add-Content (Join-Path $PSScriptRoot 'runs.txt') 'run'\n");
        string runs = Path.Combine(root, "client", "runs.txt");
        using (var session = new Session(root))
        {
            Func<bool> failed = () => session.Form.Controls.OfType<Label>().Any(label => label.Text == "Unable to open Rebirth")
                && session.Form.Controls.OfType<Label>().Any(label => label.Text == "Rebirth could not start. Close older clients, then try again.")
                && session.Form.Controls.OfType<Button>().Single().Visible;
            Assert.True(session.WaitFor(failed));
            // PerformClick has to run on the form's thread, so it goes through Get with a dummy
            // result.
            session.Get(() => { session.Form.Controls.OfType<Button>().Single().PerformClick(); return 0; });
            // Two lines in runs.txt show the retry button started the client a second time, and
            // the failure state must hold again afterwards.
            Assert.True(session.WaitFor(() => File.ReadAllLines(runs).Length == 2 && failed()));
        }
    }

    [Fact]
    public void StaysInTheTrayWhilePlayingAndExitsFromIt()
    {
        // The script stays alive for 60 seconds after the ready line, so the tray state can be
        // seen while the game is still running.
        string root = Session.Client("Write-Output 'REBIRTH_CLIENT login-screen-ready'\nStart-Sleep -Seconds 60\n");
        using (var session = new Session(root))
        {
            var tray = session.Field<NotifyIcon>("tray");
            Assert.True(session.WaitFor(() => tray.Visible && !session.Form.Visible));
            session.Get(() => { tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "Exit Rebirth").PerformClick(); return 0; });
            // Ending within 10 seconds, well under the script's sleep, shows Exit closed the
            // launcher without waiting for the game.
            Assert.True(session.Ended(10));
        }
    }

    /// <summary>
    /// null leaves REBIRTH_INSTALL_ROOT unset; "/" points it at a root with no client folder.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("/")]
    public void HostedStartEndsAtOnceWithoutAnInstall(string root)
    {
        var start = Hosted(root);
        using (var launcher = Process.Start(start))
        {
            Assert.True(launcher.WaitForExit(15000));
            Assert.Equal("", launcher.StandardOutput.ReadToEnd());
        }
    }

    [Fact]
    public void HostedStartEchoesTheGameWithoutUpdating()
    {
        string root = Session.Client(
            "Write-Output \"core $env:REBIRTH_CORE_ACTIVE\"\n" +
            "Write-Output 'REBIRTH_CLIENT login-screen-ready'\n" +
            "Write-Output 'REBIRTH_CLIENT exited'\n", "1.0.0");
        // Clearing versions first lets the last assertion show that the hosted start downloaded
        // nothing.
        Session.ClearVersions();
        using (var launcher = Process.Start(Hosted(root)))
        {
            Assert.True(launcher.WaitForExit(60000));
            // Only the REBIRTH_CLIENT lines may reach stdout; the "core" line has to end up in
            // launcher-core.log instead.
            Assert.Equal(new[] { "REBIRTH_CLIENT login-screen-ready", "REBIRTH_CLIENT exited" },
                launcher.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }
        Assert.Contains("core 1", File.ReadAllText(Path.Combine(Updates.DataRoot, "launcher-core.log")));
        Assert.False(Directory.Exists(Session.Versions));
    }

    private static ProcessStartInfo Hosted(string root)
    {
        // Redirecting standard output requires UseShellExecute to be false.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Rebirth.exe") + "\" --core") { UseShellExecute = false, RedirectStandardOutput = true };
        // Removing the inherited variable first keeps the test runner's own environment out of the
        // null case.
        start.EnvironmentVariables.Remove("REBIRTH_INSTALL_ROOT");
        if (root != null) start.EnvironmentVariables["REBIRTH_INSTALL_ROOT"] = root;
        return start;
    }
}
