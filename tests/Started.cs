using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Mvc.Testing;
using Sammelkartenheft;
using Xunit;

// The program and AlbumLicense's static state are shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sammelkartenheft.Tests;

[CollectionDefinition("started")]
public sealed class StartedCollection : ICollectionFixture<Started>;

/// The program as the README starts it, in-process, with HOME and the licence folder in a temporary
/// folder, one card saved before the start, and the licence stand-in running on a free loopback port.
public sealed class Started : IDisposable
{
    public readonly string Home = Directory.CreateTempSubdirectory().FullName;
    public readonly string Album, LicenseUrl;
    public readonly HttpClient Client;
    readonly Process _stub;
    readonly WebApplicationFactory<AlbumStore> _factory = new();

    public Started()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Album = AlbumStore.DefaultFolder;
        Environment.SetEnvironmentVariable("SYRALIN_ALBUM_LICENSE_DIR", Path.Combine(Home, "license"));
        var port = FreePort();
        LicenseUrl = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("LUKASEDITOR_LICENSE_URL", LicenseUrl);
        var start = new ProcessStartInfo("dotnet") { ArgumentList = {
            Path.Combine(AppContext.BaseDirectory, "LicenseServer.dll"), "--urls", LicenseUrl } };
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        _stub = Process.Start(start)!;
        // Polls every 200 ms. The throw comes when tries reaches 151, after 151 sleeps, about 30
        // s.
        for (var tries = 0; !Listening(port); tries++)
        {
            if (tries > 150) throw new TimeoutException("licence stand-in");
            Thread.Sleep(200);
        }
        Directory.CreateDirectory(Path.Combine(Album, "Karten"));
        File.WriteAllText(Path.Combine(Album, "Karten", "seed.json"), "{\"name\":\"Saat\"}");
        Client = _factory.CreateClient();
    }

    public Task<HttpResponseMessage> Send(HttpMethod method, string url, string? body = null) =>
        Client.SendAsync(new(method, url) { Content = body is null ? null : new StringContent(body) });

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static bool Listening(int port)
    {
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        _factory.Dispose();
        _stub.Kill();
        _stub.Dispose();
        Directory.Delete(Home, true);
    }
}
