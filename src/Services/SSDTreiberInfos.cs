using System;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace WinWaste.Services;

/// <summary>
/// Which driver serves the NVMe disks: StorNVMe translates to SCSI, the native driver (nvmedisk)
/// talks NVMe directly. Windows switches to the native one at the next start when its feature
/// override is set.
/// </summary>
public static class SSDTreiberInfos
{
    internal const string FeatureOverridesKey = @"SYSTEM\CurrentControlSet\Policies\Microsoft\FeatureManagement\Overrides";
    internal const string NativeNvmeFeatureId = "1176759950";

    private const string NativeDriver = "nvmedisk";
    private const string ScsiDriver = "stornvme";

    public static bool IsNativeNvmeRegistryFlagEnabled()
    {
        using var key = Registry.LocalMachine.OpenSubKey(FeatureOverridesKey);
        return key?.GetValue(NativeNvmeFeatureId) is int value && value == 1;
    }

    /// <summary>
    /// "Nativ (nvmedisk.sys)" while the native driver runs, "SCSI (stornvme.sys)" while StorNVMe
    /// does, otherwise a text with neither word.
    /// </summary>
    public static string GetActiveNvmeMode()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT Name, State FROM Win32_SystemDriver WHERE Name = '{NativeDriver}' OR Name = '{ScsiDriver}'");
            var running = searcher.Get().Cast<ManagementObject>()
                .Where(d => string.Equals(d["State"]?.ToString(), "Running", StringComparison.OrdinalIgnoreCase))
                .Select(d => d["Name"]?.ToString() ?? string.Empty)
                .ToList();

            if (running.Contains(NativeDriver, StringComparer.OrdinalIgnoreCase)) return $"Nativ ({NativeDriver}.sys)";
            if (running.Contains(ScsiDriver, StringComparer.OrdinalIgnoreCase)) return $"SCSI ({ScsiDriver}.sys)";
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[NVMe] Treiberabfrage fehlgeschlagen: {ex.Message}");
        }

        return "Kein NVMe-Treiber von Windows aktiv";
    }
}
