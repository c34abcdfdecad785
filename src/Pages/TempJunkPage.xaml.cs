/*
 * Fills a bindable collection from TempCleanerService scans, lets the user tick entries, and sends
 * the ticked ones back to the service for deletion. A scan runs when the page loads and on each
 * scan-button click. Both buttons are disabled while a scan or delete is pending. The status line
 * reports the entry count and total size.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinWaste.Services;

namespace WinWaste.Pages;

public sealed partial class TempJunkPage : Page
{
    /// <summary>
    /// Bound list source; it is cleared and refilled in place, so the view keeps the same
    /// collection instance.
    /// </summary>
    public ObservableCollection<TempItem> Items { get; } = new();

    public TempJunkPage()
    {
        this.InitializeComponent();
        this.Loaded += TempJunkPage_Loaded;
    }

    private async void TempJunkPage_Loaded(object sender, RoutedEventArgs e)
    {
        await ScanAndLoadAsync();
    }

    private async Task ScanAndLoadAsync()
    {
        ScanButton.IsEnabled = false;
        DeleteButton.IsEnabled = false;
        StatusText.Text = "Scanne sichere Temp-Verzeichnisse...";

        var items = await TempCleanerService.ScanAsync();
        Items.Clear();
        foreach (var item in items) Items.Add(item);

        StatusText.Text = $"{Items.Count} Einträge gefunden ({FormatTotal(Items.Sum(i => i.SizeBytes))})";
        ScanButton.IsEnabled = true;
        // Delete is offered only when the scan found at least one entry.
        DeleteButton.IsEnabled = Items.Count > 0;
    }

    private async void ScanButton_Click(object sender, RoutedEventArgs e)
    {
        await ScanAndLoadAsync();
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = Items.Where(i => i.Selected).ToList();
        if (selected.Count == 0)
        {
            StatusText.Text = "Keine Einträge ausgewählt";
            return;
        }

        DeleteButton.IsEnabled = false;
        ScanButton.IsEnabled = false;
        StatusText.Text = "Lösche ausgewählte Einträge...";

        await TempCleanerService.DeleteSelectedAsync(selected);

        // Delete stays disabled here, so the user has to rescan before deleting again.
        StatusText.Text = "Fertig. Bitte erneut scannen um aktuelle Liste zu sehen.";
        ScanButton.IsEnabled = true;
    }

    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in Items) item.Selected = true;
        // Setting ItemsSource to null and back makes the list rebuild its rows, so the changed
        // Selected values show.
        TempListView.ItemsSource = null;
        TempListView.ItemsSource = Items;
    }

    private void SelectNoneButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in Items) item.Selected = false;
        TempListView.ItemsSource = null;
        TempListView.ItemsSource = Items;
    }

    private string FormatTotal(long bytes)
    {
        // Divides by 1024 per unit and keeps one decimal, e.g. 1536 bytes gives "1.5 KB" and
        // 5242880 gives "5.0 MB".
        if (bytes < 1024) return $"{bytes} B";
        var kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:0.0} KB";
        var mb = kb / 1024.0;
        if (mb < 1024) return $"{mb:0.0} MB";
        var gb = mb / 1024.0;
        return $"{gb:0.0} GB";
    }
}
