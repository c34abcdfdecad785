using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace WinWaste.Services;

public sealed class AutostartItem
{
    /// <summary>The value name under the Run key.</summary>
    public string Name { get; init; } = string.Empty;
    public string Command { get; init; } = string.Empty;
    public RegistryHive Hive { get; init; }
    public string KeyPath { get; init; } = string.Empty;
}

public static class AutostartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly RegistryHive[] Hives = { RegistryHive.CurrentUser, RegistryHive.LocalMachine };

    /// <summary>
    /// The Run entries of the current user, then those of the machine. A hive that cannot be read
    /// is skipped.
    /// </summary>
    public static List<AutostartItem> GetAll()
    {
        var items = new List<AutostartItem>();
        foreach (var hive in Hives)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                using var key = baseKey.OpenSubKey(RunKey);
                if (key == null) continue;

                foreach (var name in key.GetValueNames())
                {
                    // The unnamed default value is no autostart entry.
                    if (string.IsNullOrEmpty(name)) continue;
                    items.Add(new AutostartItem
                    {
                        Name = name,
                        Command = key.GetValue(name)?.ToString() ?? string.Empty,
                        Hive = hive,
                        KeyPath = RunKey
                    });
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Autostart] {hive} nicht lesbar: {ex.Message}");
            }
        }
        return items;
    }

    /// <summary>
    /// Deletes the entry's value. False when it is gone already or cannot be deleted, such as a
    /// machine-wide entry without admin rights.
    /// </summary>
    public static bool Disable(AutostartItem item)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(item.Hive, RegistryView.Default);
            using var key = baseKey.OpenSubKey(item.KeyPath, writable: true);
            if (key?.GetValue(item.Name) == null) return false;
            key.DeleteValue(item.Name);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
