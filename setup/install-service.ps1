# Registers the server of this install as the Windows service SysaNix (automatic start) for the data
# folder that the set-up uses; the first business set-up from the program starts it.
# -AllowPrivateLAN lets the other computers of a private network reach the server program.
param([Parameter(Mandatory=$true)][string]$InstallRoot, [switch]$AllowPrivateLAN)
$ErrorActionPreference = 'Stop'
$server = Join-Path $InstallRoot 'SysaNix-Sunucu.exe'
$data = Join-Path $env:ProgramData 'SysaNix\Server012'
if (-not (Test-Path $server)) { throw "Sunucu programı yok: $server" }
New-Item -ItemType Directory -Force -Path $data | Out-Null
if (Get-Service -Name 'SysaNix' -ErrorAction SilentlyContinue) { throw 'SysaNix hizmeti zaten kayıtlı.' }
New-Service -Name 'SysaNix' -DisplayName 'SysaNix' -BinaryPathName "`"$server`" --server-root `"$data`"" -StartupType Automatic | Out-Null
if ($AllowPrivateLAN) { New-NetFirewallRule -DisplayName 'SysaNix sunucu' -Direction Inbound -Program $server -Action Allow -Profile Private | Out-Null }
exit 0
