/*
 * Shows shell extension entries from ShellExtensionService and lets the user refresh, switch
 * between the standard and full listing, remove one entry after confirmation, auto-clean, or copy
 * all names. Each reload goes through RefreshAsync, which queries the service on a worker thread
 * and posts the list back to the UI thread, and the _showAll flag decides which listing it asks
 * for.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;

namespace WinWaste.Pages;

public sealed partial class ShellExtensionPage : Page
{
    /// <summary>
    /// Starts false, so the first load asks the service for the standard listing.
    /// </summary>
    private bool _showAll = false;

    public ShellExtensionPage()
    {
        InitializeComponent();
        Loaded += ShellExtensionPage_Loaded;
    }

    private async void ShellExtensionPage_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void ShowAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Flipped before refreshing so that the button label and the next query agree.
        _showAll = !_showAll;
        ShowAllButton.Content = _showAll ? "Standard-Ansicht" : "Alle anzeigen";
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // The service call runs off the UI thread and the controls are set through
        // DispatcherQueue, since only the UI thread may touch them; the await ends once the update
        // is queued, not when it is shown.
        await Task.Run(() =>
        {
            var extensions = Services.ShellExtensionService.GetAllExtensions(_showAll);
            DispatcherQueue.TryEnqueue(() =>
            {
                ExtensionList.ItemsSource = extensions;
                StatusText.Text = $"{extensions.Count} Einträge gefunden{(_showAll ? " (alle)" : "")}";
            });
        });
    }

    private async void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag must hold the entry; any other sender or tag makes the click do
        // nothing.
        if (sender is Button btn && btn.Tag is Services.ShellExtensionInfo ext)
        {
            var dialog = new ContentDialog
            {
                Title = "Eintrag entfernen?",
                Content = $"Möchtest du '{ext.Name}' wirklich entfernen?\n\nPfad: {ext.RegistryPath}",
                PrimaryButtonText = "Entfernen",
                CloseButtonText = "Abbrechen",
                XamlRoot = XamlRoot
            };

            var result = await dialog.ShowAsync();
            // Removal happens only when the user picks the primary button; closing the dialog
            // leaves the entry in place.
            if (result == ContentDialogResult.Primary)
            {
                if (Services.ShellExtensionService.RemoveExtension(ext))
                {
                    StatusText.Text = $"'{ext.Name}' entfernt";
                    await RefreshAsync();
                }
                else
                {
                    StatusText.Text = $"Fehler beim Entfernen von '{ext.Name}'";
                }
            }
        }
    }

    private void CopyAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Copies what the control currently shows instead of querying again; an ItemsSource that
        // isn't a List of ShellExtensionInfo counts as empty.
        var items = ExtensionList.ItemsSource as List<Services.ShellExtensionInfo>;
        if (items == null || items.Count == 0)
        {
            StatusText.Text = "Keine Einträge zum Kopieren";
            return;
        }

        var names = string.Join(Environment.NewLine, items.Select(ext => ext.Name));
        var dataPackage = new DataPackage();
        dataPackage.SetText(names);
        Clipboard.SetContent(dataPackage);
        StatusText.Text = $"{items.Count} Namen in Zwischenablage kopiert";
    }

    private async void AutoCleanButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Automatische Bereinigung",
            Content = "Dies entfernt automatisch bekannte problematische Shell Extensions (Adobe, Dropbox, OneDrive, Google Drive, etc.).\n\nMöchtest du fortfahren?",
            PrimaryButtonText = "Ja, bereinigen",
            CloseButtonText = "Abbrechen",
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            await Task.Run(() =>
            {
                // Cleanup runs on a worker thread, and the list is reloaded only after that task
                // ends.
                var removed = Services.ShellExtensionService.AutoClean();
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (removed.Count > 0)
                    {
                        StatusText.Text = $"{removed.Count} Einträge entfernt";
                    }
                    else
                    {
                        StatusText.Text = "Keine problematischen Einträge gefunden";
                    }
                });
            });
            await RefreshAsync();
        }
    }
}
