/*
 * Reads the Windows key on a background task when the button is clicked. It shows the key, or a
 * not-found message when the result is null or empty.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinWaste.Services;

namespace WinWaste.Pages;

public sealed partial class WinKeyPage : Page
{
    public WinKeyPage()
    {
        InitializeComponent();
    }

    private async void ReadKeyButton_Click(object sender, RoutedEventArgs e)
    {
        ReadKeyButton.IsEnabled = false;
        ReadKeyButton.Content = "Lese...";
        LoadingRing.IsActive = true;
        StatusText.Text = "Lese Windows-Key...";

        // Task.Run keeps the read off the UI thread; the text updates inside go through
        // DispatcherQueue, because controls can only be changed on the UI thread.
        await Task.Run(() =>
        {
            var key = WinKeyService.GetWindowsKey();
            DispatcherQueue.TryEnqueue(() =>
            {
                if (!string.IsNullOrEmpty(key))
                {
                    KeyText.Text = key;
                    StatusText.Text = "Key erfolgreich ausgelesen";
                }
                else
                {
                    KeyText.Text = "Kein Key gefunden";
                    StatusText.Text = "Fehler: Kein Windows-Key gefunden";
                }
            });
        });

        ReadKeyButton.IsEnabled = true;
        ReadKeyButton.Content = "Key auslesen";
        LoadingRing.IsActive = false;
    }
}
