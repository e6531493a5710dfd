# Remplacant de l'agent de deploiement octopus-agent.ps1. Le vrai agent monte un serveur Windows
# (vhost, taches planifiees, pare-feu, tunnel, base MySQL) ; celui-ci dit ce qu'on lui demande et
# ne fait que la part fichiers : il deploie le paquet, ecrit le .env et le marqueur site.json,
# et se pose la ou le desinstalleur le cherche. Aucune base n'est touchee.
param(
    [Parameter(Mandatory = $true, Position = 0)][ValidateSet('install', 'update', 'remove')][string]$Commande,
    [string]$Package, [string]$Path, [string]$DbHost, [string]$DbName, [string]$DbUser, [SecureString]$DbPassword,
    [string]$ClientId, [string]$SiteId, [string]$AppUrl, [switch]$NoWebServer, [string]$Token, [string]$ControlPlane,
    [string]$DbAdminUser, [SecureString]$DbAdminPassword, [string]$AdminEmail, [string]$AdminFirstName,
    [string]$AdminLastName, [SecureString]$AdminPassword, [string]$OrgName,
    [switch]$WithFiles, [switch]$WithDatabase
)
$ErrorActionPreference = 'Stop'
$global:ProgressPreference = 'SilentlyContinue'

"agent : $Commande"
# Un mot de passe ne se montre que par sa longueur.
foreach ($p in $PSBoundParameters.GetEnumerator() | Where-Object Key -ne 'Commande' | Sort-Object Key) {
    if ($p.Value -is [SecureString]) { "  $($p.Key) = ($($p.Value.Length) caracteres)" }
    else { "  $($p.Key) = $($p.Value)" }
}

$octopus = Join-Path ([Environment]::GetFolderPath('CommonApplicationData')) 'OCTOPUS'
$site = Join-Path $octopus 'site.json'

if ($Commande -eq 'remove') {
    Remove-Item -LiteralPath $site -Force -ErrorAction SilentlyContinue
    if ($WithFiles -and (Test-Path -LiteralPath $Path)) {
        Remove-Item -LiteralPath $Path -Recurse -Force
        "fichiers du site effaces : $Path"
    }
    if ($WithDatabase) { "base : suppression demandee par $DbAdminUser (remplacant : aucune base touchee)" }
    "site retire."
    exit 0
}

if (-not $Package -or -not (Test-Path -LiteralPath $Package)) {
    [Console]::Error.WriteLine("Paquet introuvable : $Package")
    exit 2
}
Expand-Archive -LiteralPath $Package -DestinationPath $Path -Force
Set-Content -LiteralPath (Join-Path $Path '.env') -Value "DB_DATABASE=$DbName"

$bin = Join-Path $octopus 'bin'
New-Item -ItemType Directory -Force -Path $bin | Out-Null
Copy-Item -LiteralPath $PSCommandPath -Destination (Join-Path $bin 'octopus-agent.ps1') -Force

$version = if ((Split-Path -Leaf $Package) -match '^octopus-core-(.+)\.zip$') { $Matches[1] } else { '' }
[ordered]@{ path = (Resolve-Path -LiteralPath $Path).Path; core = $version; client_id = $ClientId } |
    ConvertTo-Json | Set-Content -LiteralPath $site
"site $(if ($Commande -eq 'install') { 'installe' } else { 'mis a jour' }) : $Path (OCTOPUS $version)"
exit 0
