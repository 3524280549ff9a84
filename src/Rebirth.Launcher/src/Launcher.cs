/*
 * Shows a launcher window that checks for updates unless hosted, then runs a PowerShell start
 * script from the active install folder. The script runs as a child process inside a kill-on-close
 * job. Its stdout lines are logged and scanned for markers that switch the window to running, hide
 * it, or close it. Its stderr lines only go to the log file. A one-second timer shows elapsed time
 * and fails the launch after 180 seconds without readiness. Process threads reach the form only
 * through BeginInvoke, guarded by the shared closing, ready and game fields.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal sealed class Launcher : Form
{
    private readonly Label status = new Label();
    private readonly Label hint = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button retry = new Button();
    /// <summary>
    /// Cancelled when the form closes so a pending update check stops early.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource();
    /// <summary>
    /// Restarted again once the launch begins, so the 45 s hint and the 180 s timeout count from
    /// the launch, not from the update check.
    /// </summary>
    private readonly Stopwatch elapsed = new Stopwatch();
    private readonly string root = Program.InstallRoot;
    private readonly Timer timer = new Timer();
    private readonly NotifyIcon tray = new NotifyIcon();
    /// <summary>
    /// Holds the process from the latest attempt; after Try again it is replaced, and the Exited
    /// handler compares against it.
    /// </summary>
    private Process game;
    /// <summary>
    /// Closing this handle ends every process in the job; it is set back to zero after closing so
    /// Fail and FormClosing never close it twice.
    /// </summary>
    private IntPtr job = IntPtr.Zero;
    /// <summary>
    /// Set by the login-screen marker; it stops the seconds suffix and the timeout, and decides
    /// whether a process exit closes the launcher or fails.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Set first in FormClosing so callbacks still queued from other threads stop before touching
    /// the form or the log.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Last text given to Progress; the timer re-renders it with an elapsed-seconds suffix.
    /// </summary>
    private string stage = "Getting ready";
    private StreamWriter log;
    /// <summary>
    /// Guards log, which output threads write while the UI thread replaces or disposes it.
    /// </summary>
    private readonly object logLock = new object();

    public Launcher(bool autoStart = true)
    {
        Text = "Rebirth";
        ClientSize = new Size(600, 390);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.FromArgb(10, 23, 40);
        ForeColor = Color.FromArgb(245, 236, 212);
        Font = new Font("Segoe UI", 11F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var icon = new PictureBox
        {
            Image = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rebirth.png")),
            SizeMode = PictureBoxSizeMode.Zoom,
            Bounds = new Rectangle(243, 30, 114, 114)
        };
        var name = new Label
        {
            Text = "REBIRTH",
            Font = new Font("Segoe UI", 28F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(20, 154, 560, 54)
        };
        var tagline = new Label
        {
            Text = "Your next adventure awaits.",
            ForeColor = Color.FromArgb(200, 177, 130),
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(20, 210, 560, 28)
        };
        status.SetBounds(30, 258, 540, 28);
        status.TextAlign = ContentAlignment.MiddleCenter;
        progress.SetBounds(60, 298, 480, 5);
        progress.Style = ProgressBarStyle.Marquee;
        hint.SetBounds(30, 320, 540, 25);
        hint.TextAlign = ContentAlignment.MiddleCenter;
        hint.Font = new Font("Segoe UI", 9F);
        hint.ForeColor = Color.FromArgb(156, 169, 183);
        retry.Text = "Try again";
        retry.SetBounds(230, 345, 140, 32);
        retry.Visible = false;
        retry.Click += delegate { StartGame(); };
        Controls.AddRange(new Control[] { icon, name, tagline, status, progress, hint, retry });
        tray.Icon = Icon;
        tray.Text = "Rebirth";
        var menu = new ContextMenuStrip();
        menu.Items.Add("Show launcher", null, delegate { Show(); WindowState = FormWindowState.Normal; Activate(); });
        menu.Items.Add("Exit Rebirth", null, delegate { Close(); });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += delegate { Show(); Activate(); };
        timer.Interval = 1000;
        timer.Tick += delegate
        {
            // At 12.7 s with stage "Opening Rebirth" this shows "Opening Rebirth  ·  12s", because
            // the cast truncates.
            status.Text = stage + (ready ? "" : "  ·  " + (int)elapsed.Elapsed.TotalSeconds + "s");
            if (!ready && elapsed.Elapsed.TotalSeconds > 45) hint.Text = "Still loading. First launch can take longer.";
            // Only a still-running process times out; an exited one is already handled by the
            // Exited handler.
            if (!ready && game != null && !game.HasExited && elapsed.Elapsed.TotalSeconds > 180)
                Fail("Startup took too long. Close older Rebirth clients and try again.");
        };
        if (autoStart) Shown += delegate { StartGame(); };
        FormClosing += delegate
        {
            closing = true;
            cancellation.Cancel();
            timer.Stop();
            tray.Visible = false;
            // Closing the job handle terminates the script and game, so they do not outlive the
            // launcher.
            if (job != IntPtr.Zero) { Native.CloseHandle(job); job = IntPtr.Zero; }
            lock (logLock) { if (log != null) { log.Dispose(); log = null; } }
        };
        FormClosed += delegate { tray.Dispose(); };
    }

    /// <summary>
    /// Can be called from other threads, including as the callback passed to Updates.Check, so it
    /// re-posts itself to the UI thread. A negative value gives a marquee bar; other values are
    /// clamped, so 150 shows 100.
    /// </summary>
    private void Progress(string text, int value)
    {
        if (closing) return;
        if (InvokeRequired) { BeginInvoke(new Action(delegate { Progress(text, value); })); return; }
        stage = text;
        status.Text = text;
        progress.Style = value < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        if (value >= 0) progress.Value = Math.Max(0, Math.Min(100, value));
    }

    /// <summary>
    /// The body is wrapped in try because this is async void and an escaping exception would not
    /// reach any caller. Each call, including Try again, starts a fresh attempt.
    /// </summary>
    private async void StartGame()
    {
        retry.Visible = false;
        ready = false;
        elapsed.Restart();
        timer.Start();
        try
        {
            Directory.CreateDirectory(Updates.DataRoot);
            // The previous writer is disposed before a new one truncates the file, so each attempt
            // starts an empty log.
            lock (logLock) { if (log != null) log.Dispose(); log = new StreamWriter(Path.Combine(Updates.DataRoot, Program.Hosted ? "launcher-core.log" : "launcher.log"), false, Encoding.UTF8) { AutoFlush = true }; }
            Progress("Checking for updates", -1);
            string active = Updates.Installed(root);
            // Update failures are only logged, and cancellation returns only when the form is
            // closing.
            if (!Program.Hosted) try { active = await Updates.Check(active, Progress, cancellation.Token); }
                catch (OperationCanceledException) { if (closing) return; }
                catch (Exception ex) { Log("Update check: " + ex.Message); } // Never block play for an update check.
            if (closing) return;
            Progress("Opening Rebirth", -1);
            elapsed.Restart();
            hint.Text = "Sign in on the game screen with your Rebirth account.";
            // A new job is made per attempt; Fail closed the previous one.
            job = Native.CreateKillJob();
            var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe"));
            // The script path is quoted so install folders with spaces still reach -File as one
            // argument.
            start.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Path.Combine(active, "Start-Rebirth.ps1") + "\"";
            start.WorkingDirectory = active; start.UseShellExecute = false; start.CreateNoWindow = true;
            start.RedirectStandardOutput = true; start.RedirectStandardError = true;
            start.EnvironmentVariables["REBIRTH_DESKTOP"] = "1";
            start.EnvironmentVariables["REBIRTH_ICON"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rebirth.png");
            if (Program.Hosted) start.EnvironmentVariables["REBIRTH_CORE_ACTIVE"] = "1";
            game = new Process { StartInfo = start, EnableRaisingEvents = true };
            // Subscribe before Start or a startup event can fall through the crack.
            game.OutputDataReceived += OnOutput;
            game.ErrorDataReceived += OnError;
            // Exited is raised on a pool thread, so the decision is posted to the UI thread.
            game.Exited += delegate (object sender, EventArgs args)
            {
                if (closing || !IsHandleCreated) return;
                BeginInvoke(new Action(delegate
                {
                    // Drops the exit of a process from an earlier attempt that was replaced by a
                    // retry.
                    if (!ReferenceEquals(game, sender)) return;
                    if (ready) Close(); else Fail("Rebirth could not start. Close older clients, then try again.");
                }));
            };
            game.Start();
            // A failed assignment is thrown so the catch below reports it through Fail.
            if (!Native.AssignProcessToJobObject(job, game.Handle)) throw new IOException("Could not manage the game process.");
            // Async line reading can only begin after Start; the handlers were attached earlier.
            game.BeginOutputReadLine();
            game.BeginErrorReadLine();
        }
        catch (Exception ex) { if (!closing) Fail(ex.Message); }
    }

    private void OnOutput(object sender, DataReceivedEventArgs e)
    {
        Line(e.Data);
    }

    private void OnError(object sender, DataReceivedEventArgs e)
    {
        Log(e.Data);
    }

    private void Log(string text)
    {
        // A null line marks the end of a redirected stream. Lines starting with "REBIRTH_LOGIN "
        // are never written. Writing stops once the file reaches 2097152 bytes (2 MiB), and later
        // lines are dropped.
        if (text == null || text.StartsWith("REBIRTH_LOGIN ", StringComparison.Ordinal)) return;
        lock (logLock) if (log != null && log.BaseStream.Position < 2097152) log.WriteLine(DateTimeOffset.Now.ToString("o") + " " + text);
    }

    /// <summary>
    /// Every stdout line is logged, then only the first matching marker acts. The two
    /// REBIRTH_CLIENT markers are matched anywhere in the line, and "Preparing game files" only at
    /// its start.
    /// </summary>
    private void Line(string text)
    {
        Log(text);
        if (text == null || closing || !IsHandleCreated) return;
        if (text.Contains("REBIRTH_CLIENT login-screen-ready"))
            BeginInvoke(new Action(delegate
            {
                // In hosted mode the marker is echoed on stdout so the process hosting this one
                // also sees it.
                if (Program.Hosted) Console.WriteLine("REBIRTH_CLIENT login-screen-ready");
                ready = true; timer.Stop(); Progress("Rebirth is running", 100);
                // The tray icon appears only when not hosted, so a hidden standalone window can
                // still be reopened or exited.
                hint.Text = "Close the game when you are finished."; tray.Visible = !Program.Hosted; Hide();
            }));
        else if (text.Contains("REBIRTH_CLIENT exited"))
            BeginInvoke(new Action(delegate { if (Program.Hosted) Console.WriteLine("REBIRTH_CLIENT exited"); Close(); }));
        else if (text.StartsWith("Preparing game files")) Progress("Preparing your game files", -1);
        else if (text.Contains("Game files ready")) Progress("Loading the game", -1);
    }

    /// <summary>
    /// Runs on the UI thread, reached from the timer, the catch in StartGame, or a posted Exited
    /// callback. Closing the job ends the script and game, Show restores a hidden window, and a
    /// value of 0 switches to an empty continuous bar.
    /// </summary>
    private void Fail(string message)
    {
        timer.Stop();
        if (job != IntPtr.Zero) { Native.CloseHandle(job); job = IntPtr.Zero; }
        Show();
        Progress("Unable to open Rebirth", 0);
        hint.Text = message;
        retry.Visible = true;
    }
}
