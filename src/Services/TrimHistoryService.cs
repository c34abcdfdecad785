/*
 * Finds when a drive was last trimmed by trying three sources in turn: the MSFT_Volume WMI class,
 * the Defrag schedule entries under HKLM, and a time cached under HKCU by RecordTrimTime. Drive
 * letters are reduced to an upper-case letter without the colon, both when reading and when
 * caching, so "c:" and "C" match. Each source catches its own errors and yields null, so
 * GetLastTrimTime returns null only when none of them has a usable time.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace WinWaste.Services;

public static class TrimHistoryService
{
    private const string StorageNamespace = @"\\.\root\Microsoft\Windows\Storage";
    private const string VolumeClass = "MSFT_Volume";
    private const string CacheKey = @"Software\WinWaste\TrimHistory";

    public static DateTimeOffset? GetLastTrimTime(string driveLetter)
    {
        if (string.IsNullOrWhiteSpace(driveLetter)) return null;
        // For example, "c:" becomes "C"; this same form names the cache value and is compared with
        // the letters that WMI and the registry report.
        var letter = driveLetter.TrimEnd(':').ToUpperInvariant();

        var wmi = GetLastTrimTimeFromWmi(letter);
        if (wmi.HasValue) return wmi;

        var defrag = GetLastTrimTimeFromRegistry(letter);
        if (defrag.HasValue) return defrag;

        try
        {
            // The last resort is the time cached by RecordTrimTime, stored as round-trip text and
            // parsed back here; a missing key, a missing value or text that won't parse gives
            // null.
            using var key = Registry.CurrentUser.OpenSubKey(CacheKey);
            var value = key?.GetValue(letter);
            if (value != null && DateTimeOffset.TryParse(value.ToString(), out var parsed))
                return parsed;
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Caches now as the drive's last TRIM time under HKCU, where GetLastTrimTime finds it when WMI
    /// and the Defrag registry have no time. A failure to write is ignored.
    /// </summary>
    public static void RecordTrimTime(string driveLetter)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(CacheKey);
            key.SetValue(driveLetter.TrimEnd(':').ToUpperInvariant(), DateTimeOffset.Now.ToString("o"));
        }
        catch { }
    }

    /// <summary>
    /// Connects to the storage WMI namespace and scans every volume for the matching letter,
    /// preferring LastReTrimTime over LastOptimizeTime. The first matching volume with either time
    /// usable wins. Any WMI error is written to the debug output and gives null.
    /// </summary>
    private static DateTimeOffset? GetLastTrimTimeFromWmi(string letter)
    {
        try
        {
            var scope = new ManagementScope(StorageNamespace);
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery($"SELECT * FROM {VolumeClass}"));

            foreach (var item in searcher.Get())
            {
                using var volume = (ManagementObject)item;
                var driveLetter = volume["DriveLetter"]?.ToString();
                if (driveLetter?.ToUpperInvariant() != letter) continue;

                if (TryParseManagementDateTime(volume["LastReTrimTime"], out var reTrim))
                    return reTrim;
                if (TryParseManagementDateTime(volume["LastOptimizeTime"], out var optimize))
                    return optimize;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[TRIM] WMI-History fehlgeschlagen: {ex.Message}");
        }

        return null;
    }

    // Fallback: Defrag-Registry kennt die volumeGUID/Drive-Zuordnung ebenfalls.
    private static DateTimeOffset? GetLastTrimTimeFromRegistry(string letter)
    {
        try
        {
            using var schedule = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Defrag\ScheduleDefrag");
            if (schedule == null) return null;

            foreach (var name in schedule.GetSubKeyNames())
            {
                using var entry = schedule.OpenSubKey(name);
                if (entry == null) continue;

                var drive = entry.GetValue("Drive")?.ToString();
                // The Drive value may carry a colon, so it is reduced the same way as the
                // requested letter before the two are compared.
                if (drive?.TrimEnd(':').ToUpperInvariant() != letter) continue;

                var lastRun = entry.GetValue("LastRun");
                // LastRun is read as a Windows file time and turned into local time with the local
                // offset for that moment. An entry whose value won't parse or convert is skipped,
                // and the search goes on.
                if (lastRun != null && long.TryParse(lastRun.ToString(), out var fileTime))
                {
                    try
                    {
                        var localTime = DateTime.FromFileTime(fileTime);
                        return new DateTimeOffset(localTime, TimeZoneInfo.Local.GetUtcOffset(localTime));
                    }
                    catch { }
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[TRIM] Defrag-Registry-History fehlgeschlagen: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Accepts a DateTime, a DateTimeOffset, or text in WMI DMTF form or in any form
    /// DateTime.TryParse reads, tried in that order. DateTime.MinValue counts as no time, and
    /// DateTime values get the local offset for their date.
    /// </summary>
    private static bool TryParseManagementDateTime(object? value, out DateTimeOffset result)
    {
        result = default;
        if (value == null) return false;

        try
        {
            if (value is DateTime dt)
            {
                if (dt == DateTime.MinValue) return false;
                result = new DateTimeOffset(dt, TimeZoneInfo.Local.GetUtcOffset(dt));
                return true;
            }

            if (value is DateTimeOffset dto)
            {
                result = dto;
                return true;
            }

            var text = value.ToString();
            if (string.IsNullOrWhiteSpace(text)) return false;

            try
            {
                var parsed = ManagementDateTimeConverter.ToDateTime(text);
                if (parsed != DateTime.MinValue)
                {
                    result = new DateTimeOffset(parsed, TimeZoneInfo.Local.GetUtcOffset(parsed));
                    return true;
                }
            }
            catch { }

            if (DateTime.TryParse(text, out var local) && local != DateTime.MinValue)
            {
                result = new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
                return true;
            }
        }
        catch { }

        return false;
    }
}
