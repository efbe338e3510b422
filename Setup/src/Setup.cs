using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Markup;
using Microsoft.Win32;

// Lorsatia setup. Installs the single-file Lorsatia.exe, adds a
// desktop shortcut and an Uninstall entry in Settings > Apps, and can later be
// run with /uninstall to take the same files off the PC again.
static class Setup
{
    const string AppName = "Lorsatia";
    const string Version = "1.1.0";
    const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObberaClean";
    const string ExeName = "Lorsatia.exe";
    const string UninstallerName = "Uninstall.exe";
    // The app's former name. Installs made under it are tidied up (shortcuts, startup entry,
    // old .exe) so they do not linger next to the current one.
    const string OldName = "Obbera Clean";
    const string OldExeName = "Obbera Clean.exe";
    const string LegacyName = "PC Cleaner";
    const string LegacyRegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PCCleaner";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    const string RunName = "Lorsatia";
    static readonly Brush White = Brushes.White;
    static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(0x4F, 0x6B, 0xFF));
    static readonly Brush Faded = new SolidColorBrush(Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF));
    static readonly Brush FadedLine = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF));
    static readonly string LogFile = Path.Combine(Path.GetTempPath(), AppName + " Setup.log");

    static Window win;
    static bool uninstallMode;
    static bool busy;
    /// <summary>
    /// Holds "welcome", "options", "progress", "failed", "done" or "uninstall"; OnPrimary and
    /// OnSecondary act on it.
    /// </summary>
    static string state;
    static string installedDir;
    static bool crashShown;
    static bool autoStart;
    // The desktop widget can be open while this runs (uninstalling, or updating in place),
    // which would hold the .exe locked. This records whether the widget was closed for that,
    // so an update can bring it back up afterwards.
    static bool widgetWasOpen = false;

    [STAThread]
    static void Main(string[] args)
    {
        if (!HasNet45())
        {
            System.Windows.Forms.MessageBox.Show(AppName + " needs Microsoft .NET Framework 4.5 or newer, which this PC does not have.\n\n" +
                "Install .NET Framework 4.8 from Microsoft's website (search for \"Download .NET Framework 4.8\"), then run this setup again.",
                AppName + " Setup", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        // Registered before any window exists, so errors while the window loads are also logged.
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Crashed(e.ExceptionObject as Exception, true);
        // Logged and marked observed, so it is only recorded and not raised again.
        TaskScheduler.UnobservedTaskException += (s, e) => { Log("Unobserved task error", e.Exception); e.SetObserved(); };

        try { Run(args); }
        catch (Exception ex) { Crashed(ex, true); }
    }

    // A "Release" value of 378389 or higher means .NET Framework 4.5 or newer is installed;
    // a missing entry means it is not.
    static bool HasNet45()
    {
        try
        {
            // Reads the 32-bit registry view, whatever the bitness of this process.
            using (RegistryKey root = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                object release = key == null ? null : key.GetValue("Release");
                // Release must be a DWORD; a value of any other type counts as not installed.
                return release is int && (int)release >= 378389;
            }
        }
        catch { return true; } // not sure -- let it try rather than block a machine that has it
    }

    static void Log(string what, Exception ex)
    {
        // Appends to the same file on every run; a failed write is ignored so logging never throws
        // from an error path.
        try { File.AppendAllText(LogFile, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + what + "\r\nWindows " + WindowsName() + ", " + (Environment.Is64BitOperatingSystem ? 64 : 32) + "-bit Windows, " + (Environment.Is64BitProcess ? 64 : 32) + "-bit process, .NET " + Environment.Version + ", step: " + (state ?? "start") + "\r\n" + ex + "\r\n\r\n"); }
        catch { }
    }

    static string WindowsName()
    {
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                // A missing key or value ends in the catch, which falls back to the OSVersion
                // string.
                return key.GetValue("ProductName") + " (build " + key.GetValue("CurrentBuild") + ")";
            }
        }
        catch { return Environment.OSVersion.VersionString; }
    }

    // One place for every problem path, so the user always sees the same message and
    // where the details went. The message is shown only once.
    static void Crashed(Exception ex, bool fatal)
    {
        Log(fatal ? "Setup stopped because of an error" : "Error", ex);
        // Every error is logged, but the message box appears at most once.
        if (crashShown) return;
        crashShown = true;
        try { System.Windows.Forms.MessageBox.Show(AppName + " Setup ran into a problem and has to close:\n\n" + (ex == null ? "Unknown error" : ex.Message) + "\n\nThe details were saved to:\n" + LogFile + "\n\nPlease send that file to support so it can be fixed.", AppName + " Setup", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); }
        catch { }
    }

    static void Run(string[] args)
    {
        string self = Assembly.GetExecutingAssembly().Location;
        // Either the /uninstall switch or running as the copied Uninstall.exe puts setup into
        // uninstall mode.
        uninstallMode = args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
                        || Path.GetFileName(self).Equals(UninstallerName, StringComparison.OrdinalIgnoreCase);

        using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(RegKey))
        {
            if (existing != null) installedDir = existing.GetValue("InstallLocation") as string;
        }
        // Without an uninstall entry, the folder this uninstaller runs from is taken as the
        // install folder.
        if (uninstallMode && string.IsNullOrEmpty(installedDir)) installedDir = Path.GetDirectoryName(self);

        System.Windows.Application app = new System.Windows.Application();
        app.DispatcherUnhandledException += (s, e) =>
        {
            Log("Error in the setup window", e.Exception);
            e.Handled = true; // do not let WPF show its own dialog on top of this
            try
            {
                // Reset first so a later Close() is not cancelled by the Closing handler.
                busy = false;
                Fail(uninstallMode ? "Uninstall did not finish" : "Installation did not finish", e.Exception);
            }
            catch (Exception eh) { Crashed(eh, true); Environment.Exit(1); }
        };

        // A missing or broken Setup.xaml throws here and reaches Crashed through Main.
        win = (Window)XamlReader.Load(Res("Setup.xaml"));
        // The icon and background photo are optional, but the logo is not guarded, so a bad logo
        // stops setup.
        try { win.Icon = BitmapFrame.Create(Res("app.ico")); } catch { }
        BitmapImage logo = new BitmapImage();
        // OnLoad reads the whole stream during EndInit.
        logo.BeginInit(); logo.StreamSource = Res("logo.png"); logo.CacheOption = BitmapCacheOption.OnLoad; logo.EndInit();
        Get<Image>("logo").Source = logo;
        try
        {
            BitmapImage photo = new BitmapImage();
            photo.BeginInit(); photo.StreamSource = Res("setup-bg.jpg"); photo.CacheOption = BitmapCacheOption.OnLoad; photo.EndInit();
            ImageBrush brush = new ImageBrush(photo); brush.Stretch = Stretch.UniformToFill; brush.AlignmentX = AlignmentX.Center; brush.AlignmentY = AlignmentY.Center;
            Get<Border>("photo").Background = brush;
        }
        catch { }
        Get<TextBlock>("txtVersion").Text = "Version " + Version;

        win.MouseLeftButtonDown += (s, e) => { try { win.DragMove(); } catch { } };
        win.KeyDown += (s, e) => { if (e.Key == Key.Escape && !busy) win.Close(); };
        // While an install or uninstall runs, every way of closing the window is cancelled here,
        // including Escape and the close button.
        win.Closing += (s, e) => { if (busy) e.Cancel = true; };
        Get<Button>("btnClose").Click += (s, e) => win.Close();
        Get<Button>("btnMin").Click += (s, e) => win.WindowState = WindowState.Minimized;
        Get<Button>("btnPrimary").Click += (s, e) => OnPrimary();
        Get<Button>("btnSecondary").Click += (s, e) => OnSecondary();
        Get<Button>("btnBrowse").Click += (s, e) => Browse();

        // The default is the per-user Programs folder under LocalApplicationData.
        string fresh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);
        string previous = installedDir;
        // A previous version was installed from this very setup under its old name ("Obbera
        // Clean") and already has a "Obbera Clean" folder here. Offer that folder as where
        // Lorsatia should go instead, so a reinstall replaces the old files rather than
        // leaving both sitting there (RemoveOldNameInstall then removes the leftover one).
        if (!string.IsNullOrEmpty(previous) && Path.GetFileName(previous.TrimEnd('\\')).Equals(OldName, StringComparison.OrdinalIgnoreCase))
            previous = Path.Combine(Path.GetDirectoryName(previous.TrimEnd('\\')), AppName);
        // A folder from an earlier install takes priority over the default.
        Get<TextBox>("tbPath").Text = !string.IsNullOrEmpty(previous) ? previous : fresh;

        if (uninstallMode)
        {
            Get<TextBlock>("lbl1").Text = "Confirm"; Get<TextBlock>("lbl2").Text = "Remove"; Get<TextBlock>("lbl3").Text = "Finish";
            // Uninstall shows only three steps, so "done" as step 4 marks all three finished.
            Get<UIElement>("step4").Visibility = Visibility.Collapsed; Get<UIElement>("line3").Visibility = Visibility.Collapsed;
            win.Title = "Uninstall " + AppName;
            Show("uninstall");
        }
        else
        {
            // The update banner shows if either the current or the old-name program is in the
            // installed folder.
            if (!string.IsNullOrEmpty(installedDir) && (File.Exists(Path.Combine(installedDir, ExeName)) || File.Exists(Path.Combine(installedDir, OldExeName))))
                Get<UIElement>("bannerUpdate").Visibility = Visibility.Visible;
            Show("welcome");
        }

        app.Run(win);
    }

    // ---------------- screens ----------------

    static void Show(string newState)
    {
        state = newState;
        string[] pages = { "pageWelcome", "pageOptions", "pageProgress", "pageDone", "pageUninstall" };
        // Any other state, such as "progress" or "failed", shows the progress page, so a failure
        // is reported there.
        string visible = newState == "welcome" ? "pageWelcome" : newState == "options" ? "pageOptions" : newState == "done" ? "pageDone" : newState == "uninstall" ? "pageUninstall" : "pageProgress";
        foreach (string p in pages)
        {
            UIElement page = Get<UIElement>(p);
            bool show = p == visible;
            page.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show)
            {
                // Fade and glide the page in from the right.
                page.Opacity = 0;
                TranslateTransform t = new TranslateTransform(18, 0);
                page.RenderTransform = t;
                page.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)));
                t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(320)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
        }
        Button primary = Get<Button>("btnPrimary"), secondary = Get<Button>("btnSecondary");
        primary.Visibility = Visibility.Visible; secondary.Visibility = Visibility.Visible;
        primary.Background = AccentBrush;
        switch (newState)
        {
            case "welcome": SetStep(1); primary.Content = "Next"; secondary.Content = "Cancel"; break;
            case "options": SetStep(2); primary.Content = "Install"; secondary.Content = "Back"; break;
            case "progress": SetStep(uninstallMode ? 2 : 3); primary.Visibility = Visibility.Collapsed; secondary.Visibility = Visibility.Collapsed; break;
            // The step indicator is left as it was at the point of failure.
            case "failed": primary.Content = "Close"; secondary.Visibility = Visibility.Collapsed; break;
            // Install finishes at 5 so all four dots show as done.
            case "done": SetStep(uninstallMode ? 4 : 5); primary.Content = "Finish"; secondary.Visibility = Visibility.Collapsed; break;
            case "uninstall": SetStep(1); primary.Content = "Uninstall"; secondary.Content = "Cancel";
                primary.Background = new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D)); break; // red, like a destructive action
        }
        primary.Focus();
    }

    static void SetStep(int current)
    {
        for (int i = 1; i <= 4; i++)
        {
            Border dot = Get<Border>("dot" + i); TextBlock num = Get<TextBlock>("num" + i); TextBlock lbl = Get<TextBlock>("lbl" + i);
            if (i < current) { dot.Background = White; dot.BorderBrush = White; num.FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"); num.Text = "\uE73E"; num.Foreground = AccentBrush; lbl.Foreground = White; lbl.FontWeight = FontWeights.Normal; }
            else if (i == current) { dot.Background = White; dot.BorderBrush = White; num.FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); num.Text = i.ToString(); num.Foreground = AccentBrush; lbl.Foreground = White; lbl.FontWeight = FontWeights.SemiBold; }
            else { dot.Background = Brushes.Transparent; dot.BorderBrush = FadedLine; num.FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); num.Text = i.ToString(); num.Foreground = Faded; lbl.Foreground = Faded; lbl.FontWeight = FontWeights.Normal; }
            if (i < 4) Get<Border>("line" + i).Background = i < current ? White : FadedLine;
        }
    }

    static void OnPrimary()
    {
        switch (state)
        {
            case "welcome": Show("options"); break;
            case "options": Install(); break;
            case "uninstall": Uninstall(); break;
            case "failed": win.Close(); break;
            case "done":
                if (!uninstallMode && Get<CheckBox>("chkLaunch").IsChecked == true)
                    try { Process.Start(new ProcessStartInfo(Path.Combine(installedDir, ExeName)) { UseShellExecute = true, WorkingDirectory = installedDir }); } catch { }
                // Bring the desktop widget back up if it starts with Windows or was open before.
                // An update closes the old widget before replacing the .exe (to free it), and this
                // puts it back so it runs the new version at once instead of after the next login.
                if (!uninstallMode && (autoStart || widgetWasOpen))
                    try { Process.Start(new ProcessStartInfo(Path.Combine(installedDir, ExeName), "/widget") { UseShellExecute = true, WorkingDirectory = installedDir }); } catch { }
                // Started just before the window closes, so the setup process is about to exit.
                if (uninstallMode) ScheduleSelfCleanup();
                win.Close();
                break;
        }
    }

    static void OnSecondary()
    {
        if (state == "options") { Show("welcome"); return; }
        win.Close();
    }

    static void Browse()
    {
        using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
        {
            dlg.Description = "Choose where to install " + AppName;
            TextBox box = Get<TextBox>("tbPath");
            // Opens the dialog at the parent of the current path: "C:\Apps\Lorsatia" starts at
            // "C:\Apps".
            string start = Path.GetDirectoryName(box.Text.TrimEnd('\\'));
            if (!string.IsNullOrEmpty(start) && Directory.Exists(start)) dlg.SelectedPath = start;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string chosen = dlg.SelectedPath;
                // Adds the app folder unless the chosen folder already has that name: "D:\Tools"
                // becomes "D:\Tools\Lorsatia".
                if (!Path.GetFileName(chosen.TrimEnd('\\')).Equals(AppName, StringComparison.OrdinalIgnoreCase)) chosen = Path.Combine(chosen, AppName);
                box.Text = chosen;
            }
        }
    }

    static bool IsAppRunning()
    {
        // Looks for a PowerShell window titled after the app or one of its former names.
        return Process.GetProcessesByName("powershell").Any(p =>
        {
            try
            {
                string t = p.MainWindowTitle;
                // "PC Cleaner" is the oldest name; its own setup window is not counted.
                return t.StartsWith(AppName, StringComparison.OrdinalIgnoreCase) || t.StartsWith(OldName, StringComparison.OrdinalIgnoreCase) || (t.StartsWith(LegacyName, StringComparison.OrdinalIgnoreCase) && !t.StartsWith(LegacyName + " Setup", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        });
    }

    static void SetAutoStart(string command)
    {
        // Sets or clears the Run entry, drops the old name's entry, and removes any
        // StartupApproved state left for either name.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            // With false, DeleteValue does nothing when the value is missing.
            if (command != null) k.SetValue(RunName, command); else k.DeleteValue(RunName, false);
            k.DeleteValue(OldName, false); // startup entry under the old name
        }
        try
        {
            // Opened rather than created, because this key may not exist.
            using (RegistryKey ap = Registry.CurrentUser.OpenSubKey(ApprovedKey, true))
            { if (ap != null) { ap.DeleteValue(RunName, false); ap.DeleteValue(OldName, false); } }
        }
        catch { }
    }

    static void CloseWidget()
    {
        Mutex m;
        // The handle is disposed at once because holding it would keep the mutex alive, and the
        // polling below would then never see the widget go away.
        if (!Mutex.TryOpenExisting(@"Local\ObberaClean.Widget", out m)) return;
        m.Dispose();
        widgetWasOpen = true; // remember, so an update can bring the widget back afterwards
        EventWaitHandle q;
        if (EventWaitHandle.TryOpenExisting(@"Local\ObberaClean.Widget.Quit", out q)) { q.Set(); q.Dispose(); }
        // Polls up to 100 times at 200 ms, so about 20 seconds; if the widget is still there after
        // that, setup carries on anyway.
        for (int i = 0; i < 100; i++)
        {
            Thread.Sleep(200);
            if (!Mutex.TryOpenExisting(@"Local\ObberaClean.Widget", out m)) return;
            m.Dispose();
        }
    }

    // Returns false if the user chooses to cancel rather than close the running app.
    static bool EnsureAppClosed()
    {
        CloseWidget();
        // Asks again until the app is gone or the user cancels.
        while (IsAppRunning())
        {
            MessageBoxResult r = MessageBox.Show(win, AppName + " is open right now.\n\nClose it, then click OK to continue.", win.Title, MessageBoxButton.OKCancel, MessageBoxImage.Information);
            if (r != MessageBoxResult.OK) return false;
        }
        return true;
    }

    static async void Install()
    {
        // Runs before busy is set, so cancelling here leaves the options page as it was.
        if (!EnsureAppClosed()) return;
        // Removes spaces and the quotes that come with a pasted path.
        string dir = Get<TextBox>("tbPath").Text.Trim().Trim('"');
        // GetFullPath throws on an unusable path; the user stays on the options page to correct
        // it.
        try { dir = Path.GetFullPath(dir); } catch { MessageBox.Show(win, "Please choose a valid folder.", AppName + " Setup", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        bool wantDesktop = Get<CheckBox>("chkDesktop").IsChecked == true, wantStart = Get<CheckBox>("chkStart").IsChecked == true;
        autoStart = Get<CheckBox>("chkAutoStart").IsChecked == true;
        busy = true; SetProgressTitles("Installing " + AppName, "This only takes a moment.");
        Show("progress");

        try
        {
            await Step("Preparing...", 8);
            Directory.CreateDirectory(dir);

            await Step("Copying " + AppName + "...", 35);
            string target = Path.Combine(dir, ExeName);
            // File.Create overwrites an existing program, which is why the app and widget were
            // closed first.
            using (Stream data = Res("app.exe")) using (FileStream file = File.Create(target)) data.CopyTo(file);
            string self = Assembly.GetExecutingAssembly().Location;
            string uninst = Path.Combine(dir, UninstallerName);
            // When this already runs as the installed uninstaller, there is nothing to copy.
            if (!string.Equals(Path.GetFullPath(self), uninst, StringComparison.OrdinalIgnoreCase))
                File.Copy(self, uninst, true);

            await Step("Creating shortcuts...", 62);
            string desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");
            string startLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");
            // An unticked option removes an existing shortcut, so a reinstall matches the current
            // choices.
            if (wantDesktop) MakeShortcut(desktopLnk, target, dir); else DeleteFile(desktopLnk);
            if (wantStart) MakeShortcut(startLnk, target, dir); else DeleteFile(startLnk);

            await Step("Setting up the desktop widget...", 70);
            // null clears the startup entry when auto-start was not chosen.
            SetAutoStart(autoStart ? ("\"" + target + "\" /widget") : null);

            await Step("Tidying up the old version...", 78);
            RemoveLegacyInstall();
            // installedDir still holds the previous install location at this point; it is only
            // switched to the new folder after everything succeeds.
            RemoveOldNameInstall(installedDir, dir);

            await Step("Registering with Windows...", 88);
            // Written under CurrentUser, so the Apps entry applies only to this user.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKey))
            {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", AppName);
                key.SetValue("DisplayIcon", target + ",0");
                key.SetValue("InstallLocation", dir);
                key.SetValue("UninstallString", "\"" + uninst + "\" /uninstall");
                key.SetValue("QuietUninstallString", "\"" + uninst + "\" /uninstall");
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // EstimatedSize is in kilobytes: 3,145,728 + 524,288 bytes gives 3,670,016 / 1024
                // = 3584. Math.Max keeps it at 1 or more for tiny files.
                key.SetValue("EstimatedSize", (int)Math.Max(1, ((new FileInfo(target).Length) + (new FileInfo(uninst).Length)) / 1024), RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            await Step("All done", 100);
            await System.Threading.Tasks.Task.Delay(350);
            // Updated only after success, so Finish launches the program from the new folder.
            installedDir = dir;
            busy = false;
            Get<TextBlock>("doneTitle").Text = AppName + " is ready";
            string where = wantDesktop ? "You will find its icon on your desktop" : wantStart ? "You will find it in the Start menu" : "It was installed to " + dir;
            Get<TextBlock>("doneSub").Text = where + ". To remove it later, use Settings > Apps.";
            Show("done");
        }
        catch (Exception ex) { Log("Install failed", ex); Fail("Installation did not finish", ex); }
    }

    // Removes a previous install that came from this same setup under its old name ("Obbera Clean"):
    // its shortcuts, its old .exe, and the old install folder itself once that is empty (only its
    // own files if that old folder is where this version was installed too).
    static void RemoveOldNameInstall(string oldDir, string newDir)
    {
        try
        {
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), OldName + ".lnk"));
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), OldName + ".lnk"));
            // Old shortcuts are removed even when the old folder is gone.
            if (string.IsNullOrEmpty(oldDir) || !Directory.Exists(oldDir)) return; // nothing there to remove, or the folder is already gone
            DeleteFile(Path.Combine(oldDir, OldExeName));
            // Both paths are made full and lose any trailing backslash, so "C:\Apps\Lorsatia\" and
            // "C:\Apps\Lorsatia" count as the same folder.
            string oldNorm = Path.GetFullPath(oldDir).TrimEnd('\\'), newNorm = Path.GetFullPath(newDir).TrimEnd('\\');
            // Only take down the old folder when it is a DIFFERENT place from where this new
            // version just installed its own files (which can be the very same folder, since
            // the folder offer in Run steers a reinstall back into it).
            if (!oldNorm.Equals(newNorm, StringComparison.OrdinalIgnoreCase))
            {
                DeleteFile(Path.Combine(oldDir, UninstallerName));
                TryRemoveEmptyDir(oldDir);
            }
        }
        catch { }
    }

    // An earlier version of this app was distributed as "PC Cleaner". A reinstall takes its
    // visible traces away too (shortcuts, the Apps & Features entry, its private app folder).
    // Its cleanup log is history, so it is merged into ...\ObberaClean\app before the old
    // folder is removed -- the user does not lose his history on updating.
    static void RemoveLegacyInstall()
    {
        // Any failure ends the whole tidy-up silently, so the later steps are skipped and the
        // install still goes on.
        try
        {
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), LegacyName + ".lnk"));
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), LegacyName + ".lnk"));

            string legacyDir = null;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(LegacyRegKey))
            { if (k != null) legacyDir = k.GetValue("InstallLocation") as string; }
            if (!string.IsNullOrEmpty(legacyDir) && Directory.Exists(legacyDir))
            {
                DeleteFile(Path.Combine(legacyDir, LegacyName + ".exe"));
                DeleteFile(Path.Combine(legacyDir, UninstallerName));
                TryRemoveEmptyDir(legacyDir);
            }
            // With false, a missing legacy entry does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(LegacyRegKey, false);

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string old = Path.Combine(localAppData, "PCCleaner"), oldApp = Path.Combine(old, "app");
            if (Directory.Exists(oldApp))
            {
                string oldLog = Path.Combine(oldApp, "cleanup-log.txt");
                string newApp = Path.Combine(localAppData, "ObberaClean", "app"); string newLog = Path.Combine(newApp, "cleanup-log.txt"); // merge, don't overwrite history
                // If a history file already exists, the old text is appended to it; otherwise the
                // old file is copied over as the new one.
                if (File.Exists(oldLog)) { Directory.CreateDirectory(newApp); if (File.Exists(newLog)) File.AppendAllText(newLog, File.ReadAllText(oldLog)); else File.Copy(oldLog, newLog); }
                // Every file left in the old app folder goes, including the log, which was merged
                // just above.
                foreach (string f in Directory.GetFiles(oldApp)) DeleteFile(f);
                TryRemoveEmptyDir(oldApp);
            }
            // Removed only if empty, so anything else the user kept under PCCleaner stays, along
            // with the folder.
            TryRemoveEmptyDir(old);
        }
        catch { }
    }

    static async void Uninstall()
    {
        if (!EnsureAppClosed()) return;
        bool removeLog = Get<CheckBox>("chkRemoveLog").IsChecked == true;
        busy = true; SetProgressTitles("Removing " + AppName, "This only takes a moment.");
        Show("progress");

        try
        {
            await Step("Removing shortcuts...", 20);
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk"));
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk"));

            await Step("Removing files...", 55);
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), OldName + ".lnk"));
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), OldName + ".lnk"));
            // installedDir may be the uninstaller's own folder when no registry entry was found.
            if (!string.IsNullOrEmpty(installedDir)) { DeleteFile(Path.Combine(installedDir, ExeName)); DeleteFile(Path.Combine(installedDir, OldExeName)); }

            // Leaving the cleanup log behind is the usual case -- it's counted history, not app data.
            // Only remove it if that extra step was ticked, then take its folder away once nothing is left.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string dataDir = Path.Combine(localAppData, "ObberaClean");
            string appDir = Path.Combine(dataDir, "app");
            if (Directory.Exists(appDir))
            {
                foreach (string f in Directory.GetFiles(appDir))
                {
                    if (!removeLog && Path.GetFileName(f).Equals("cleanup-log.txt", StringComparison.OrdinalIgnoreCase)) continue;
                    DeleteFile(f);
                }
                TryRemoveEmptyDir(appDir);
            }
            // Removed only when empty, so a kept history file keeps both folders.
            TryRemoveEmptyDir(dataDir);

            await Step("Removing it from Settings > Apps...", 85);
            Registry.CurrentUser.DeleteSubKeyTree(RegKey, false);
            SetAutoStart(null); // also removes the old "Obbera Clean" name again via SetAutoStart's own OldName cleanup
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ObberaClean", false);

            await Step("All done", 100);
            await System.Threading.Tasks.Task.Delay(350);
            busy = false;
            Get<TextBlock>("doneTitle").Text = AppName + " was removed";
            Get<TextBlock>("doneSub").Text = removeLog ? "The app, its shortcuts and its history are gone. Thanks for using it." : "The app and its shortcuts are gone. Your cleanup history was kept.";
            Get<UIElement>("chkLaunch").Visibility = Visibility.Collapsed;
            Show("done");
        }
        catch (Exception ex) { Log("Uninstall failed", ex); Fail("Uninstall did not finish", ex); }
    }

    // The setup cannot delete the copy of itself it is running from, so it starts a short cmd
    // command to do it a few seconds after setup has closed.
    static void ScheduleSelfCleanup()
    {
        string self = Assembly.GetExecutingAssembly().Location;
        string dir = Path.GetDirectoryName(self);
        // Runs only when this copy sits in the installed folder; GetDirectoryName gives no
        // trailing backslash, so installedDir is trimmed before comparing.
        if (string.IsNullOrEmpty(installedDir) || !dir.Equals(installedDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
        // ping with -n 3 waits about two seconds so this process can exit and release its file;
        // rmdir without /s removes the folder only if it is empty.
        string args = "/c ping 127.0.0.1 -n 3 > nul & del /f /q \"" + self + "\" & rmdir \"" + dir + "\"";
        ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", args) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
        try { Process.Start(psi); } catch { }
    }

    // ---------------- helpers ----------------

    static void SetProgressTitles(string title, string sub)
    {
        Get<TextBlock>("progTitle").Text = title;
        Get<TextBlock>("progSub").Text = sub;
        // An earlier animation on Value would override the local value, so it is cleared first or
        // the reset to 0 would not show.
        Get<ProgressBar>("prog").BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
        Get<ProgressBar>("prog").Value = 0;
        Get<TextBlock>("progPct").Text = "0%";
    }

    static async Task Step(string text, double pct)
    {
        Get<TextBlock>("progText").Text = text;
        Get<TextBlock>("progPct").Text = ((int)pct) + "%";
        // Animate the bar smoothly to the new value instead of jumping.
        Get<ProgressBar>("prog").BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
            new DoubleAnimation(pct, TimeSpan.FromMilliseconds(420)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        // Waits a little longer than the 420 ms animation so the bar reaches each value before the
        // next step starts, and lets the window repaint between steps.
        await System.Threading.Tasks.Task.Delay(480);
    }

    static void Fail(string title, Exception ex)
    {
        // Cleared so the Close button and Escape work again.
        busy = false;
        Get<TextBlock>("progTitle").Text = title;
        Get<TextBlock>("progSub").Text = ex.Message;
        Get<TextBlock>("progText").Text = "Nothing else was changed after this step.";
        Show("failed");
    }

    static void MakeShortcut(string lnk, string target, string workDir)
    {
        // Uses the WScript.Shell COM object through late binding.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(t);
        dynamic sc = shell.CreateShortcut(lnk);
        sc.TargetPath = target;
        sc.WorkingDirectory = workDir;
        sc.IconLocation = target + ",0";
        sc.Description = "Make your PC fast again";
        sc.Save();
    }

    static void DeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    static void TryRemoveEmptyDir(string dir)
    {
        // Deletes only an empty folder and never recurses.
        try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); } catch { }
    }

    static Stream Res(string name)
    {
        // Returns null when no resource has exactly this name.
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    }

    /// <summary>
    /// Gives null if the name is missing or the element is of another type.
    /// </summary>
    static T Get<T>(string name) where T : class { return win.FindName(name) as T; }
}
