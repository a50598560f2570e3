# GeControl uninstaller, embedded as FenveBex.Desinstalar.ps1. ConfirmUninstall (Dashboard.PainelRequests.cs) copies it to
# %TEMP% and runs it elevated with:
#   -Dados     the data folder (preferences, encrypted connections, log, painel pack)
#   -Atalhos   "<Programs>|<Startup>|<Desktop>", the folders searched for the app's shortcuts
#   -Aguardar  the pid of the widget, which exits right after starting this script
# It removes the scheduled tasks and shortcuts, then sends the app folder and the data folder to the Recycle Bin.
param(
    [Parameter(Mandatory = $true)][string]$Dados,
    [Parameter(Mandatory = $true)][string]$Atalhos,
    [Parameter(Mandatory = $true)][int]$Aguardar
)
Add-Type -AssemblyName Microsoft.VisualBasic

# The folder of a program path, and only a path to the widget's own executable names the app folder.
function Pasta([string]$programa) {
    if ($programa) { Split-Path -Parent ([Environment]::ExpandEnvironmentVariables($programa.Trim('"'))) }
}
function PastaDoApp([string]$programa) {
    if ($programa -and (Split-Path -Leaf $programa.Trim('"')) -eq "FenveBex.Widget.exe") { Pasta $programa }
}

# The app folder comes from the waited-for widget; when that one has already ended (--desinstalar exits at
# once), from the program the "FenveBex Widget" task starts.
$widget = Get-Process -Id $Aguardar -ErrorAction SilentlyContinue
$app = if ($widget) { PastaDoApp $widget.Path }
if (-not $app) {
    $tarefa = Get-ScheduledTask -TaskName "FenveBex Widget" -ErrorAction SilentlyContinue
    if ($tarefa) { $app = PastaDoApp (@($tarefa.Actions)[0].Execute) }
}
# Nothing in the app folder can be moved while the widget still runs from it.
if ($widget) { $widget.WaitForExit() }

# The widget's task, and any other task that starts a program from the app folder.
Get-ScheduledTask | Where-Object {
    $_.TaskName -eq "FenveBex Widget" -or ($app -and @($_.Actions | Where-Object { (Pasta $_.Execute) -eq $app }).Count -gt 0)
} | Unregister-ScheduledTask -Confirm:$false

# Shortcuts (in each folder and its direct subfolders) that point into the app folder.
if ($app) {
    $shell = New-Object -ComObject WScript.Shell
    foreach ($pasta in $Atalhos.Split("|")) {
        if (-not $pasta -or -not (Test-Path -LiteralPath $pasta -PathType Container)) { continue }
        Get-ChildItem -LiteralPath $pasta -Filter *.lnk -Recurse -Depth 1 -File | Where-Object {
            $alvo = $shell.CreateShortcut($_.FullName).TargetPath
            $alvo -and $alvo.StartsWith($app.TrimEnd("\") + "\", [StringComparison]::OrdinalIgnoreCase)
        } | Remove-Item -Force
    }
}

# The app folder, then the data folder (preferences and encrypted connections) go to the Recycle Bin, from
# where they can be restored.
foreach ($pasta in @($app, $Dados)) {
    if ($pasta -and (Test-Path -LiteralPath $pasta -PathType Container)) {
        [Microsoft.VisualBasic.FileIO.FileSystem]::DeleteDirectory($pasta, "OnlyErrorDialogs", "SendToRecycleBin")
    }
}
Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue
