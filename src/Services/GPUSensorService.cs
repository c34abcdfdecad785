using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace WinWaste.Services;

/// <summary>Readings of one graphics adapter as texts; "-" where there is no reading.</summary>
public sealed class GpuInfo
{
    public string AdapterName { get; init; } = string.Empty;
    public string Temperature { get; init; } = "-";
    public string Load { get; init; } = "-";
    public string FanSpeed { get; init; } = "-";
}

public static class GPUSensorService
{
    // Device interface class of display adapters (GUID_DISPLAY_DEVICE_ARRIVAL).
    private const string DisplayAdapterInterface = "{1ca05180-a699-450a-9a0c-de4fbe3ddd89}";
    private const int KMTQAITYPE_ADAPTERPERFDATA = 62;

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_OPENADAPTERFROMDEVICENAME
    {
        public IntPtr pDeviceName;
        public uint hAdapter;
        public LUID AdapterLuid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_CLOSEADAPTER
    {
        public uint hAdapter;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_QUERYADAPTERINFO
    {
        public uint hAdapter;
        public int Type;
        public IntPtr pPrivateDriverData;
        public uint PrivateDriverDataSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_ADAPTER_PERFDATA
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency;
        public ulong MaxMemoryFrequency;
        public ulong MaxMemoryFrequencyOC;
        public ulong MemoryBandwidth;
        public ulong PCIEBandwidth;
        public uint FanRPM;
        public uint Power;
        /// <summary>In tenths of a degree Celsius.</summary>
        public uint Temperature;
        public byte PowerStateOverride;
    }

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTOpenAdapterFromDeviceName(ref D3DKMT_OPENADAPTERFROMDEVICENAME pData);

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTQueryAdapterInfo(ref D3DKMT_QUERYADAPTERINFO pData);

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTCloseAdapter(ref D3DKMT_CLOSEADAPTER pData);

    /// <summary>
    /// The adapter whose name contains adapterName, or the first one for null. Its name comes from
    /// Win32_VideoController; temperature and fan speed from the graphics kernel's adapter
    /// performance data (as Task Manager reads them); the load from the GPU engine performance
    /// counters. Without any adapter, AdapterName stays empty.
    /// </summary>
    public static GpuInfo GetGPUInfo(string? adapterName)
    {
        var adapter = FindAdapter(adapterName);
        if (adapter == null) return new GpuInfo();

        var (name, pnpDeviceId) = adapter.Value;
        var perf = QueryPerfData(pnpDeviceId, out var luid);

        return new GpuInfo
        {
            AdapterName = name,
            Temperature = perf is { Temperature: > 0 } t ? $"{t.Temperature / 10.0:0} °C" : "-",
            FanSpeed = perf is { FanRPM: > 0 } f ? $"{f.FanRPM} RPM" : "-",
            Load = QueryLoad(luid)
        };
    }

    private static (string Name, string PnpDeviceId)? FindAdapter(string? adapterName)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_VideoController");
            foreach (var item in searcher.Get())
            {
                using var controller = (ManagementObject)item;
                var name = controller["Name"]?.ToString()?.Trim() ?? string.Empty;
                if (adapterName != null && !name.Contains(adapterName, StringComparison.OrdinalIgnoreCase)) continue;
                return (name, controller["PNPDeviceID"]?.ToString() ?? string.Empty);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[GPU] WMI-Abfrage fehlgeschlagen: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Opens the adapter through its device interface path, built from the PnP device ID, and
    /// reads its performance data. Null when the adapter or driver offers none.
    /// </summary>
    private static D3DKMT_ADAPTER_PERFDATA? QueryPerfData(string pnpDeviceId, out LUID? luid)
    {
        luid = null;
        if (string.IsNullOrEmpty(pnpDeviceId)) return null;

        var devicePath = Marshal.StringToHGlobalUni($@"\\?\{pnpDeviceId.Replace('\\', '#')}#{DisplayAdapterInterface}");
        var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<D3DKMT_ADAPTER_PERFDATA>());
        try
        {
            var open = new D3DKMT_OPENADAPTERFROMDEVICENAME { pDeviceName = devicePath };
            if (D3DKMTOpenAdapterFromDeviceName(ref open) != 0) return null;
            luid = open.AdapterLuid;

            try
            {
                Marshal.StructureToPtr(new D3DKMT_ADAPTER_PERFDATA(), buffer, false);
                var query = new D3DKMT_QUERYADAPTERINFO
                {
                    hAdapter = open.hAdapter,
                    Type = KMTQAITYPE_ADAPTERPERFDATA,
                    pPrivateDriverData = buffer,
                    PrivateDriverDataSize = (uint)Marshal.SizeOf<D3DKMT_ADAPTER_PERFDATA>()
                };
                if (D3DKMTQueryAdapterInfo(ref query) != 0) return null;
                return Marshal.PtrToStructure<D3DKMT_ADAPTER_PERFDATA>(buffer);
            }
            finally
            {
                var close = new D3DKMT_CLOSEADAPTER { hAdapter = open.hAdapter };
                D3DKMTCloseAdapter(ref close);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[GPU] Sensordaten nicht lesbar: {ex.Message}");
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            Marshal.FreeHGlobal(devicePath);
        }
    }

    /// <summary>
    /// The busiest engine of the adapter, as Task Manager shows it: the utilization of all
    /// processes summed per engine, the largest sum, at most 100 %. Without the adapter's LUID,
    /// all adapters' engines count.
    /// </summary>
    private static string QueryLoad(LUID? luid)
    {
        try
        {
            var luidText = luid is { } l ? $"luid_0x{l.HighPart:X8}_0x{l.LowPart:X8}" : "luid_";
            var perEngine = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);

            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine");
            foreach (var item in searcher.Get())
            {
                using var engine = (ManagementObject)item;
                // Instance names read "pid_1234_luid_0x00000000_0x0000C3D6_phys_0_eng_0_engtype_3D".
                var name = engine["Name"]?.ToString() ?? string.Empty;
                int start = name.IndexOf(luidText, StringComparison.OrdinalIgnoreCase);
                if (start < 0) continue;

                var key = name[start..];
                perEngine[key] = perEngine.GetValueOrDefault(key) + Convert.ToUInt64(engine["UtilizationPercentage"] ?? 0UL);
            }

            return perEngine.Count == 0 ? "-" : $"{Math.Min(perEngine.Values.Max(), 100UL)} %";
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[GPU] Auslastung nicht lesbar: {ex.Message}");
            return "-";
        }
    }
}
