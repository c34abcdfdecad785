using System;
using System.Management;
using System.Security;
using Microsoft.Win32;

namespace WinWaste.Services;

/// <summary>
/// Switches NVMe disks to Windows' native NVMe driver by setting its feature override; the switch
/// takes effect after a restart.
/// </summary>
public static class SSDNativModus
{
    public enum OptimizationResult
    {
        AlreadyEnabled,
        OsNotSupported,
        BitLockerActiveWarning,
        SuccessNeedRestart,
        AccessDenied,
        Failed
    }

    private const int FirstWindows11Build = 22000;
    private const uint BitLockerProtectionOn = 1;

    public static bool IsAlreadyEnabled() => SSDTreiberInfos.IsNativeNvmeRegistryFlagEnabled();

    /// <summary>
    /// Writing HKLM needs admin rights (AccessDenied without). With BitLocker protecting C:, the
    /// switch is still written, but the result warns, since the driver change can ask for the
    /// recovery key.
    /// </summary>
    public static OptimizationResult ApplyNvmeOptimization()
    {
        try
        {
            if (IsAlreadyEnabled()) return OptimizationResult.AlreadyEnabled;
            if (Environment.OSVersion.Version.Build < FirstWindows11Build) return OptimizationResult.OsNotSupported;

            using (var key = Registry.LocalMachine.CreateSubKey(SSDTreiberInfos.FeatureOverridesKey, writable: true))
            {
                key.SetValue(SSDTreiberInfos.NativeNvmeFeatureId, 1, RegistryValueKind.DWord);
            }

            return IsBitLockerActiveOnSystemDrive()
                ? OptimizationResult.BitLockerActiveWarning
                : OptimizationResult.SuccessNeedRestart;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            return OptimizationResult.AccessDenied;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[NVMe] Aktivierung fehlgeschlagen: {ex.Message}");
            return OptimizationResult.Failed;
        }
    }

    private static bool IsBitLockerActiveOnSystemDrive()
    {
        try
        {
            var scope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter = 'C:'"));
            foreach (var item in searcher.Get())
            {
                using var volume = (ManagementObject)item;
                if (Convert.ToUInt32(volume["ProtectionStatus"] ?? 0u) == BitLockerProtectionOn) return true;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[NVMe] BitLocker-Status nicht lesbar: {ex.Message}");
        }
        return false;
    }
}
