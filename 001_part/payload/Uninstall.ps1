# Undoes what the FocusVeil installer writes; each step is quiet when its target is not there.
# Personal settings and licence state are not in this folder and stay.
$ErrorActionPreference = 'SilentlyContinue'
Stop-Process -Name 'FocusVeil', 'VisualDesktopSemanticHelperV4', 'FocusVeilUpdater', 'FocusVeilRollback' -Force
Remove-ItemProperty -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run' -Name 'FocusVeil'
Remove-Item -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\FocusVeil' -Recurse
$programs = [Environment]::GetFolderPath('Programs')
if ($programs) { Remove-Item -LiteralPath (Join-Path $programs 'FocusVeil.lnk') }
Set-Location -LiteralPath ([IO.Path]::GetTempPath())
Remove-Item -LiteralPath $PSScriptRoot -Recurse -Force
exit 0
