/*
 * Runs the server in this process for tests, blocking on start, stop and dispose; Http is the
 * bound address and Play its WebSocket endpoint.
 */
using Microsoft.AspNetCore.Builder;
using SupremeAscendance.Server;

namespace SupremeAscendance.Tests;

/// <summary>The server stand-in, started in this process on a free loopback port.</summary>
public sealed class LiveServer : IDisposable
{
    private readonly WebApplication _app;

    public LiveServer(int latestVersion = 1)
    {
        // Port 0 lets the OS choose a free port, and Urls then holds the actual bound address read
        // below.
        _app = ServerProgram.Build(new[] { "--urls", "http://127.0.0.1:0", "--latest-version", latestVersion.ToString() });
        _app.StartAsync().GetAwaiter().GetResult();
        Http = _app.Urls.Single();
    }

    public string Http { get; }

    public string Play => Http.Replace("http:", "ws:") + "/play";

    public void Stop() => _app.StopAsync().GetAwaiter().GetResult();

    public void Dispose() => _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
}
