/*
 * Shows whether GamingModeService's mode is active and how many processes it affects, and toggles
 * it with one button; UpdateUI rereads the service after construction and after each toggle.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinWaste.Services;

namespace WinWaste.Pages;

/// <summary>
/// Zeigt den aktuellen Status des Gaming-Modus an und erlaubt das Umschalten.
/// </summary>
public sealed partial class GamingModePage : Page
{
    public GamingModePage()
    {
        this.InitializeComponent();
        UpdateUI();
    }

    /// <summary>
    /// The action is chosen from the service's current state, not from the button text.
    /// </summary>
    private void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        if (GamingModeService.IsActive)
        {
            GamingModeService.Disable();
        }
        else
        {
            GamingModeService.Enable();
        }

        // IsActive is read again here instead of assuming the toggle took effect.
        UpdateUI();
    }

    private void UpdateUI()
    {
        if (GamingModeService.IsActive)
        {
            ToggleButton.Content = "Gaming-Modus deaktivieren";
            StatusText.Text = "Aktiv";
            StatusText.Foreground = new SolidColorBrush(Colors.Green);
        }
        else
        {
            ToggleButton.Content = "Gaming-Modus aktivieren";
            StatusText.Text = "Inaktiv";
            StatusText.Foreground = new SolidColorBrush(Colors.Gray);
        }

        ProcessCountText.Text = GamingModeService.GetAffectedProcessCount().ToString();
    }
}
