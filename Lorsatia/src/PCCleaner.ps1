# Lorsatia's main window: the junk in each location and in all, a scan, a cleanup that says what it
# freed, and the history of cleanups. Lorsatia.exe unpacks it and starts it with -STA, which WPF needs.
. (Join-Path $PSScriptRoot 'CleanerCore.ps1')
# Without WPF (PowerShell 7 on Linux) the script ends here: the rethrow ends the whole script, where
# Add-Type's own error would end only this line.
try { Add-Type -AssemblyName PresentationFramework, PresentationCore, WindowsBase } catch { throw }

# Held while the window is up: the launcher waits for it, and brings this window forward rather than
# start a second one.
$createdNew = $false
$appMutex = New-Object System.Threading.Mutex($true, 'Local\ObberaClean.App', [ref]$createdNew)
if (-not $createdNew) { exit }

$window = [Windows.Markup.XamlReader]::Load([Xml.XmlReader]::Create((Join-Path $PSScriptRoot 'MainWindow.xaml')))
$window.Icon = [Windows.Media.Imaging.BitmapFrame]::Create([Uri](Join-Path $PSScriptRoot 'app.ico'))
$photo = New-Object Windows.Media.ImageBrush (New-Object Windows.Media.Imaging.BitmapImage ([Uri](Join-Path $PSScriptRoot 'app-bg.jpg')))
$photo.Stretch = 'UniformToFill'
$window.Background = $photo
$lstLocations = $window.FindName('lstLocations')
$txtTotal = $window.FindName('txtTotal')
$txtStatus = $window.FindName('txtStatus')
$txtHistory = $window.FindName('txtHistory')

function Show-Junk {
    $report = @(Get-JunkReport)
    $lstLocations.ItemsSource = $report
    $txtTotal.Text = Format-Size ($report | Measure-Object -Property Bytes -Sum).Sum
}

function Show-History {
    $history = Get-CleanupHistory
    $txtHistory.Text = '{0} cleanups so far, {1} freed in all' -f $history.Cleanups, (Format-Size $history.Bytes)
}

$window.FindName('btnScan').Add_Click({ Show-Junk })
$window.FindName('btnClean').Add_Click({
    $window.Cursor = [Windows.Input.Cursors]::Wait
    $freed = Invoke-JunkCleanup
    $window.Cursor = $null
    $txtStatus.Text = 'Freed {0} ({1} files).' -f (Format-Size $freed.Bytes), $freed.Files
    Show-Junk
    Show-History
})

Show-Junk
Show-History
[void]$window.ShowDialog()
$appMutex.ReleaseMutex()
