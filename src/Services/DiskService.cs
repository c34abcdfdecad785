/*
 * Lists the machine's physical disks with model, bus, size, solid-state flag, TRIM state and drive
 * letters for display. GetPhysicalDrives connects to the WMI storage namespace and first maps
 * partition letters to disk numbers. It then reads each MSFT_PhysicalDisk and asks the device
 * itself about TRIM through DeviceIoControl. PhysicalDriveInfo holds the raw values and turns them
 * into German display texts. Failures end in an empty list or in TRIM reported as off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace WinWaste.Services;

public sealed class PhysicalDriveInfo
{
    /// <summary>The disk number, as in \\.\PhysicalDriveN.</summary>
    public int Number { get; init; }
    public string Model { get; init; } = string.Empty;
    /// <summary>MSFT_PhysicalDisk.BusType: 7 USB, 11 SATA, 17 NVMe and so on.</summary>
    public int BusType { get; init; }
    public bool IsSolidState { get; init; }
    public ulong SizeBytes { get; init; }
    public bool SupportsTrim { get; init; }
    /// <summary>Letters of the disk's partitions in the form "C:", sorted.</summary>
    public List<string> DriveLetters { get; init; } = new();

    /// <summary>
    /// Only two kinds: any disk not flagged solid-state is labelled HDD.
    /// </summary>
    public string Subtitle => $"Datenträger {Number} · {(IsSolidState ? "SSD" : "HDD")}";

    /// <summary>
    /// Values follow MSFT_PhysicalDisk's BusType numbering; 14 and 15 both show as virtual, and 0
    /// or anything outside 1 to 19 as unknown.
    /// </summary>
    public string BusText => BusType switch
    {
        1 => "SCSI",
        2 => "ATAPI",
        3 => "ATA",
        4 => "IEEE 1394",
        5 => "SSA",
        6 => "Fibre Channel",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        13 => "MMC",
        14 or 15 => "Virtuell",
        16 => "Speicherplätze",
        17 => "NVMe",
        18 => "SCM",
        19 => "UFS",
        _ => "Unbekannt"
    };

    /// <summary>Binary units: 512 GiB gives "512 GB", 2 TiB gives "2.0 TB".</summary>
    public string SizeText
    {
        get
        {
            // Bytes to GiB: 500,107,862,016 bytes give about 465.8, printed as "466 GB"; from 1024
            // GiB up it switches to TiB with one decimal.
            double gb = SizeBytes / (1024.0 * 1024 * 1024);
            return gb < 1024 ? $"{gb:0} GB" : $"{gb / 1024:0.0} TB";
        }
    }

    public string DrivesText => DriveLetters.Count > 0 ? string.Join(", ", DriveLetters) : "Kein Laufwerksbuchstabe";
    public string TrimSupportText => SupportsTrim ? "Ja" : "Nein";
}

public static class DiskService
{
    /// <summary>
    /// The local Storage Management WMI namespace, which holds MSFT_PhysicalDisk and
    /// MSFT_Partition.
    /// </summary>
    private const string StorageNamespace = @"\\.\root\Microsoft\Windows\Storage";
    private const ushort MediaTypeSsd = 4;
    private const ushort MediaTypeScm = 5;
    private const int BusTypeNvme = 17;

    private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
    private const int StorageDeviceTrimProperty = 8;
    private const int PropertyStandardQuery = 0;
    private const uint FILE_SHARE_READ = 0x1;
    private const uint FILE_SHARE_WRITE = 0x2;
    private const uint OPEN_EXISTING = 3;

    /// <summary>
    /// Input of IOCTL_STORAGE_QUERY_PROPERTY: which property, and a standard query that asks for
    /// its descriptor. Field order and sizes must match the native layout, since the struct is
    /// passed by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct STORAGE_PROPERTY_QUERY
    {
        public int PropertyId;
        public int QueryType;
        public byte AdditionalParameters;
    }

    /// <summary>
    /// Head of the TRIM descriptor the device returns; TrimEnabled is marshaled as one byte to
    /// match the native BOOLEAN.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DEVICE_TRIM_DESCRIPTOR
    {
        public uint Version;
        public uint Size;
        [MarshalAs(UnmanagedType.U1)] public bool TrimEnabled;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode,
        ref STORAGE_PROPERTY_QUERY lpInBuffer, int nInBufferSize, out DEVICE_TRIM_DESCRIPTOR lpOutBuffer,
        int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

    /// <summary>
    /// The physical disks from WMI's storage namespace with the letters of their partitions. An
    /// empty list when WMI fails.
    /// </summary>
    public static List<PhysicalDriveInfo> GetPhysicalDrives()
    {
        var drives = new List<PhysicalDriveInfo>();
        try
        {
            var scope = new ManagementScope(StorageNamespace);
            scope.Connect();
            var letters = GetDriveLettersByDisk(scope);

            using var searcher = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT DeviceId, FriendlyName, Model, BusType, MediaType, Size FROM MSFT_PhysicalDisk"));
            foreach (var item in searcher.Get())
            {
                using var disk = (ManagementObject)item;
                // DeviceId is the disk number for physical disks.
                if (!int.TryParse(disk["DeviceId"]?.ToString(), out var number)) continue;

                int busType = Convert.ToInt32(disk["BusType"] ?? 0);
                var mediaType = Convert.ToUInt16(disk["MediaType"] ?? 0);
                var model = disk["FriendlyName"]?.ToString();
                // FriendlyName is preferred; a blank one falls back to Model, and if both are
                // blank the entry gets a generic name with its number.
                if (string.IsNullOrWhiteSpace(model)) model = disk["Model"]?.ToString();

                // Each disk opens a device handle for the TRIM query inside the WMI loop; a disk
                // without lettered partitions gets an empty list.
                drives.Add(new PhysicalDriveInfo
                {
                    Number = number,
                    Model = string.IsNullOrWhiteSpace(model) ? $"Datenträger {number}" : model.Trim(),
                    BusType = busType,
                    // An NVMe disk whose media type is unspecified is still solid-state.
                    IsSolidState = mediaType is MediaTypeSsd or MediaTypeScm || busType == BusTypeNvme,
                    SizeBytes = Convert.ToUInt64(disk["Size"] ?? 0UL),
                    SupportsTrim = QueryTrimSupport(number),
                    DriveLetters = letters.TryGetValue(number, out var list) ? list : new List<string>()
                });
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Disk] WMI-Abfrage fehlgeschlagen: {ex.Message}");
            return new List<PhysicalDriveInfo>();
        }

        // Sorted by disk number, so the order of the list does not depend on the order of WMI's
        // results.
        return drives.OrderBy(d => d.Number).ToList();
    }

    /// <summary>
    /// Maps disk number to its sorted letters; for example, partitions D and C on disk 0 give [0] =
    /// ["C:", "D:"]. Disks with no lettered partition get no key.
    /// </summary>
    private static Dictionary<int, List<string>> GetDriveLettersByDisk(ManagementScope scope)
    {
        var result = new Dictionary<int, List<string>>();
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DiskNumber, DriveLetter FROM MSFT_Partition"));
        foreach (var item in searcher.Get())
        {
            using var partition = (ManagementObject)item;
            // Partitions without a letter report the character 0.
            var letter = Convert.ToChar(partition["DriveLetter"] ?? '\0');
            if (!char.IsLetter(letter)) continue;

            int disk = Convert.ToInt32(partition["DiskNumber"]);
            if (!result.TryGetValue(disk, out var list)) result[disk] = list = new List<string>();
            list.Add($"{char.ToUpperInvariant(letter)}:");
        }

        // An ordinal sort is enough, since every entry is one upper-case letter plus a colon.
        foreach (var list in result.Values) list.Sort(StringComparer.Ordinal);
        return result;
    }

    /// <summary>
    /// Asks the device itself whether TRIM is enabled (IOCTL_STORAGE_QUERY_PROPERTY with
    /// StorageDeviceTrimProperty). Opening the disk without access rights needs no admin rights.
    /// </summary>
    private static bool QueryTrimSupport(int diskNumber)
    {
        try
        {
            // Access 0 opens the device for queries only, and sharing read and write lets the open
            // succeed while the system has the disk in use.
            using var handle = CreateFile($@"\\.\PhysicalDrive{diskNumber}", 0, FILE_SHARE_READ | FILE_SHARE_WRITE,
                IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (handle.IsInvalid) return false;

            var query = new STORAGE_PROPERTY_QUERY { PropertyId = StorageDeviceTrimProperty, QueryType = PropertyStandardQuery };
            // True only when the call succeeds and the descriptor says TRIM is enabled; on failure
            // the && stops before the descriptor is read.
            return DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY, ref query, Marshal.SizeOf<STORAGE_PROPERTY_QUERY>(),
                       out var descriptor, Marshal.SizeOf<DEVICE_TRIM_DESCRIPTOR>(), out _, IntPtr.Zero)
                   && descriptor.TrimEnabled;
        }
        catch
        {
            return false;
        }
    }
}
