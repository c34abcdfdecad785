using System;
using System.Collections.Generic;
using System.IO;

namespace WinWaste.Services;

public static class TrimService
{
    private const int ERROR_CANCELLED = 1223;
    /// <summary>
    /// Drives is comma-separated, and trailing colons and blank entries are ignored. Each drive
    /// adds its verbose output, then "RESULT:OK:X" or "RESULT:ERROR:X". A failing drive does not
    /// stop the others. OutFile is written once, at the end.
    /// </summary>
    private const string TrimScript = """
param(
    [Parameter(Mandatory = $true)][string]$Drives,
    [Parameter(Mandatory = $true)][string]$OutFile
)

$ErrorActionPreference = 'Stop'
$lines = New-Object System.Collections.Generic.List[string]

foreach ($drive in ($Drives -split ',')) {
    $letter = $drive.Trim().TrimEnd(':')
    if ([string]::IsNullOrWhiteSpace($letter)) { continue }

    try {
        $result = Optimize-Volume -DriveLetter $letter -ReTrim -Verbose 4>&1
        foreach ($line in $result) {
            $lines.Add([string]$line)
        }
        $lines.Add("RESULT:OK:$letter")
    }
    catch {
        $lines.Add("FEHLER: " + $_.Exception.Message)
        $lines.Add("RESULT:ERROR:$letter")
    }
}

$lines | Set-Content -Path $OutFile -Encoding UTF8
""";

    /// <summary>Einzelnes Volume trimmen.</summary>
    public static TrimResult Trim(string driveLetter) => TrimMany(new[] { driveLetter });

    /// <summary>Mehrere Volumes trimmen.</summary>
    public static TrimResult TrimMany(IReadOnlyList<string> driveLetters) => StorageOptimizerTrim.TrimMany(driveLetters);

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
