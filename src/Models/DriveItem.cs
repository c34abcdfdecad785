/*
 * Wraps a PhysicalDriveInfo as a bindable row for a drive list, passing most text straight through
 * from the drive and adding UI state on top. BusText runs up to three native-NVMe checks in a
 * fixed order before falling back to the drive's own bus text. RefreshLastTrim turns the last trim
 * time of the first drive letter into a German relative-age label. Status, IsBusy and LastTrimText
 * raise PropertyChanged, and IsBusy also re-raises CanTrim and ActionText because both are
 * computed from it.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WinWaste.Services;

namespace WinWaste.Models;

public sealed class DriveItem : INotifyPropertyChanged
{
    private bool _isBusy;
    private string _lastTrimText = "Unbekannt";

    public DriveItem(PhysicalDriveInfo drive)
    {
        Drive = drive;
    }

    public PhysicalDriveInfo Drive { get; }

    public string Model => Drive.Model;
    public string Subtitle => Drive.Subtitle;
    /// <summary>
    /// Only solid-state drives are probed, and each check is wrapped on its own so one that throws
    /// lets the next one run. The mode string is matched for "Nativ" before "SCSI". If no check
    /// returns, the drive's own bus text is used.
    /// </summary>
    public string BusText
    {
        get
        {
            if (Drive.IsSolidState)
            {
                try
                {
                    if (SSDNativModus.IsAlreadyEnabled())
                        return "NVMe (nativ)";
                }
                catch { }

                try
                {
                    if (SSDTreiberInfos.IsNativeNvmeRegistryFlagEnabled())
                        return "NVMe (nativ)";
                }
                catch { }

                try
                {
                    var mode = SSDTreiberInfos.GetActiveNvmeMode();
                    if (mode.Contains("Nativ"))
                        return "NVMe (nativ)";
                    if (mode.Contains("SCSI"))
                        return "NVMe (SCSI)";
                }
                catch { }
            }

            return Drive.BusText;
        }
    }
    public string SizeText => Drive.SizeText;
    public string DrivesText => Drive.DrivesText;
    public bool TrimDisplayCapable => Drive.SupportsTrim || Drive.IsSolidState;
    /// <summary>
    /// Shows "Ja" whenever the drive reports trim support or is solid-state. The drive's own text
    /// appears only when neither is true.
    /// </summary>
    public string TrimSupportText => TrimDisplayCapable ? "Ja" : Drive.TrimSupportText;

    public bool SupportsTrim => Drive.SupportsTrim || Drive.IsSolidState;
    public bool IsSolidState => Drive.IsSolidState;
    /// <summary>
    /// An empty string when the drive has no letters, so indexing is avoided.
    /// </summary>
    public string FirstDriveLetter => Drive.DriveLetters.Count > 0 ? Drive.DriveLetters[0] : string.Empty;
    public string DriveLetterText => FirstDriveLetter;
    public string LastTrimText
    {
        get => _lastTrimText;
        set
        {
            // Unlike Status and IsBusy, this setter notifies even when the value is unchanged.
            _lastTrimText = value;
            OnPropertyChanged();
        }
    }

    public void RefreshLastTrim()
    {
        // Only the first drive letter is looked up, so a drive with no letter has no trim history
        // to show.
        if (Drive.DriveLetters.Count == 0)
        {
            LastTrimText = "Unbekannt";
            return;
        }

        try
        {
            DateTimeOffset? last = TrimHistoryService.GetLastTrimTime(Drive.DriveLetters[0]);
            if (!last.HasValue) { LastTrimText = "Unbekannt"; return; }

            // For example, 90 minutes gives TotalHours 1.5 and "vor 1 Std.", and 10 days gives
            // 10/7 = 1.43 and "vor 1 Wochen". A time in the future makes diff negative and lands
            // on "Gerade eben".
            TimeSpan diff = DateTimeOffset.Now - last.Value;

            if (diff.TotalSeconds < 60)
                LastTrimText = "Gerade eben";
            else if (diff.TotalMinutes < 60)
                LastTrimText = $"vor {(int)Math.Floor(diff.TotalMinutes)} Min.";
            else if (diff.TotalHours < 24)
                LastTrimText = $"vor {(int)Math.Floor(diff.TotalHours)} Std.";
            else if (diff.TotalDays < 2)
                LastTrimText = "Gestern";
            else if (diff.TotalDays < 7)
                LastTrimText = $"vor {(int)Math.Floor(diff.TotalDays)} Tagen";
            else if (diff.TotalDays < 30)
                LastTrimText = $"vor {(int)Math.Floor(diff.TotalDays / 7)} Wochen";
            else if (diff.TotalDays < 365)
                LastTrimText = $"vor {(int)Math.Floor(diff.TotalDays / 30)} Monaten";
            else
                LastTrimText = $"vor {(int)Math.Floor(diff.TotalDays / 365)} Jahren";
        }
        catch
        {
            // Any failure in the lookup or the formatting resets the label to "Unbekannt" instead
            // of leaving a stale value.
            LastTrimText = "Unbekannt";
        }
    }
    /// <summary>
    /// These brushes are plain auto-properties with no change notification, so a new value set
    /// after binding is not pushed to the UI.
    /// </summary>
    public Brush DriveBadgeBrush { get; set; }
        = new SolidColorBrush(Colors.Transparent);

    public Brush DriveBadgeTextBrush { get; set; }
        = new SolidColorBrush(Colors.White);

    public Brush TrimBadgeBrush { get; set; }
        = new SolidColorBrush(Colors.Transparent);

    public Brush TrimBadgeTextBrush { get; set; }
        = new SolidColorBrush(Colors.White);

    private string _status = "Bereit";

    public string Status
    {
        get => _status;
        set
        {
            if (_status == value)
                return;

            _status = value;
            OnPropertyChanged();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (_isBusy == value)
                return;

            _isBusy = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanTrim));
            OnPropertyChanged(nameof(ActionText));
        }
    }

    /// <summary>
    /// Both depend on drive letters as well as IsBusy, but only an IsBusy change raises
    /// notifications for them.
    /// </summary>
    public bool CanTrim => !IsBusy && Drive.DriveLetters.Count > 0;
    public string ActionText => IsBusy ? "Trimmt…" : Drive.DriveLetters.Count > 0 ? "Optimieren" : "Nicht verfügbar";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
