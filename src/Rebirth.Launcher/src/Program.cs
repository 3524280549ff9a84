/*
 * Entry point that picks standalone or hosted mode and runs one launcher window per mode per
 * session. A sole "--core" argument selects hosted mode, which requires REBIRTH_INSTALL_ROOT
 * naming a folder with a client subfolder and otherwise exits silently. Before the form starts, it
 * sets TLS 1.2, the taskbar app ID and a named mutex.
 */
using System;
using System.Windows.Forms;

internal static class Program
{
    internal static bool Hosted;
    internal static string InstallRoot = AppDomain.CurrentDomain.BaseDirectory;

    [STAThread]
    private static void Main(string[] args)
    {
        Hosted = args.Length == 1 && args[0] == "--core";
        if (Hosted)
        {
            string value = Environment.GetEnvironmentVariable("REBIRTH_INSTALL_ROOT");
            // For example, a value of C:\Games\Rebirth passes only if C:\Games\Rebirth\client
            // exists.
            if (String.IsNullOrWhiteSpace(value) || !System.IO.Directory.Exists(System.IO.Path.Combine(value, "client"))) return;
            InstallRoot = System.IO.Path.GetFullPath(value);
        }
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        Native.SetCurrentProcessExplicitAppUserModelID("RebirthRS.Game");
        bool created;
        // Each mode uses its own Local\ mutex, held until Application.Run returns, so a second
        // copy of the same mode only shows the message.
        using (new System.Threading.Mutex(true, Hosted ? "Local\\RebirthRS.Core" : "Local\\RebirthRS.Desktop", out created))
        {
            if (!created)
            {
                MessageBox.Show("Rebirth is already open. Check the game window or the Rebirth tray icon.", "Rebirth");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Launcher());
        }
    }
}
