/*
 * Lists physical drives with their last TRIM state, runs TRIM on one drive or on every drive that
 * has a letter, and offers to switch NVMe drives to native mode. The trim actions follow one
 * cycle: disable RefreshButton and TrimAllButton, run the work on a thread-pool task, wait
 * briefly, then reload the list through LoadDrivesAsync, which re-enables both buttons. The Drives
 * collection is rebuilt on each load and is only changed on the UI thread. CheckNvmeMode
 * recomputes the NVMe button's visibility after the first load and after each optimization
 * attempt.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using WinWaste.Models;
using WinWaste.Services;

namespace WinWaste.Pages;

/// <summary>
/// Laufwerke / TRIM-Seite: physische Laufwerke auflisten,
/// freigegebene Blöcke (TRIM) pro Laufwerk ausführen.
/// </summary>
public sealed partial class DrivesTrimPage : Page
{
    /// <summary>
    /// Bound list of wrapped drives, cleared and refilled on every load, so DriveItem instances do
    /// not survive a refresh.
    /// </summary>
    public ObservableCollection<DriveItem> Drives { get; } = new();

    public DrivesTrimPage()
    {
        this.InitializeComponent();
        this.Loaded += DrivesTrimPage_Loaded;
    }

    private async void DrivesTrimPage_Loaded(object sender, RoutedEventArgs e)
    {
        // The list loads first so the NVMe check runs on a filled page; both run again whenever
        // the page raises Loaded.
        await LoadDrivesAsync();
        CheckNvmeMode();
    }

    /// <summary>
    /// The button is visible only when native mode is not yet enabled and the active mode text
    /// contains SCSI; an exception from either query hides it.
    /// </summary>
    private void CheckNvmeMode()
    {
        try
        {
            if (SSDNativModus.IsAlreadyEnabled())
            {
                NativeNvmeButton.Visibility = Visibility.Collapsed;
            }
            else if (SSDTreiberInfos.GetActiveNvmeMode().Contains("SCSI"))
            {
                NativeNvmeButton.Visibility = Visibility.Visible;
            }
            else
            {
                NativeNvmeButton.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            NativeNvmeButton.Visibility = Visibility.Collapsed;
        }
    }

    private async Task LoadDrivesAsync()
    {
        StatusText.Text = "Lade Laufwerke...";
        RefreshButton.IsEnabled = false;
        TrimAllButton.IsEnabled = false;

        await Task.Run(() =>
        {
            var drives = DiskService.GetPhysicalDrives();
            // Drives is only touched in this queued callback on the UI thread; the awaited task
            // ends once the callback is queued.
            DispatcherQueue.TryEnqueue(() =>
            {
                Drives.Clear();
                foreach (var d in drives.OrderBy(d => d.BusType))
                {
                    var item = new DriveItem(d);
                    item.RefreshLastTrim();
                    Drives.Add(item);
                }

                StatusText.Text = $"{Drives.Count} Laufwerk(e) gefunden";
                RefreshButton.IsEnabled = true;
                // Trim-all is offered only if at least one listed drive has a letter, since TRIM
                // is issued per letter.
                TrimAllButton.IsEnabled = Drives.Any(d => d.Drive.DriveLetters.Count > 0);
            });
        });
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadDrivesAsync();
    }

    private async void TrimButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks whose Tag is not a DriveItem, or whose drive has no letter, are ignored.
        if (sender is Button btn && btn.Tag is DriveItem item && item.Drive.DriveLetters.Count > 0)
        {
            btn.IsEnabled = false;
            TrimAllButton.IsEnabled = false;
            RefreshButton.IsEnabled = false;
            StatusText.Text = $"Führe TRIM für {item.DriveLetterText} aus...";

            // Only the first letter is passed, so a drive whose letter list is [X, Y] is trimmed
            // through X alone.
            string[] letters = new string[] { item.Drive.DriveLetters[0] };
            await Task.Run(() => TrimService.TrimMany(letters));

            await Task.Delay(1500);
            await LoadDrivesAsync();

            StatusText.Text = $"TRIM für {item.DriveLetterText} abgeschlossen";
            RefreshButton.IsEnabled = true;
        }
    }

    private async void TrimAllButton_Click(object sender, RoutedEventArgs e)
    {
        var drives = Drives.Where(d => d.Drive.DriveLetters.Count > 0).ToList();
        if (drives.Count == 0) return;

        TrimAllButton.IsEnabled = false;
        RefreshButton.IsEnabled = false;
        StatusText.Text = $"Führe TRIM für {drives.Count} Laufwerk(e) aus...";

        // One letter per drive, the first, so a drive with several volumes is trimmed once.
        var letters = drives.Select(d => d.Drive.DriveLetters[0]).ToList();
        await Task.Run(() => TrimService.TrimMany(letters));

        await Task.Delay(1200);
        await LoadDrivesAsync();

        StatusText.Text = "TRIM für alle ausgewählten Laufwerke abgeschlossen";
        RefreshButton.IsEnabled = true;
    }

    private async void NativeNvmeButton_Click(object sender, RoutedEventArgs e)
    {
        // Runs synchronously on the UI thread; a result without a case below leaves the status
        // text unchanged.
        var result = SSDNativModus.ApplyNvmeOptimization();

        switch (result)
        {
            case SSDNativModus.OptimizationResult.AlreadyEnabled:
                StatusText.Text = "Nativer NVMe-Modus ist bereits aktiviert.";
                NativeNvmeButton.Visibility = Visibility.Collapsed;
                break;
            case SSDNativModus.OptimizationResult.OsNotSupported:
                StatusText.Text = "Nur unter Windows 11 ab Build 22000 unterstützt.";
                break;
            case SSDNativModus.OptimizationResult.BitLockerActiveWarning:
                StatusText.Text = "BitLocker ist auf Laufwerk C: aktiv! Überprüfe BitLocker vor dem Neustart.";
                break;
            case SSDNativModus.OptimizationResult.SuccessNeedRestart:
                StatusText.Text = "Registry-Einträge geschrieben. Neustart erforderlich, um in den nativen NVMe-Modus zu wechseln.";
                NativeNvmeButton.Visibility = Visibility.Collapsed;
                break;
            case SSDNativModus.OptimizationResult.AccessDenied:
                StatusText.Text = "Zugriff verweigert. Die App muss als Administrator laufen.";
                break;
            case SSDNativModus.OptimizationResult.Failed:
                StatusText.Text = "Fehler beim Aktivieren des nativen NVMe-Modus.";
                break;
        }

        await Task.Delay(1000);
        // Re-evaluated after a second, which can override the visibility set in the switch above.
        CheckNvmeMode();
    }

}
