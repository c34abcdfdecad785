/*
 * Gathers system status and shows it on the dashboard: memory, drive counts, temporary junk, GPU
 * readings, drive C usage, CPU and Windows details, and pending app updates. A refresh runs when
 * the page loads, when Refresh is clicked, and after the free-RAM button has run the memory
 * optimizer. RefreshAsync does all the blocking queries in one background task and returns them as
 * a tuple. It then awaits the update check and writes every control after those awaits, back on
 * the page's context. Failed lookups leave fixed fallback texts in place rather than stopping the
 * refresh.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinWaste.Services;

namespace WinWaste.Pages;

public sealed partial class DashboardPage : Page
{
    public DashboardPage()
    {
        InitializeComponent();

        // The first refresh is tied to Loaded, so it runs only once the page is actually shown.
        Loaded += DashboardPage_Loaded;
    }

    private async void DashboardPage_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void FreeRam_Click(object sender, RoutedEventArgs e)
    {
        // The optimizer runs on a pool thread so the UI stays responsive. The refresh starts only
        // after it returns and a further 600 ms have passed.
        await Task.Run(() => MemoryOptimizer.OptimizeMemory());
        await Task.Delay(600);
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // All service calls and the WMI queries run inside this one task. No control is touched in
        // here; the results come out through the tuple and are applied below.
        var (mem, drives, gpu, systemDetails, (driveCText, driveCPercent), (tempJunkText, tempJunkCount)) = await Task.Run(() =>
        {
            var mem = MemoryInfoService.GetMemoryInfo();
            var drives = DiskService.GetPhysicalDrives();
            var gpu = GPUSensorService.GetGPUInfo(null);
            var systemDetails = FetchSystemDetails();

            // These defaults stay when drive C is not ready or any call throws, because the catch
            // below swallows the error.
            string driveCText = "Unbekannt";
            double driveCPercent = 0;
            try
            {
                var driveC = new DriveInfo("C");
                if (driveC.IsReady)
                {
                    long free = driveC.AvailableFreeSpace;
                    long total = driveC.TotalSize;
                    long used = total - free;
                    double freeGB = free / 1024.0 / 1024 / 1024.0;
                    double totalGB = total / 1024.0 / 1024 / 1024.0;
                    driveCText = $"{freeGB:0.0} GB frei von {totalGB:0.0} GB";
                    // Example: with a total of 500 GB and 125 GB free, used is 375 GB, giving 75.0
                    // for the progress bar.
                    driveCPercent = (double)used / total * 100.0;
                }
            }
            catch { }

            // These defaults remain when the scan returns null, returns an empty list, or throws.
            string tempJunkText = "0.0 MB";
            int tempJunkCount = 0;
            try
            {
                var junkItems = TempCleanerService.Scan();
                if (junkItems != null && junkItems.Count > 0)
                {
                    tempJunkCount = junkItems.Count;
                    long totalJunk = junkItems.Sum(i => i.SizeBytes);
                    // Totals under 1 GiB are shown in MB, otherwise in GB. For example, 524288000
                    // bytes gives "500.0 MB" and 2147483648 bytes gives "2.0 GB".
                    if (totalJunk < 1024L * 1024L * 1024L)
                    {
                        double junkMb = totalJunk / 1024.0 / 1024.0;
                        tempJunkText = $"{junkMb:0.0} MB";
                    }
                    else
                    {
                        double junkGb = totalJunk / 1024.0 / 1024.0 / 1024.0;
                        tempJunkText = $"{junkGb:0.0} GB";
                    }
                }
            }
            catch { }

            return (mem, drives, gpu, systemDetails, (driveCText, driveCPercent), (tempJunkText, tempJunkCount));
        });

        // The update check is awaited separately, after the background task, and is not wrapped in
        // a try.
        var updates = await UpdateProgramService.GetAvailableUpdatesAsync();

        // RAM
        RamText.Text = mem.UsedText + " / " + mem.TotalText;
        RamDetail.Text = mem.AvailableText + " frei (" + mem.UsagePercent.ToString("0") + "% genutzt)";

        // Drives
        int ssdCount = drives.Count(d => d.IsSolidState);
        DrivesText.Text = drives.Count.ToString() + " Laufwerk(e)";
        DrivesDetail.Text = ssdCount.ToString() + " SSD/NVMe, " + (drives.Count - ssdCount).ToString() + " HDD";

        // Storage
        TempText.Text = tempJunkText;
        TempDetail.Text = $"{tempJunkCount} Datei(en) gefunden";

        // GPU
        GpuTemperature.Text = string.IsNullOrEmpty(gpu.Temperature) || gpu.Temperature == "-" ? "Keine Zuweisung" : gpu.Temperature;
        GpuAdapter.Text = string.IsNullOrEmpty(gpu.AdapterName) ? "Unbekannte Grafikkarte" : gpu.AdapterName;
        GpuLoadText.Text = string.IsNullOrEmpty(gpu.Load) ? "-" : gpu.Load;
        GpuFanText.Text = string.IsNullOrEmpty(gpu.FanSpeed) ? "-" : gpu.FanSpeed;

        // Progress
        RamPercentText.Text = $"{mem.UsagePercent:0}%";
        RamProgressBar.Value = mem.UsagePercent;

        DriveCSpaceText.Text = driveCText;
        DriveCProgressBar.Value = driveCPercent;

        // Diagnostic Center
        CpuText.Text = systemDetails.cpu;
        // The vendor is appended only when an adapter name exists; otherwise a single fallback
        // word is shown.
        GpuVendorText.Text = string.IsNullOrEmpty(gpu.AdapterName) ? "Unbekannt" : gpu.AdapterName + " (" + systemDetails.vendor + ")";
        WindowsBuildText.Text = systemDetails.winver;

        // Updates
        UpdatesText.Text = updates.Count.ToString() + " Update(s) verfügbar";
        UpdatesDetail.Text = updates.Count > 0 ? $"{updates.Count} veraltete App(s) gefunden" : "Alle Apps sind aktuell";
    }

    /// <summary>
    /// Each WMI query takes only the first returned object. One catch covers all three queries, so
    /// an exception keeps the values already read and the defaults for the rest.
    /// </summary>
    private (string cpu, string vendor, string winver) FetchSystemDetails()
    {
        string cpu = "Unbekannter Prozessor";
        string vendor = "Unbekannter Hersteller";
        string winver = "Windows 10/11";
        
        try
        {
            using var searcherCpu = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
            foreach (var obj in searcherCpu.Get())
            {
                cpu = obj["Name"]?.ToString()?.Trim() ?? cpu;
                break;
            }

            using var searcherGpu = new ManagementObjectSearcher("SELECT AdapterCompatibility FROM Win32_VideoController");
            foreach (var obj in searcherGpu.Get())
            {
                vendor = obj["AdapterCompatibility"]?.ToString()?.Trim() ?? vendor;
                break;
            }

            using var searcherOs = new ManagementObjectSearcher("SELECT Caption, Version, BuildNumber FROM Win32_OperatingSystem");
            foreach (var obj in searcherOs.Get())
            {
                // The Windows text is replaced only when both the caption, with "Microsoft"
                // removed, and the build number are non-empty.
                var caption = obj["Caption"]?.ToString()?.Replace("Microsoft", "")?.Trim();
                var build = obj["BuildNumber"]?.ToString();
                if (!string.IsNullOrEmpty(caption) && !string.IsNullOrEmpty(build))
                {
                    winver = $"{caption} (Build {build})";
                }
                break;
            }
        }
        catch (Exception)
        {
        }

        return (cpu, vendor, winver);
    }
}
