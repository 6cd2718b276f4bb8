# Reported: a read-only check of this PC. It reads the computer and changes nothing on it, then writes
# one HTML report. Runs in Windows PowerShell 5.1 and in PowerShell 7.
param([switch]$NoOpen, [string]$OutDir = (Get-Location).Path, [string]$JsonOut)

$ErrorActionPreference = 'Stop'
$null = New-Item -ItemType Directory -Force -Path $OutDir
$OutDir = (Resolve-Path $OutDir).Path
$computer = [Environment]::MachineName
$user = [Environment]::UserName
$started = Get-Date
$parts = @()

# Each part is read on its own, so one that cannot be read still lets the others come
function Read-Part([string]$name, [scriptblock]$read)
{
    try { $rows = @(& $read); $problem = $null }
    catch { $rows = @(); $problem = $_.Exception.Message }
    $script:parts += [pscustomobject]@{ Name = $name; Rows = $rows; Problem = $problem }
}

function Read-Keys([string[]]$keys, [scriptblock]$row)
{
    $null = Get-PSDrive HKLM, HKCU
    foreach ($key in $keys)
    {
        if (Test-Path $key) { & $row (Get-Item $key) }
    }
}

function Encode($text)
{
    [System.Net.WebUtility]::HtmlEncode([string]$text)
}

$os = $null
try { $os = Get-CimInstance Win32_OperatingSystem } catch { } # not there under PowerShell 7 off Windows
Read-Part 'Operating system' {
    if ($os) { , @('Name', $os.Caption); , @('Version', $os.Version); , @('Last started', $os.LastBootUpTime) }
    else
    {
        , @('Name', [System.Runtime.InteropServices.RuntimeInformation]::OSDescription)
        , @('Version', [Environment]::OSVersion.Version)
        , @('Last started', (Get-Uptime -Since))
    }
}
Read-Part 'Free space' {
    foreach ($drive in [System.IO.DriveInfo]::GetDrives())
    {
        if ($drive.DriveType -eq 'Fixed' -and $drive.IsReady)
        {
            , @($drive.Name, ('{0:N1} GB free of {1:N1} GB' -f ($drive.AvailableFreeSpace / 1GB), ($drive.TotalSize / 1GB)))
        }
    }
}
Read-Part 'Programs that start with Windows' {
    Read-Keys 'HKLM:\Software\Microsoft\Windows\CurrentVersion\Run', 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run' {
        param($key)
        foreach ($value in $key.GetValueNames()) { , @($value, $key.GetValue($value)) }
    }
}
Read-Part 'Installed programs' {
    Read-Keys 'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall',
        'HKLM:\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall',
        'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall' {
        param($key)
        foreach ($program in Get-ChildItem $key.PSPath)
        {
            if ($program.GetValue('DisplayName')) { , @($program.GetValue('DisplayName'), $program.GetValue('DisplayVersion')) }
        }
    } | Sort-Object { $_[0] } -Unique
}

$file = Join-Path $OutDir ('Reported-{0}-{1:yyyyMMdd-HHmmss}.html' -f $computer, $started)
$summary = foreach ($part in $parts)
{
    $found = if ($part.Problem) { 'could not be read: ' + $part.Problem } else { 'read ({0})' -f $part.Rows.Count }
    '<li><b>{0}</b>: {1}</li>' -f (Encode $part.Name), (Encode $found)
}
$details = foreach ($part in $parts)
{
    '<h2>{0}</h2><table>' -f (Encode $part.Name)
    if ($part.Problem) { '<tr><td>Could not be read: {0}</td></tr>' -f (Encode $part.Problem) }
    foreach ($row in $part.Rows) { '<tr><td>{0}</td><td>{1}</td></tr>' -f (Encode $row[0]), (Encode $row[1]) }
    '</table>'
}

$html = @"
<!DOCTYPE html>
<html lang="en">
<head>
<meta charset="utf-8">
<title>Reported: $(Encode $computer)</title>
<style>
    body { margin: 0; padding: 24px 40px; background: #f7fafb; color: #1d2b36; font: 15px/1.5 "Segoe UI", sans-serif; }
    nav a, button { margin-right: 12px; color: #0b6e99; cursor: pointer; }
    button { padding: 6px 14px; border: 1px solid #0b6e99; border-radius: 6px; background: #fff; font: inherit; }
    table { border-collapse: collapse; margin-bottom: 16px; }
    td { padding: 4px 16px 4px 0; border-bottom: 1px solid #dde5ea; vertical-align: top; }
    .app { display: none; }
</style>
</head>
<body>
<nav>
    <a class="app" href="/index.html">Back to Reported</a>
    <button class="app" onclick="chrome.webview.postMessage({ cmd: 'report', arg: report })">Open in browser</button>
    <a onclick="go('summary')">Summary</a> <a onclick="go('pc')">Details</a>
</nav>
<section id="summary">
    <h1>Check of $(Encode $computer)</h1>
    <p>Made $(Encode $started) for $(Encode $user). Nothing on this computer was changed.</p>
    <p>Operating system: $(Encode (($parts[0].Rows | Select-Object -First 2 | ForEach-Object { $_[1] }) -join ' '))</p>
    <ul>$summary</ul>
</section>
<section id="pc" hidden>
    <h1>Details</h1>
    $details
</section>
<script>
    var report = $(ConvertTo-Json $file);
    function go(name)
    {
        document.querySelectorAll('section').forEach(function (s) { s.hidden = s.id != name; });
    }
    // Shown inside Reported only
    if (window.chrome && window.chrome.webview)
        document.querySelectorAll('.app').forEach(function (e) { e.style.display = 'inline'; });
</script>
</body>
</html>
"@
[System.IO.File]::WriteAllText($file, $html, (New-Object System.Text.UTF8Encoding $false))

if ($JsonOut) { [System.IO.File]::WriteAllText($JsonOut, (ConvertTo-Json @{ reportFile = $file })) }
if (-not $NoOpen) { Invoke-Item $file }
