# PC負荷ナビ: Claude Code の status-line から呼ばれる受け渡しスクリプト。
# 標準入力の status-line JSON を、そのまま <Dest>\claude_status.json へ保存し (一時ファイル → 置き換え、BOM なし UTF-8)、
# status-line に出す 1 行を書く。
param(
    [Parameter(Mandatory = $true)][string]$Dest
)

$utf8 = New-Object System.Text.UTF8Encoding($false)
[Console]::OutputEncoding = $utf8
$reader = New-Object System.IO.StreamReader([Console]::OpenStandardInput(), $utf8)
$json = $reader.ReadToEnd()

try {
    if (-not (Test-Path -LiteralPath $Dest)) { New-Item -ItemType Directory -Path $Dest -Force | Out-Null }
    $target = Join-Path $Dest 'claude_status.json'
    $temp = $target + '.tmp'
    [System.IO.File]::WriteAllText($temp, $json, $utf8)
    Move-Item -LiteralPath $temp -Destination $target -Force
} catch { }

# 表示する 1 行 (読めなければ名前だけ)
$line = 'PC負荷ナビ'
try {
    $data = $json | ConvertFrom-Json
    $parts = @()
    if ($data.model.display_name) { $parts += $data.model.display_name }
    $five = $data.rate_limits.five_hour
    if ($null -ne $five.used_percentage) { $parts += ('5時間枠 残り {0:0}%' -f (100 - $five.used_percentage)) }
    $seven = $data.rate_limits.seven_day
    if ($null -ne $seven.used_percentage) { $parts += ('7日枠 残り {0:0}%' -f (100 - $seven.used_percentage)) }
    if ($parts.Count -gt 0) { $line = $parts -join ' | ' }
} catch { }
[Console]::Out.Write($line)
