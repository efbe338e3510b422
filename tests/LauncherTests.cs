/*
 * Starts the built launcher under mono with HOME redirected and a fake powershell.exe in the
 * working directory, then checks what it unpacked and how it started the fake. The fake shell
 * script writes its arguments, its working directory and PCCLEANER_EXE to a record file that the
 * asserts read back. A second run checks that an altered unpacked file is restored and that
 * /widget picks the widget's script.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// Each name must also exist in Lorsatia/src, since every unpacked copy is compared with it
    /// byte for byte.
    /// </summary>
    private static readonly string[] Unpacked = { "PCCleaner.ps1", "CleanerCore.ps1", "MainWindow.xaml", "app.ico", "app-bg.jpg", "Widget.ps1", "Widget.xaml" };

    [Fact]
    [UnsupportedOSPlatform("windows")]
    public void UnpacksTheAppAndStartsItsScript()
    {
        string tmp = Directory.CreateTempSubdirectory("lorsatia-").FullName;
        string home = Path.Combine(tmp, "home"), cwd = Path.Combine(tmp, "cwd"), record = Path.Combine(tmp, "started.txt");
        // A powershell.exe that only records how it was started, under both names Mono looks for.
        string fake = Path.Combine(cwd, "WindowsPowerShell", "v1.0", "powershell.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(fake));
        File.WriteAllText(fake, "#!/bin/sh\n{ echo \"$*\"; pwd; echo \"$PCCLEANER_EXE\"; } > '" + record + "'\n");
        // Without the execute bit the launcher could not start the fake.
        File.SetUnixFileMode(fake, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // On Unix the backslashes are ordinary characters, so this is a single file in cwd whose
        // name contains them.
        File.CreateSymbolicLink(Path.Combine(cwd, @"WindowsPowerShell\v1.0\powershell.exe"), fake);
        string exe = Repo.Built("Lorsatia", "Lorsatia.exe");
        // XDG_DATA_HOME is given a null value, and the app folder is then expected under HOME's
        // .local/share.
        Dictionary<string, string> env = new Dictionary<string, string> { ["HOME"] = home, ["XDG_DATA_HOME"] = null };
        string app = Path.Combine(home, ".local", "share", "ObberaClean", "app");

        var run = Repo.Run("mono", cwd, env, exe);
        Assert.True(run.ExitCode == 0, run.Output);
        foreach (string name in Unpacked)
            Assert.Equal(File.ReadAllBytes(Repo.File("Lorsatia", "src", name)), File.ReadAllBytes(Path.Combine(app, name)));
        string[] started = File.ReadAllLines(record);
        Assert.Contains(" -STA ", started[0]);
        Assert.EndsWith(" -File " + Path.Combine(app, "PCCleaner.ps1"), started[0]);
        // The fake's working directory shows the script is started from inside the app folder.
        Assert.Equal(app, started[1]);
        Assert.Equal(exe, started[2]);

        // A changed file is put back, and /widget starts the widget's script.
        string core = Path.Combine(app, "CleanerCore.ps1");
        // Overwriting with other content checks that the next run puts the original bytes back.
        File.WriteAllText(core, "changed");
        run = Repo.Run("mono", cwd, env, exe, "/widget");
        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Equal(File.ReadAllBytes(Repo.File("Lorsatia", "src", "CleanerCore.ps1")), File.ReadAllBytes(core));
        Assert.EndsWith(" -File " + Path.Combine(app, "Widget.ps1"), File.ReadAllLines(record)[0]);
    }
}
