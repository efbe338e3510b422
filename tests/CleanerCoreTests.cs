/*
 * Runs the cleanup script in a separate pwsh process against a throwaway folder tree, with TEMP
 * and windir pointed into that tree, and checks the JSON the script prints. The script measures
 * the junk, cleans, adds one file, cleans again and reads the history, so each step's expected
 * counts follow from the step before it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Xunit;

public class CleanerCoreTests
{
    [Fact]
    public void MeasuresCleansAndKeepsTheHistory()
    {
        // A fresh uniquely named folder per run keeps runs from seeing each other's files or log.
        string tmp = Directory.CreateTempSubdirectory("lorsatia-core-").FullName;
        string app = Path.Combine(tmp, "app"), temp = Path.Combine(tmp, "temp"), windir = Path.Combine(tmp, "windows");
        Directory.CreateDirectory(app);
        Directory.CreateDirectory(Path.Combine(temp, "sub", "deeper"));
        Directory.CreateDirectory(windir); // without a Temp folder
        // The script is copied into the same folder as the seeded cleanup-log.txt, and the history
        // check expects that log's own cleanups only.
        File.Copy(Repo.File("Lorsatia", "src", "CleanerCore.ps1"), Path.Combine(app, "CleanerCore.ps1"));
        File.WriteAllBytes(Path.Combine(temp, "a.tmp"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(temp, "sub", "deeper", "b.tmp"), new byte[2000]);
        // Like an older version's log that Setup merged in: near the app's own lines, but not one.
        File.WriteAllText(Path.Combine(app, "cleanup-log.txt"), "2025-01-01 10:00:00 cleaned 7 files, 4096 bytes\r\n");

        string script = @"
$ErrorActionPreference = 'Stop'
. (Join-Path '" + app + @"' 'CleanerCore.ps1')
$before = @(Get-JunkReport)
$first = Invoke-JunkCleanup
[IO.File]::WriteAllBytes((Join-Path $env:TEMP 'c.tmp'), (New-Object byte[] 500))
$second = Invoke-JunkCleanup
@{ Before = $before; First = $first; Second = $second; History = Get-CleanupHistory } | ConvertTo-Json -Depth 3";
        // Only the child process sees these values.
        var env = new Dictionary<string, string> { ["TEMP"] = temp, ["windir"] = windir };
        var run = Repo.Run("dotnet", Repo.Root, env, "pwsh", "-NoProfile", "-NonInteractive", "-Command", script);
        Assert.True(run.ExitCode == 0, run.Output);
        // Run appends stderr after stdout, so this parse needs the script to print nothing but the
        // JSON.
        JsonElement result = JsonDocument.Parse(run.Output).RootElement;

        JsonElement before = result.GetProperty("Before");
        Assert.Equal(2, before[0].GetProperty("Files").GetInt32());
        Assert.Equal(3000, before[0].GetProperty("Bytes").GetInt64());
        // 3000 bytes is about 2.93 KB, which is expected to be shown as "3 KB".
        Assert.Equal("3 KB", before[0].GetProperty("Size").GetString());
        // The second location is expected to report zero files, since windir is given no Temp
        // folder.
        Assert.Equal(0, before[1].GetProperty("Files").GetInt32());
        Assert.Equal(0, before[1].GetProperty("Bytes").GetInt64());

        Assert.Equal(2, result.GetProperty("First").GetProperty("Files").GetInt32());
        Assert.Equal(3000, result.GetProperty("First").GetProperty("Bytes").GetInt64());
        // Only the 500-byte c.tmp is left for the second cleanup, because the first removed the
        // rest.
        Assert.Equal(500, result.GetProperty("Second").GetProperty("Bytes").GetInt64());
        // The files and the folders left empty are gone; the location itself stays.
        Assert.Empty(Directory.GetFileSystemEntries(temp));

        Assert.Equal(2, result.GetProperty("History").GetProperty("Cleanups").GetInt32());
        // 3000 from the first cleanup plus 500 from the second; the seeded 4096-byte line is not
        // counted.
        Assert.Equal(3500, result.GetProperty("History").GetProperty("Bytes").GetInt64());
    }
}
