using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

// Where the repository and its built programs are, and how a test starts one of them.
internal static class Repo
{
    // The tests run from tests/bin/<Configuration>/net10.0, and the programs were built alike.
    public static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
    public static readonly string Root = FindRoot();

    public static string File(params string[] parts) { return Path.Combine(Root, Path.Combine(parts)); }

    public static string Built(string part, string exe) { return File(part, "bin", Configuration, "net48", exe); }

    // Returns the exit code and all the program printed.
    public static (int ExitCode, string Output) Run(string program, string workDir, IDictionary<string, string> env, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(program)
        {
            WorkingDirectory = workDir,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string a in args) psi.ArgumentList.Add(a);
        foreach (KeyValuePair<string, string> e in env) psi.Environment[e.Key] = e.Value;
        using (Process p = Process.Start(psi))
        {
            var output = p.StandardOutput.ReadToEndAsync();
            var errors = p.StandardError.ReadToEndAsync();
            p.WaitForExit();
            return (p.ExitCode, output.Result + errors.Result);
        }
    }

    private static string FindRoot()
    {
        DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(d.FullName, "Lorsatia"))) d = d.Parent;
        return d.FullName;
    }
}
