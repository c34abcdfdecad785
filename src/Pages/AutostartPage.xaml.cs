/*
 * Shows the entries returned by AutostartService.GetAll in a list bound to Items, and lets the
 * user reload them or disable one. The list is filled when the page has loaded and again on each
 * refresh, and each fill replaces the previous contents. A removal takes an entry out of Items
 * only when AutostartService.Disable reports success.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinWaste.Services;

namespace WinWaste.Pages;

public sealed partial class AutostartPage : Page
{
    public ObservableCollection<AutostartItem> Items { get; } = new();

    public AutostartPage()
    {
        InitializeComponent();
        AutostartList.ItemsSource = Items;
        Loaded += AutostartPage_Loaded;
    }

    private void AutostartPage_Loaded(object sender, RoutedEventArgs e)
    {
        LoadItems();
    }

    private void LoadItems()
    {
        Items.Clear();
        foreach (var item in AutostartService.GetAll())
            Items.Add(item);
        StatusText.Text = $"{Items.Count} Einträge gefunden";
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        LoadItems();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Each remove button carries its entry in Tag; a click from any other sender, or with any
        // other Tag, is ignored.
        if (sender is Button btn && btn.Tag is AutostartItem item)
        {
            if (AutostartService.Disable(item))
            {
                Items.Remove(item);
                StatusText.Text = $"'{item.Name}' entfernt";
            }
            else
            {
                StatusText.Text = $"Fehler beim Entfernen (ggf. Admin-Rechte benötigt)";
            }
        }
    }
}
