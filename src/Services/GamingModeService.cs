using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace WinWaste.Services;

/// <summary>
/// While gaming mode is on, known background programs run at below-normal priority; Disable gives
/// each the priority it had before. A process that cannot be changed, or has exited, is skipped.
/// </summary>
public static class GamingModeService
{
    // Updater, Sync- und Chat-Programme, die im Hintergrund laufen.
    private static readonly string[] BackgroundProcessNames =
    {
        "OneDrive", "Dropbox", "GoogleDriveFS", "iCloudDrive", "MEGAsync",
        "GoogleUpdate", "MicrosoftEdgeUpdate", "AdobeARM", "AdobeUpdateService", "jusched",
        "Teams", "ms-teams", "Discord", "Slack", "Skype", "WhatsApp", "Telegram", "Spotify",
    };

    // Process ID → priority before gaming mode.
    private static readonly Dictionary<int, ProcessPriorityClass> OriginalPriorities = new();

    public static bool IsActive { get; private set; }

    public static void Enable()
    {
        foreach (var process in GetBackgroundProcesses())
        {
            using (process)
            {
                try
                {
                    var original = process.PriorityClass;
                    process.PriorityClass = ProcessPriorityClass.BelowNormal;
                    OriginalPriorities[process.Id] = original;
                }
                catch { }
            }
        }
        IsActive = true;
    }

    public static void Disable()
    {
        foreach (var (id, priority) in OriginalPriorities)
        {
            try
            {
                using var process = Process.GetProcessById(id);
                process.PriorityClass = priority;
            }
            catch { }
        }
        OriginalPriorities.Clear();
        IsActive = false;
    }

    /// <summary>How many of the known background processes run now.</summary>
    public static int GetAffectedProcessCount()
    {
        var processes = GetBackgroundProcesses();
        foreach (var process in processes) process.Dispose();
        return processes.Count;
    }

    private static List<Process> GetBackgroundProcesses()
        => BackgroundProcessNames.SelectMany(Process.GetProcessesByName).ToList();
}
