# The sample package's executor entry point. The example only packages and signs it.
Write-Output "Sample executor: nothing to apply."
