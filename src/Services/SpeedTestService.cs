/*
 * Measures ping, download and upload speed over HTTP against one server and reports a live speed
 * while data moves. RunAsync picks the server, then runs ping, download and upload in that order
 * on one HttpClient. Download and upload each count their bytes in their own Transfer, which
 * raises OnLiveSpeedChanged at most every 100 ms and once at the end. Errors end in a result with
 * Success false and a German message instead of an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace WinWaste.Services;

public sealed class SpeedTestResult
{
    public bool Success { get; init; }
    /// <summary>Round trip in milliseconds.</summary>
    public double Ping { get; init; }
    public double DownloadMbit { get; init; }
    public double UploadMbit { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
}

/// <summary>
/// Measures against a speed-test server that sends GET {server}/__down?bytes=N as N bytes and
/// takes POST {server}/__up. The server is the setting WINWASTE_SPEEDTEST_URL, else the public one.
/// </summary>
public static class SpeedTestService
{
    public const string ServerSetting = "WINWASTE_SPEEDTEST_URL";
    private const string DefaultServer = "https://speed.cloudflare.com";
    /// <summary>
    /// Decimal sizes, 10 MB down and 5 MB up, matching the decimal megabits of the Mbit property.
    /// </summary>
    private const int DownloadBytes = 10 * 1000 * 1000;
    private const int UploadBytes = 5 * 1000 * 1000;
    private const int ChunkSize = 64 * 1024;
    private const int PingSamples = 3;
    private static readonly TimeSpan LiveInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>The current speed in Mbit/s, raised while a transfer runs and once at its end.</summary>
    public static event Action<double>? OnLiveSpeedChanged;

    public static async Task<SpeedTestResult> RunAsync()
    {
        var setting = Environment.GetEnvironmentVariable(ServerSetting);
        // A trailing slash is cut so that paths like "/__up" can be appended without doubling it.
        var server = (string.IsNullOrWhiteSpace(setting) ? DefaultServer : setting).TrimEnd('/');

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            double ping = await MeasurePingAsync(client, server);
            double download = await MeasureDownloadAsync(client, server);
            double upload = await MeasureUploadAsync(client, server);
            return new SpeedTestResult { Success = true, Ping = ping, DownloadMbit = download, UploadMbit = upload };
        }
        catch (TaskCanceledException)
        {
            return new SpeedTestResult { ErrorMessage = "Zeitüberschreitung: Der Speedtest-Server antwortet nicht." };
        }
        catch (HttpRequestException ex)
        {
            return new SpeedTestResult { ErrorMessage = $"Keine Verbindung zum Speedtest-Server: {ex.Message}" };
        }
        catch (Exception ex)
        {
            return new SpeedTestResult { ErrorMessage = $"Speedtest fehlgeschlagen: {ex.Message}" };
        }
    }

    /// <summary>
    /// The fastest of a few empty downloads, after one that opens the connection, so the ping
    /// holds no connection setup.
    /// </summary>
    private static async Task<double> MeasurePingAsync(HttpClient client, string server)
    {
        var url = $"{server}/__down?bytes=0";
        (await client.GetAsync(url)).EnsureSuccessStatusCode().Dispose();

        double best = double.MaxValue;
        for (int i = 0; i < PingSamples; i++)
        {
            var watch = Stopwatch.StartNew();
            using var response = await client.GetAsync(url);
            response.EnsureSuccessStatusCode();
            // The minimum of the samples: 41, 23 and 25 ms give 23.
            best = Math.Min(best, watch.Elapsed.TotalMilliseconds);
        }
        return best;
    }

    private static async Task<double> MeasureDownloadAsync(HttpClient client, string server)
    {
        var transfer = new Transfer();
        // ResponseHeadersRead returns once the headers arrive, so the body is read below chunk by
        // chunk and each chunk counts towards the live speed.
        using var response = await client.GetAsync($"{server}/__down?bytes={DownloadBytes}", HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync();
        var buffer = new byte[ChunkSize];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
            transfer.Add(read);

        return transfer.Finish();
    }

    private static async Task<double> MeasureUploadAsync(HttpClient client, string server)
    {
        var transfer = new Transfer();
        // The body is produced while it is sent and counted in this Transfer; Finish runs only
        // after the response arrives, so the wait for the server's reply is part of the upload
        // time.
        using var response = await client.PostAsync($"{server}/__up", new UploadContent(UploadBytes, transfer));
        response.EnsureSuccessStatusCode();
        return transfer.Finish();
    }

    /// <summary>Counts the bytes of one transfer and raises the live speed at most every LiveInterval.</summary>
    private sealed class Transfer
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private TimeSpan _lastReport;
        private long _bytes;

        /// <summary>
        /// Megabits per elapsed second since the Transfer was created: 10,000,000 bytes in 2 s give
        /// 40 Mbit/s. The 1 µs floor avoids dividing by zero right at the start.
        /// </summary>
        private double Mbit => _bytes * 8 / 1_000_000.0 / Math.Max(_watch.Elapsed.TotalSeconds, 1e-6);

        public void Add(int count)
        {
            _bytes += count;
            // A chunk that arrives within 100 ms of the last report only adds to the count.
            if (_watch.Elapsed - _lastReport < LiveInterval) return;
            _lastReport = _watch.Elapsed;
            OnLiveSpeedChanged?.Invoke(Mbit);
        }

        public double Finish()
        {
            double mbit = Mbit;
            OnLiveSpeedChanged?.Invoke(mbit);
            return mbit;
        }
    }

    /// <summary>An upload body of the given size, written in chunks that count towards the transfer.</summary>
    private sealed class UploadContent : HttpContent
    {
        private readonly int _size;
        private readonly Transfer _transfer;

        public UploadContent(int size, Transfer transfer)
        {
            _size = size;
            _transfer = transfer;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var buffer = new byte[ChunkSize];
            // Only the byte count matters, not the content. The last chunk is shorter: 5,000,000
            // bytes are 76 full chunks of 65,536 bytes and one of 19,264.
            for (int sent = 0; sent < _size;)
            {
                int count = Math.Min(buffer.Length, _size - sent);
                await stream.WriteAsync(buffer.AsMemory(0, count));
                _transfer.Add(count);
                sent += count;
            }
        }

        /// <summary>
        /// Reporting the length lets the request carry a Content-Length header instead of chunked
        /// encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _size;
            return true;
        }
    }
}
