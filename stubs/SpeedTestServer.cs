// Stand-in for the public speed-test server that SpeedTestService measures against, listening on
// 127.0.0.1 only: GET /__down?bytes=N sends N bytes, POST /__up reads the whole upload and answers
// with its size. The tests compile it in and point WINWASTE_SPEEDTEST_URL at Url.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace WinWaste.Stubs;

public sealed class SpeedTestServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Url { get; }

    public SpeedTestServer()
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    /// <summary>A loopback port that nothing listens on at the moment of the call.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private static async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var buffer = new byte[64 * 1024];
            switch (context.Request.Url?.AbsolutePath)
            {
                case "/__down":
                    long size = long.TryParse(context.Request.QueryString["bytes"], out var n) ? n : 0;
                    response.ContentLength64 = size;
                    for (long sent = 0; sent < size; sent += buffer.Length)
                        await response.OutputStream.WriteAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, size - sent)));
                    break;
                case "/__up" when context.Request.HttpMethod == "POST":
                    long received = 0;
                    int read;
                    while ((read = await context.Request.InputStream.ReadAsync(buffer)) > 0)
                        received += read;
                    var body = System.Text.Encoding.ASCII.GetBytes(received.ToString());
                    response.ContentLength64 = body.Length;
                    await response.OutputStream.WriteAsync(body);
                    break;
                default:
                    response.StatusCode = 404;
                    break;
            }
        }
        finally
        {
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
