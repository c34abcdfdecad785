/*
 * A page with one button that asks ClipboardService to clear the clipboard and shows in StatusText
 * whether the service reported success.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinWaste.Services;

namespace WinWaste.Pages;

public sealed partial class ClipboardPage : Page
{
    public ClipboardPage()
    {
        InitializeComponent();
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        if (ClipboardService.ClearClipboard())
        {
            StatusText.Text = "Zwischenablage erfolgreich geleert";
        }
        else
        {
            StatusText.Text = "Fehler beim Leeren der Zwischenablage";
        }
    }
}
