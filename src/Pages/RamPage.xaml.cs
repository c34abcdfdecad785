/*
 * Displays total, used and available memory from MemoryInfoService and lets the user release the
 * RAM cache through MemoryOptimizer. The release runs on a thread-pool task; after a short pause
 * the page re-reads the figures and restores the buttons on the UI thread.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using WinWaste.Services;

namespace WinWaste.Pages;

/// <summary>
/// RAM-optimieren-Seite: zeigt verfügbaren/verwendeten/Gesamt-RAM
/// und kann den RAM-Cache freigeben.
/// </summary>
public sealed partial class RamPage : Page
{
    public RamPage()
    {
        this.InitializeComponent();
        this.Loaded += RamPage_Loaded;
    }

    private void RamPage_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateMemoryInfo();
    }

    private void UpdateMemoryInfo()
    {
        var info = MemoryInfoService.GetMemoryInfo();

        TotalText.Text = info.TotalText;
        UsedText.Text = info.UsedText;
        FreeText.Text = info.AvailableText;
        PercentText.Text = $"{info.UsagePercent:0}%";

        double totalPercent = info.UsagePercent;
        // The second bar is three quarters of the usage, e.g. 60% usage gives 45%.
        double activePercent = totalPercent * 0.75;
        RamTotalProgress.Value = totalPercent;
        RamActiveProgress.Value = activePercent;

        StatusText.Text = "Aktualisiert";
    }

    private void RefreshRamButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateMemoryInfo();
    }

    private void FreeRamButton_Click(object sender, RoutedEventArgs e)
    {
        FreeRamButton.IsEnabled = false;
        RefreshRamButton.IsEnabled = false;
        StatusText.Text = "Gebe RAM frei...";

        // Not awaited: the handler returns at once and both buttons stay disabled until the queued
        // callback runs.
        Task.Run(async () =>
        {
            bool ok = MemoryOptimizer.OptimizeMemory();
            // Waits before the figures are read again.
            await Task.Delay(800);
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdateMemoryInfo();
                // On failure the status code is shown as eight hex digits, e.g. 255 appears as
                // 0x000000FF.
                StatusText.Text = ok
                    ? "RAM-Cache geleert"
                    : $"RAM-Cache konnte nicht vollständig geleert werden (NTSTATUS 0x{SystemOptimizer.LastStatus:X8})";
                FreeRamButton.IsEnabled = true;
                RefreshRamButton.IsEnabled = true;
            });
        });
    }
}
