using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

// Turvex launcher. Extracts the bundled PowerShell scripts + UI assets to
// %LOCALAPPDATA% (rewriting only changed files), then starts them via powershell.exe -STA.
internal static class Program
{
    private static readonly string[] Files = new string[] { "PCCleaner.ps1", "CleanerCore.ps1", "MainWindow.xaml", "app.ico", "app-bg.jpg", "Widget.ps1", "Widget.xaml" };
    private const string AppMutex = @"Local\ObberaClean.App";
    private const string LaunchMutex = @"Local\ObberaClean.Launching";

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);

    [STAThread]
    private static int Main(string[] args)
    {
        bool widget = false;
        bool restart = false;
        foreach (string a in args)
        {
            if (string.Equals(a, "/widget", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "-widget", StringComparison.OrdinalIgnoreCase))
                widget = true;
            if (string.Equals(a, "/restart", StringComparison.OrdinalIgnoreCase))
                restart = true;
        }

        // Single-instance guard. The widget skips it. A top-level launch is
        // serialized: if another Turvex is already up, bring it forward and
        // exit. On /restart, wait for the previous UI mutex to disappear before taking over.
        Mutex launchGuard = null;
        try
        {
            if (!widget)
            {
                if (restart)
                    for (int i = 0; i < 50 && Exists(AppMutex); i++) Thread.Sleep(200);

                bool createdNew;
                launchGuard = new Mutex(true, LaunchMutex, out createdNew);
                if (!createdNew || Exists(AppMutex))
                {
                    // ReleaseMutex throws when the thread does not own the mutex, and with
                    // createdNew false this thread never acquired it.
                    if (createdNew) launchGuard.ReleaseMutex();
                    launchGuard.Dispose();
                    launchGuard = null;
                    BringToFront();
                    return 0;
                }
            }

            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObberaClean", "app");
            Directory.CreateDirectory(dir);
            Assembly asm = Assembly.GetExecutingAssembly();

            foreach (string name in Files)
            {
                byte[] data;
                using (Stream s = asm.GetManifestResourceStream(name))
                using (MemoryStream ms = new MemoryStream())
                {
                    // A missing resource leaves s null, and the exception ends in the error box
                    // with exit code 1.
                    s.CopyTo(ms);
                    data = ms.ToArray();
                }
                string fp = Path.Combine(dir, name);
                // Skip rewriting identical files.
                if (!File.Exists(fp) || !Same(File.ReadAllBytes(fp), data))
                    File.WriteAllBytes(fp, data);
            }

            string ps = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
            string script = Path.Combine(dir, widget ? "Widget.ps1" : "PCCleaner.ps1");
            ProcessStartInfo psi = new ProcessStartInfo(ps,
                "-NoProfile -ExecutionPolicy Bypass -STA -WindowStyle Hidden -File \"" + script + "\"");
            // EnvironmentVariables takes effect only when UseShellExecute is false.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = dir;
            // Tell the script which executable hosts it.
            psi.EnvironmentVariables["PCCLEANER_EXE"] = Application.ExecutablePath;
            Process p = Process.Start(psi);

            // Keep the launch guard until the real UI owns AppMutex (or the child exits).
            if (launchGuard != null)
            {
                // Waits at most 150 × 200 ms = 30 s, so a child that dies early or never opens the
                // UI cannot hold the guard forever.
                for (int i = 0; i < 150 && !p.HasExited && !Exists(AppMutex); i++) Thread.Sleep(200);
                // A mutex must be released by the thread that acquired it, so this stays on the
                // Main thread that created it.
                launchGuard.ReleaseMutex();
                launchGuard.Dispose();
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Free the launch guard before the modal box, so other launches do not wait on a
            // launch that has already failed.
            if (launchGuard != null) { launchGuard.ReleaseMutex(); launchGuard.Dispose(); }
            MessageBox.Show("Turvex could not start:\n\n" + ex.Message, "Turvex",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // True while another instance holds the named mutex. UnauthorizedAccessException
    // means the mutex exists but we cannot open it.
    private static bool Exists(string name)
    {
        try { Mutex m; if (Mutex.TryOpenExisting(name, out m)) { m.Dispose(); return true; } return false; }
        catch (UnauthorizedAccessException) { return true; }
        catch { return false; }
    }

    private static void BringToFront()
    {
        // Searches for up to 150 × 200 ms = 30 s, giving a starting instance time to show its
        // window.
        for (int j = 0; j < 150; j++)
        {
            foreach (Process pr in Process.GetProcessesByName("powershell"))
            {
                try
                {
                    IntPtr h = pr.MainWindowHandle;
                    if (h != IntPtr.Zero && (pr.MainWindowTitle.StartsWith("Lorsatia", StringComparison.OrdinalIgnoreCase) ||
                                             pr.MainWindowTitle.StartsWith("Obbera Clean", StringComparison.OrdinalIgnoreCase)))
                    {
                        // 9 is SW_RESTORE, which un-minimizes the window before it is focused.
                        if (IsIconic(h)) ShowWindow(h, 9);
                        SetForegroundWindow(h);
                        return;
                    }
                }
                catch { }
            }
            // Keep looking only while another instance still holds one of the mutexes.
            if (!(Exists(AppMutex) || Exists(LaunchMutex))) return;
            Thread.Sleep(200);
        }
    }

    private static bool Same(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }
}
