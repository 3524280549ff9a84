/*
 * Hosts each Launcher on one background STA thread with its own message loop, setting
 * Program.InstallRoot and Program.Hosted just before the form is built and blocking until it has
 * been shown. Tests read and act on the form only through Get and WaitFor, which marshal onto that
 * thread with Invoke. Dispose closes the form if needed and kills any game process it left behind.
 * Static helpers lay out fake client folders and clear the versions folder under Updates.DataRoot,
 * which all tests share; that shared state is why test parallelization is turned off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Runs Launchers on one UI thread, as Program.Main does, with a client made for the test.
sealed class Session : IDisposable
{
    internal static readonly string Log = Path.Combine(Updates.DataRoot, "launcher.log");
    internal static readonly string Versions = Path.Combine(Updates.DataRoot, "versions");
    /// <summary>
    /// Created once when Session is first used; every form in every test runs on this same thread.
    /// </summary>
    private static readonly Control ui = UiThread();
    internal readonly Launcher Form;
    /// <summary>
    /// Set by FormClosed; Ended waits on it and Dispose reads it to avoid closing twice.
    /// </summary>
    private readonly ManualResetEventSlim closed = new ManualResetEventSlim();

    internal Session(string root, bool hosted = false)
    {
        // These are statics, so they must be set before the form is built, and only one session
        // may be live at a time.
        Program.InstallRoot = root;
        Program.Hosted = hosted;
        var shown = new ManualResetEventSlim();
        Form = (Launcher)ui.Invoke(new Func<Launcher>(delegate
        {
            var form = new Launcher();
            // Posting the signal with BeginInvoke lets it run only after the Shown handlers have
            // returned, so the constructor resumes once showing is done.
            form.Shown += delegate { form.BeginInvoke(new Action(shown.Set)); };
            form.FormClosed += delegate { closed.Set(); };
            form.Show();
            return form;
        }));
        shown.Wait();
    }

    private static Control UiThread()
    {
        Control control = null;
        var made = new ManualResetEventSlim();
        // Reading Handle forces the window handle to exist on this thread, which Invoke from other
        // threads needs; Application.Run with no form keeps the loop going, and IsBackground keeps
        // it from holding the process open.
        var thread = new Thread(delegate () { control = new Control(); control.Handle.ToString(); made.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        made.Wait();
        return control;
    }

    // A folder with client/ laid out as Updates.RequireClient wants, running the given PowerShell.
    internal static string Client(string script, string version = "99.0.0")
    {
        // A fresh GUID folder per call keeps clients from different tests apart.
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), client = Path.Combine(root, "client");
        // Empty placeholder files are enough to satisfy the layout check.
        foreach (string file in new[] { "node/node.exe", "runtime-sso/bin/java.exe", "launcher/launcher.mjs", "lib/proxy-1.0.5.jar" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(client, file)));
            File.WriteAllText(Path.Combine(client, file), "");
        }
        File.WriteAllText(Path.Combine(client, "version.txt"), version);
        File.WriteAllText(Path.Combine(client, "Start-Rebirth.ps1"), script);
        return root;
    }

    internal static string Repo()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
        return folder;
    }

    internal static void Copy(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Strips from plus one separator: from "/a/b" and file "/a/b/x/y.txt" give "x/y.txt"
            // under to.
            string copy = Path.Combine(to, file.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
    }

    internal static void ClearVersions()
    {
        if (Directory.Exists(Versions)) Directory.Delete(Versions, true);
    }

    internal bool Ended(int seconds = 60) { return closed.Wait(seconds * 1000); }

    internal T Get<T>(Func<T> read) { return (T)Form.Invoke(read); }

    internal bool WaitFor(Func<bool> condition, int seconds = 60)
    {
        // Polls every 200 ms, evaluating the condition on the UI thread each time, until it holds
        // or the time runs out.
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
            if (Get(condition)) return true;
        return false;
    }

    internal T Field<T>(string name)
    {
        // Reads a private instance field of the form by name through reflection.
        return (T)typeof(Launcher).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Form);
    }

    public void Dispose()
    {
        // The game process is read before Close so it can still be killed if the launcher left it
        // running.
        var game = Field<Process>("game");
        if (!closed.IsSet) ui.Invoke(new Action(Form.Close));
        if (game != null && !game.HasExited) game.Kill();
    }
}
