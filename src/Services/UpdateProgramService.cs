/*
 * Lists the programs winget can upgrade and installs the chosen ones. GetAvailableUpdatesAsync
 * runs winget upgrade through cmd and takes the column offsets from the header line. It cuts each
 * later row at those offsets into an UpdateInfo, one per ID, and any error ends the scan with what
 * was gathered so far. InstallUpdatesAsync runs one winget upgrade per selected entry, in order,
 * and adds a success or failure line for each attempt whose process starts.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WinWaste.Services;

/// <summary>
/// One upgradable package as parsed from winget's table; every entry starts with IsSelected set,
/// and only entries still selected when installing are upgraded.
/// </summary>
public sealed class UpdateInfo
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string AvailableVersion { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public bool IsSelected { get; set; } = true;

    public override string ToString() => $"{Name} ({Version} → {AvailableVersion})";
}

public static class UpdateProgramService
{
    public static async Task<List<UpdateInfo>> GetAvailableUpdatesAsync()
    {
        var updates = new List<UpdateInfo>();

        try
        {
            // The output is decoded as UTF-8, which the header and row matching below rely on for
            // texts such as "Verfügbar".
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c winget upgrade --source winget --accept-source-agreements --disable-interactivity",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            using var process = Process.Start(psi);
            if (process == null) return updates;
            // stderr is read alongside stdout, so neither pipe fills up, and discarded; only stdout
            // is parsed.
            var errorRead = process.StandardError.ReadToEndAsync();
            string output = await process.StandardOutput.ReadToEndAsync();
            await errorRead;
            await process.WaitForExitAsync();

            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            
            // Positionen aus Header dynamisch ermitteln
            int colName = 0, colId = 40, colVersion = 79, colAvail = 92;
            // Rows are read only after a header has matched, and matching sets all four offsets,
            // so the starting values above never cut a row; 92 can still apply as the fallback for
            // the available column.
            bool headerFound = false;

            foreach (var rawLine in lines)
            {
                // Lines were split on \n only, so the \r left over from CRLF output is removed
                // before any offset is applied.
                var line = rawLine.TrimEnd('\r');
                
                if (!headerFound)
                {
                    // The header is the first line containing Name, ID or Id, and Version. Each
                    // offset is where its word starts, so Name at 0 and ID at 40 make the name
                    // column the 40 characters starting at 0.
                    if (line.Contains("Name") && (line.Contains("ID") || line.Contains("Id")) && line.Contains("Version"))
                    {
                        colName    = line.IndexOf("Name");
                        colId      = line.Contains("ID") ? line.IndexOf("ID") : line.IndexOf("Id");
                        colVersion = line.IndexOf("Version");
                        colAvail   = line.IndexOf("Verfügbar");
                        if (colAvail < 0) colAvail = line.IndexOf("Available");
                        if (colAvail < 0) colAvail = line.IndexOf("Verf");
                        if (colAvail < 0) colAvail = 92;
                        headerFound = true;
                    }
                    continue;
                }

                // Leere Zeilen und informative Zeilen überspringen
                if (line.StartsWith("---") || string.IsNullOrWhiteSpace(line) || 
                    line.Contains("Aktualisierungen verfügbar") || line.Contains("available") ||
                    line.Contains("Mindestens") || line.Contains("Verwenden"))
                    continue;

                // Fixed-width Spalten extrahieren
                string name    = SafeSubstring(line, colName, colId - colName).Trim();
                // Each field runs from its own column start up to the next one. SafeSubstring
                // clips to the line, so a short row gives empty trailing fields instead of
                // throwing.
                string id      = SafeSubstring(line, colId, colVersion - colId).Trim();
                string version = SafeSubstring(line, colVersion, colAvail - colVersion).Trim();
                string avail   = SafeSubstring(line, colAvail).Trim();

                // Rows without a name or an ID are dropped, and for an ID that repeats, compared
                // without regard to case, only the first row is kept.
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(id))
                {
                    // Duplikate filtern
                    if (!updates.Any(u => u.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                    {
                        updates.Add(new UpdateInfo
                        {
                            Id = id,
                            Name = name,
                            Version = version,
                            AvailableVersion = avail,
                            Source = "winget",
                            IsSelected = true
                        });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"UpdateProgramService Error: {ex.Message}");
            Debug.WriteLine($"Stack Trace: {ex.StackTrace}");
        }

        return updates;
    }

    /// <summary>
    /// Returns at most length characters of s starting at start, or the rest of s when length is
    /// negative; a start at or past the end gives an empty string. For example, ("abc", 1, 5) gives
    /// "bc".
    /// </summary>
    private static string SafeSubstring(string s, int start, int length = -1)
    {
        if (start >= s.Length) return string.Empty;
        if (length < 0) length = s.Length - start;
        if (start + length > s.Length) length = s.Length - start;
        return s.Substring(start, length);
    }

    /// <summary>
    /// Reports the start of each upgrade through onProgress, which may be null. A package whose
    /// process can't be started is skipped with no result line, and an exception adds a failure
    /// line before the loop moves on.
    /// </summary>
    public static async Task<List<string>> InstallUpdatesAsync(List<UpdateInfo> selectedUpdates, Action<string> onProgress)
    {
        var results = new List<string>();

        foreach (var update in selectedUpdates)
        {
            if (!update.IsSelected) continue;

            try
            {
                onProgress?.Invoke($"Installiere {update.Name}...");

                var psi = new ProcessStartInfo
                {
                    FileName = "winget",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // The arguments go through ArgumentList, so each value, including an ID with
                // spaces, reaches winget as a single argument without manual quoting.
                foreach (var arg in new[] { "upgrade", "--id", update.Id, "--source", update.Source, "--accept-source-agreements", "--accept-package-agreements", "--silent" })
                    psi.ArgumentList.Add(arg);

                using var process = Process.Start(psi);
                if (process == null) continue;
                // stderr is drained alongside stdout so that a full pipe can't stall winget. Its
                // text is awaited only when the exit code is not zero, and then it becomes the
                // failure message.
                var stderrRead = process.StandardError.ReadToEndAsync();
                string stdout = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();

                if (process.ExitCode == 0)
                {
                    results.Add($"✓ {update.Name} aktualisiert");
                }
                else
                {
                    string stderr = await stderrRead;
                    results.Add($"✗ {update.Name}: {stderr}");
                }
            }
            catch (Exception ex)
            {
                results.Add($"✗ {update.Name}: {ex.Message}");
            }
        }

        return results;
    }
}
