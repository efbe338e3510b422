# Lorsatia's desktop widget: a small window above the others with the junk total and a button that
# opens the app. Lorsatia.exe /widget starts it, at sign-in too through Setup's Run entry.
. (Join-Path $PSScriptRoot 'CleanerCore.ps1')
# Without WPF (PowerShell 7 on Linux) the script ends here: the rethrow ends the whole script, where
# Add-Type's own error would end only this line.
try { Add-Type -AssemblyName PresentationFramework, PresentationCore, WindowsBase } catch { throw }

# Held while the widget is open; Setup looks for it before it replaces or removes Lorsatia.exe.
$createdNew = $false
$widgetMutex = New-Object System.Threading.Mutex($true, 'Local\ObberaClean.Widget', [ref]$createdNew)
if (-not $createdNew) { exit }
# Setup sets this to ask the widget to close.
$quit = New-Object System.Threading.EventWaitHandle($false, 'AutoReset', 'Local\ObberaClean.Widget.Quit')

$window = [Windows.Markup.XamlReader]::Load([Xml.XmlReader]::Create((Join-Path $PSScriptRoot 'Widget.xaml')))
$txtTotal = $window.FindName('txtTotal')
# The lower right corner of the desktop, above the taskbar.
$area = [Windows.SystemParameters]::WorkArea
$window.Left = $area.Right - $window.Width - 16
$window.Top = $area.Bottom - $window.Height - 16

function Show-Total { $txtTotal.Text = Format-Size (Get-JunkReport | Measure-Object -Property Bytes -Sum).Sum }

# DragMove throws when the button is no longer down.
$window.Add_MouseLeftButtonDown({ try { $window.DragMove() } catch { } })
$window.FindName('btnClose').Add_Click({ $window.Close() })
# A second start of Lorsatia.exe brings a main window that is already open forward.
$window.FindName('btnOpen').Add_Click({ Start-Process -FilePath $env:PCCLEANER_EXE })

$quitTimer = New-Object Windows.Threading.DispatcherTimer
$quitTimer.Interval = [TimeSpan]::FromMilliseconds(500)
$quitTimer.Add_Tick({ if ($quit.WaitOne(0)) { $window.Close() } })
$quitTimer.Start()
# Measured again now and then, so the total follows cleanups and new junk.
$refreshTimer = New-Object Windows.Threading.DispatcherTimer
$refreshTimer.Interval = [TimeSpan]::FromMinutes(5)
$refreshTimer.Add_Tick({ Show-Total })
$refreshTimer.Start()

Show-Total
[void]$window.ShowDialog()
$widgetMutex.ReleaseMutex()
