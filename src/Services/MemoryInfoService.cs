/*
 * Reads physical memory figures from Windows and formats them as GB texts with a usage percentage.
 * GetMemoryInfo fills a MEMORYSTATUSEX through GlobalMemoryStatusEx and derives used memory as
 * total minus available.
 */
using System;
using System.Runtime.InteropServices;

namespace WinWaste.Services;

public sealed class MemoryInfo
{
    public string TotalText { get; init; } = "-";
    public string UsedText { get; init; } = "-";
    public string AvailableText { get; init; } = "-";
    /// <summary>0 to 100.</summary>
    public double UsagePercent { get; init; }
}

public static class MemoryInfoService
{
    /// <summary>
    /// Field order and types must match the native struct, and dwLength has to hold its size before
    /// the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    /// <summary>
    /// Physical memory from GlobalMemoryStatusEx. When the call fails, the texts stay "-" and the
    /// percentage 0.
    /// </summary>
    public static MemoryInfo GetMemoryInfo()
    {
        try
        {
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            // A zero total would make the percentage divide by zero, so it is treated like a
            // failed call.
            if (!GlobalMemoryStatusEx(ref status) || status.ullTotalPhys == 0) return new MemoryInfo();

            // For example, 16 GiB total and 6 GiB available give 10 GiB used, the texts "16.0 GB",
            // "10.0 GB" and "6.0 GB", and 62.5 percent.
            ulong used = status.ullTotalPhys - status.ullAvailPhys;
            return new MemoryInfo
            {
                TotalText = FormatGb(status.ullTotalPhys),
                UsedText = FormatGb(used),
                AvailableText = FormatGb(status.ullAvailPhys),
                UsagePercent = (double)used / status.ullTotalPhys * 100.0
            };
        }
        catch
        {
            return new MemoryInfo();
        }
    }

    private static string FormatGb(ulong bytes) => $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
}
