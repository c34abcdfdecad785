/*
 * Trims one or more volumes by writing an embedded PowerShell script to the temp folder and
 * running it, elevated through UAC when needed. The script calls Optimize-Volume -ReTrim for each
 * drive and writes its verbose output, plus one RESULT line per drive, to an output file.
 * StorageOptimizerTrim waits for the process, reads that file and builds a TrimResult from the OK
 * lines. Both temp files are deleted whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace WinWaste.Services;

public static class TrimService
{
    /// <summary>
    /// The Win32 error code reported when the user declines the UAC prompt; Process.Start then
    /// throws a Win32Exception that carries it.
    /// </summary>
    private const int ERROR_CANCELLED = 1223;
    /// <summary>
    /// Takes a comma-separated list of letters. For each drive, success adds
    /// RESULT:OK:&lt;letter&gt; after the verbose lines, and failure adds a FEHLER line followed by
    /// RESULT:ERROR:&lt;letter&gt;, so one bad drive doesn't stop the rest. The file is written
    /// only once, at the end, so it is absent if the script dies before then.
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

    /// <summary>
    /// Runs TrimScript under Windows PowerShell, elevated through UAC unless the process already is,
    /// and reads the RESULT lines back from its OutFile. Each drive that reports RESULT:OK gets its
    /// time recorded in TrimHistoryService.
    /// </summary>
    private static class StorageOptimizerTrim
    {
        private const string ResultOk = "RESULT:OK:";

        public static TrimResult TrimMany(IReadOnlyList<string> driveLetters)
        {
            // Null, blank and colon-suffixed entries are cleaned up, so ["C:", " ", "d"] becomes
            // ["C", "d"]; if nothing is left, the call fails before any process starts.
            var letters = driveLetters.Select(d => (d ?? string.Empty).Trim().TrimEnd(':'))
                                      .Where(d => d.Length > 0).ToList();
            if (letters.Count == 0)
                return TrimResult.Failed("Kein Laufwerk angegeben.");

            // Random names keep concurrent runs apart. The output goes to a file named on the
            // command line because a process started through the shell can't have its output
            // redirected.
            var scriptPath = Path.Combine(Path.GetTempPath(), $"winwaste_trim_{Guid.NewGuid():N}.ps1");
            var outFile = Path.Combine(Path.GetTempPath(), $"winwaste_trim_{Guid.NewGuid():N}.txt");
            try
            {
                File.WriteAllText(scriptPath, TrimScript, Encoding.UTF8);

                // An elevated process starts PowerShell directly without the shell; otherwise the
                // shell is needed for the runas verb, which brings up the UAC prompt.
                bool privileged = Environment.IsPrivilegedProcess;
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{scriptPath}\" -Drives \"{string.Join(",", letters)}\" -OutFile \"{outFile}\"",
                    UseShellExecute = !privileged,
                    Verb = privileged ? string.Empty : "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (var process = Process.Start(psi))
                {
                    if (process == null)
                        return TrimResult.Failed("PowerShell konnte nicht gestartet werden.");
                    // Blocks the calling thread until PowerShell exits; the exit code is not used,
                    // only the output file.
                    process.WaitForExit();
                }

                if (!File.Exists(outFile))
                    return TrimResult.Failed("TRIM hat kein Ergebnis geliefert.");

                var lines = File.ReadAllLines(outFile);
                var details = string.Join(Environment.NewLine, lines);
                // A drive counts as trimmed only if its RESULT:OK line is present, so the lines
                // RESULT:OK:C and RESULT:ERROR:D give ["C"]. One successful drive is enough for
                // the whole run to report Ok.
                var trimmed = lines.Where(l => l.StartsWith(ResultOk))
                                   .Select(l => l[ResultOk.Length..].Trim()).ToList();
                if (trimmed.Count == 0)
                    return TrimResult.Failed("TRIM fehlgeschlagen.", details);

                foreach (var letter in trimmed)
                    TrimHistoryService.RecordTrimTime(letter);

                return TrimResult.Ok($"TRIM ausgeführt für {string.Join(", ", trimmed.Select(l => l + ":"))}", details, trimmed);
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
            {
                return TrimResult.Failed("TRIM abgebrochen: Administratorrechte wurden nicht erteilt.");
            }
            catch (Exception ex)
            {
                return TrimResult.Failed("TRIM fehlgeschlagen.", ex.Message);
            }
            finally
            {
                // Runs on every path, early returns included, so neither temp file is left behind;
                // TryDelete ignores any failure.
                TryDelete(scriptPath);
                TryDelete(outFile);
            }
        }
    }
}
