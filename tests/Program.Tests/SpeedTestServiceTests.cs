/*
 * Runs the speed test against a local SpeedTestServer, chosen through the server setting, and
 * against a free port where nothing listens. Dispose clears the setting, so later runs fall back
 * to the default server.
 */
using WinWaste.Services;
using WinWaste.Stubs;
using Xunit;

namespace WinWaste.Tests;

public class SpeedTestServiceTests : IDisposable
{
    public void Dispose() => Environment.SetEnvironmentVariable(SpeedTestService.ServerSetting, null);

    [Fact]
    public async Task RunAsyncMeasuresAgainstTheStandInServer()
    {
        using var server = new SpeedTestServer();
        Environment.SetEnvironmentVariable(SpeedTestService.ServerSetting, server.Url);
        var live = new List<double>();
        // Removed in finally so the static event keeps no handler after the test, even when an
        // assertion fails.
        Action<double> onLive = live.Add;
        SpeedTestService.OnLiveSpeedChanged += onLive;
        try
        {
            var result = await SpeedTestService.RunAsync();

            Assert.True(result.Success, result.ErrorMessage);
            Assert.True(result.Ping > 0);
            Assert.True(result.DownloadMbit > 0);
            Assert.True(result.UploadMbit > 0);
            // At least the end of the download and of the upload.
            Assert.True(live.Count >= 2);
            Assert.All(live, speed => Assert.True(speed > 0));
        }
        finally
        {
            SpeedTestService.OnLiveSpeedChanged -= onLive;
        }
    }

    [Fact]
    public async Task RunAsyncFailsWithAMessageWhenNoServerAnswers()
    {
        // Nothing listens on a free port, so the connection is refused and RunAsync reports it
        // with its "no connection" message.
        Environment.SetEnvironmentVariable(SpeedTestService.ServerSetting, $"http://127.0.0.1:{SpeedTestServer.FreePort()}");

        var result = await SpeedTestService.RunAsync();

        Assert.False(result.Success);
        Assert.StartsWith("Keine Verbindung zum Speedtest-Server", result.ErrorMessage);
    }
}
