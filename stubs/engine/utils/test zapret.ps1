# Stand-in for the engine package's method test script. It keeps, word for word, the lines that the
# app patches. For every numbered .bat in the package folder it starts the engine, prints one
# result line per target in utils/targets.txt while the engine runs, and stops it again. It exits 1
# when a method's engine fails to start or exits at once.
$targetDir = Split-Path -Parent $PSScriptRoot
function Read-TestType { Read-Host "Test type (standard, dpi)" }
function Read-ModeSelection { Read-Host "Methods (all, select)" }
function Get-WinwsSnapshot { @(Get-Process -Name "winws" -ErrorAction SilentlyContinue) }
if (-not $IsWindows) {
    # Start-Process has no -WindowStyle outside Windows, and paths there take forward slashes.
    function Start-Process($FilePath, $ArgumentList, $WorkingDirectory, [switch]$PassThru, $WindowStyle) {
        Microsoft.PowerShell.Management\Start-Process -FilePath ($FilePath -replace '\\', '/') -ArgumentList $ArgumentList -WorkingDirectory ($WorkingDirectory -replace '\\', '/') -PassThru:$PassThru
    }
}

$testType = Read-TestType
$mode = Read-ModeSelection
$originalWinws = Get-WinwsSnapshot
$targets = Get-Content (Join-Path $targetDir "utils/targets.txt") | Where-Object { $_ -match '^\s*([^#=]+?)\s*=' } | ForEach-Object { $Matches[1] }
$failed = 0
foreach ($file in Get-ChildItem -Path $targetDir -Filter "*.bat" | Sort-Object Name) {
    Write-Output "[INFO] $($file.Name): $testType test, mode $mode"
    $proc = Start-Process -FilePath "cmd.exe" -ArgumentList "/c `"$($file.FullName)`"" -WorkingDirectory $targetDir -PassThru -WindowStyle Minimized
    Start-Sleep -Milliseconds 500
    if (-not $proc -or $proc.HasExited) {
        Write-Output "[ERROR] $($file.Name): engine $(if ($proc) { "exited with code $($proc.ExitCode)" } else { 'did not start' })"
        $failed++
        continue
    }
    foreach ($target in $targets) { Write-Output "[OK] $($file.Name): $target, engine running" }
    Stop-Process -Id $proc.Id -Force
}
Write-Output "Press any key to exit"
[void][System.Console]::ReadKey($true)
exit [int]($failed -gt 0)
