/*
 * Runs a speed test through SpeedTestService and draws the live speed on a half-circle gauge whose
 * needle turns from -90 degrees at zero to +90 at the top of the scale. Live values arrive through
 * the service's static event, while the final ping, download and upload figures come from the
 * awaited result.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using WinWaste.Services;

namespace WinWaste.Pages;

public sealed partial class SpeedtestPage : Page
{
    /// <summary>
    /// Top of the gauge in Mbit/s; it only grows during a run and is set back to 500 at each start.
    /// </summary>
    private double _maxSpeedScale = 500.0;

    public SpeedtestPage()
    {
        InitializeComponent();
        ResetGauge();

        // The handler hops to the page's DispatcherQueue because the needle and text can only
        // change on the UI thread. It listens to the static event only while the page is loaded,
        // so a page left behind can be collected.
        Loaded += (_, _) => SpeedTestService.OnLiveSpeedChanged += SpeedTestService_OnLiveSpeedChanged;
        Unloaded += (_, _) => SpeedTestService.OnLiveSpeedChanged -= SpeedTestService_OnLiveSpeedChanged;
    }

    private void SpeedTestService_OnLiveSpeedChanged(double liveSpeed)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            UpdateNeedle(liveSpeed);
        });
    }

    private void ResetGauge()
    {
        LiveSpeedText.Text = "0.0";
        NeedleRotation.Angle = -90;
    }

    private void UpdateNeedle(double currentSpeed)
    {
        if (currentSpeed > _maxSpeedScale)
        {
            // Rounds up to the next hundred, so 537 gives a scale of 600, which puts the needle at
            // about 0.895 of the arc, near +71 degrees.
            _maxSpeedScale = Math.Ceiling(currentSpeed / 100.0) * 100.0;
        }

        // Clamping keeps negative speeds at -90 degrees.
        double ratio = Math.Clamp(currentSpeed / _maxSpeedScale, 0, 1);
        double angle = -90 + (ratio * 180.0);

        NeedleRotation.Angle = angle;
        LiveSpeedText.Text = currentSpeed.ToString("0.0");
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        StartButton.IsEnabled = false;
        LoadingRing.IsActive = true;
        StatusText.Text = "Verbinde mit Server... (Live-Messung läuft)";

        PingText.Text = "- ms";
        DownloadText.Text = "- Mbit/s";
        UploadText.Text = "- Mbit/s";

        _maxSpeedScale = 500.0;
        ResetGauge();

        var result = await SpeedTestService.RunAsync();

        if (result.Success)
        {
            PingText.Text = $"{result.Ping:0} ms";
            DownloadText.Text = $"{result.DownloadMbit:0.0} Mbit/s";
            UploadText.Text = $"{result.UploadMbit:0.0} Mbit/s";
            // After the run the needle rests on the download figure, not on the last live value.
            UpdateNeedle(result.DownloadMbit);
            StatusText.Text = "Test erfolgreich abgeschlossen.";
        }
        else
        {
            StatusText.Text = string.IsNullOrEmpty(result.ErrorMessage) ? "Fehler beim Ausführen des Speedtests." : result.ErrorMessage;
            ResetGauge();
        }

        LoadingRing.IsActive = false;
        StartButton.IsEnabled = true;
    }
}
