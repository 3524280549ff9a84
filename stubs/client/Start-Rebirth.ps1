# Stand-in for the Rebirth game client: prints the start-up lines that the launcher follows,
# plays for a while, then says it has exited. The files beside it are empty placeholders.
$version = (Get-Content (Join-Path $PSScriptRoot 'version.txt')).Trim()
Write-Output "Rebirth client $version in $PSScriptRoot"
Write-Output 'Preparing game files'
Start-Sleep -Seconds 1
Write-Output 'Game files ready'
Start-Sleep -Seconds 1
Write-Output 'REBIRTH_CLIENT login-screen-ready'
Start-Sleep -Seconds 10
Write-Output 'REBIRTH_CLIENT exited'
