# Stand-in for Windows' Storage module, with only what TrimService's script calls:
# Optimize-Volume -DriveLetter X -ReTrim. Which volumes exist is the setting WINWASTE_STUB_VOLUMES,
# their letters separated by commas. A volume that exists gets a verbose line; any other throws.
function Optimize-Volume {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true)][char]$DriveLetter,
        [switch]$ReTrim
    )

    $letter = ([string]$DriveLetter).ToUpperInvariant()
    $volumes = @(($env:WINWASTE_STUB_VOLUMES -split ',') | ForEach-Object { $_.Trim().TrimEnd(':').ToUpperInvariant() })
    if ($volumes -notcontains $letter) {
        throw "Volume ${letter}: wurde nicht gefunden."
    }
    if ($ReTrim) {
        Write-Verbose "Volume ${letter}: ReTrim abgeschlossen."
    }
}

Export-ModuleMember -Function Optimize-Volume
