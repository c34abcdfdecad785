/*
 * Fetches the available updates into a field on request, shows them, and installs the entries the
 * user marked. The install call receives a progress callback that forwards each message to the
 * status text. The final count includes only results that begin with a check mark.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinWaste.Services;

namespace WinWaste.Pages;

public sealed partial class UpdateProgramPage : Page
{
    /// <summary>
    /// Holds the last fetched list; install reads its IsSelected flags, so a check must run first
    /// to fill it.
    /// </summary>
    private List<UpdateInfo> _updates = new();

    public UpdateProgramPage()
    {
        InitializeComponent();
    }

    private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdatesButton.IsEnabled = false;
        LoadingRing.IsActive = true;
        StatusText.Text = "Suche nach Updates...";

        _updates = await UpdateProgramService.GetAvailableUpdatesAsync();
        UpdateList.ItemsSource = _updates;

        InstallButton.IsEnabled = _updates.Count > 0;
        StatusText.Text = $"{_updates.Count} Updates gefunden";

        LoadingRing.IsActive = false;
        CheckUpdatesButton.IsEnabled = true;
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = _updates.Where(u => u.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusText.Text = "Keine Updates ausgewählt";
            return;
        }

        InstallButton.IsEnabled = false;
        CheckUpdatesButton.IsEnabled = false;
        LoadingRing.IsActive = true;

        var results = await UpdateProgramService.InstallUpdatesAsync(selected, (msg) =>
        {
            // Enqueuing puts each status update on the UI thread, whatever thread the service
            // invokes the callback from.
            DispatcherQueue.TryEnqueue(() => StatusText.Text = msg);
        });

        LoadingRing.IsActive = false;
        CheckUpdatesButton.IsEnabled = true;
        // Re-enabled from the whole fetched list, not from what was selected or installed.
        InstallButton.IsEnabled = _updates.Count > 0;
        StatusText.Text = $"{results.Count(r => r.StartsWith("✓"))} von {selected.Count} Updates installiert";
    }
}
