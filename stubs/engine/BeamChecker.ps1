# Stand-in for the BeamChecker arrangement engine, whose script is not in this source. It writes
# the licence values the launcher hands it and exits 0.
Get-ChildItem Env:BEAMCHECKER_LICENSE_* | ForEach-Object { Write-Output ($_.Name + '=' + $_.Value) }
exit 0
