# Lorsatia's cleaning logic, dot-sourced by PCCleaner.ps1 (the main window) and Widget.ps1 (the
# desktop widget): the junk locations, measuring and cleaning them, and the history of cleanups.

# The history stays beside the scripts, where Setup keeps it on uninstall and merges an older
# version's log into it.
$CleanupLog = Join-Path $PSScriptRoot 'cleanup-log.txt'
# One line a cleanup; lines of any other form are not the app's own and are skipped when read.
$CleanupLine = '^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  (\d+) files  (\d+) bytes$'

function Get-JunkLocations {
    # The user's temp folder and Windows' own.
    [pscustomobject]@{ Name = 'Your temporary files'; Path = $env:TEMP }
    [pscustomobject]@{ Name = 'Windows temporary files'; Path = (Join-Path $env:windir 'Temp') }
}

function Get-JunkItems([string]$Path) {
    # A location that does not exist holds nothing, and folders that cannot be read are passed over.
    if ($Path -and (Test-Path -LiteralPath $Path)) {
        Get-ChildItem -LiteralPath $Path -Recurse -Force -ErrorAction SilentlyContinue
    }
}

function Get-JunkReport {
    foreach ($location in Get-JunkLocations) {
        $measured = Get-JunkItems $location.Path | Where-Object { -not $_.PSIsContainer } | Measure-Object -Property Length -Sum
        [pscustomobject]@{
            Name = $location.Name; Path = $location.Path
            Files = $measured.Count; Bytes = [long]$measured.Sum; Size = Format-Size $measured.Sum
        }
    }
}

function Invoke-JunkCleanup {
    $files = 0; [long]$bytes = 0
    foreach ($location in Get-JunkLocations) {
        $items = @(Get-JunkItems $location.Path)
        foreach ($file in $items | Where-Object { -not $_.PSIsContainer }) {
            $length = $file.Length
            # A file in use cannot go; it is skipped and not counted as freed.
            try { Remove-Item -LiteralPath $file.FullName -Force -ErrorAction Stop; $files++; $bytes += $length } catch { }
        }
        # Deepest first, so that a folder holding only empty folders goes too; the location stays.
        foreach ($folder in $items | Where-Object { $_.PSIsContainer } | Sort-Object { $_.FullName.Length } -Descending) {
            if (-not (Get-ChildItem -LiteralPath $folder.FullName -Force -ErrorAction SilentlyContinue)) {
                Remove-Item -LiteralPath $folder.FullName -Force -ErrorAction SilentlyContinue
            }
        }
    }
    $when = (Get-Date).ToString('yyyy-MM-dd HH:mm:ss', [Globalization.CultureInfo]::InvariantCulture)
    Add-Content -LiteralPath $CleanupLog -Value ('{0}  {1} files  {2} bytes' -f $when, $files, $bytes)
    [pscustomobject]@{ Files = $files; Bytes = $bytes }
}

function Get-CleanupHistory {
    $cleanups = 0; [long]$bytes = 0
    if (Test-Path -LiteralPath $CleanupLog) {
        foreach ($line in Get-Content -LiteralPath $CleanupLog) {
            if ($line -match $CleanupLine) { $cleanups++; $bytes += [long]$Matches[2] }
        }
    }
    [pscustomobject]@{ Cleanups = $cleanups; Bytes = $bytes }
}

function Format-Size([long]$Bytes) {
    if ($Bytes -ge 1GB) { return '{0:N1} GB' -f ($Bytes / 1GB) }
    if ($Bytes -ge 1MB) { return '{0:N1} MB' -f ($Bytes / 1MB) }
    if ($Bytes -ge 1KB) { return '{0:N0} KB' -f ($Bytes / 1KB) }
    '{0} bytes' -f $Bytes
}
