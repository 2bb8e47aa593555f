# Undoes what the FocusVeil installer writes; each step is quiet when its target is not there.
# Personal settings and licence state are not in this folder and stay.
$ErrorActionPreference = 'SilentlyContinue'
Stop-Process -Name 'FocusVeil', 'VisualDesktopSemanticHelperV4', 'FocusVeilUpdater', 'FocusVeilRollback' -Force
Remove-ItemProperty -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run' -Name 'FocusVeil'
Remove-Item -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\FocusVeil' -Recurse
$programs = [Environment]::GetFolderPath('Programs')
if ($programs) { Remove-Item -LiteralPath (Join-Path $programs 'FocusVeil.lnk') }
Set-Location -LiteralPath ([IO.Path]::GetTempPath())
# Only the installer's own files go, then the folders left empty: the folder may hold other files.
$files = 'FocusVeil.exe', 'FocusVeilUpdater.exe', 'FocusVeilRollback.exe', 'VisualDesktopSemanticHelperV4.exe', 'Uninstall.ps1', 'LEGAL/EULA.txt', 'LEGAL/TERMS_OF_SALE.txt', 'LEGAL/REFUND_POLICY.txt', 'LEGAL/PRIVACY_POLICY.txt', 'LEGAL/SELLER_INFORMATION.txt'
foreach ($file in $files) { Remove-Item -LiteralPath (Join-Path $PSScriptRoot $file) -Force }
foreach ($folder in (Join-Path $PSScriptRoot 'LEGAL'), $PSScriptRoot) {
    if (-not (Get-ChildItem -LiteralPath $folder -Force)) { Remove-Item -LiteralPath $folder -Force }
}
exit 0
