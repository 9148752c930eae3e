using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

// SettingsService keeps its path statically and all services share one data folder, so the tests
// run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UptimeMonitor.Tests;

internal static class TestEnvironment
{
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UptimeMonitor");

    /// <summary>
    /// LocalApplicationData is XDG_DATA_HOME on Linux; it points at a fresh folder before any
    /// service is touched.
    /// </summary>
#pragma warning disable CA2255
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void UseFreshDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "UptimeMonitorTests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    public static MonitoredSite Site(string url, string name = "Shop") => new()
    {
        Name = name,
        Url = url,
        RetryCount = 1,
        RetryDelaySeconds = 0,
        RequestTimeoutSeconds = 5
    };
}

/// <summary>
/// A web site or webhook on 127.0.0.1 for one test. Answers the n-th request (from 1) with
/// Respond(n) and keeps the bodies that were posted to it.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<int, (int Status, string Body, int DelayMs)> _respond;
    private int _requests;

    public ConcurrentQueue<string> Posts { get; } = new();

    public string Url { get; }

    public LocalServer(int status, string body = "") : this(_ => (status, body, 0))
    {
    }

    public LocalServer(Func<int, (int Status, string Body, int DelayMs)> respond)
    {
        _respond = respond;

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(() => AnswerAsync(context));
            }
            catch
            {
                return;
            }
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        try
        {
            var (status, body, delayMs) = _respond(Interlocked.Increment(ref _requests));

            if (context.Request.HasEntityBody)
            {
                using var reader = new StreamReader(context.Request.InputStream);
                Posts.Enqueue(await reader.ReadToEndAsync());
            }

            await Task.Delay(delayMs);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        }
        catch
        {
            // The client gave up (timeout) or the test is over.
        }
    }

    public void Dispose() => _listener.Close();
}
