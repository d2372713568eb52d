using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;

namespace Sylavex.WaterSupervision.Tests;

/// <summary>
/// The host, with the attendance platform stand-in (stubs/AttendancePlatform, built with the tests) started on a free
/// local port for it and stopped when the tests end; the platform's session cookie is given through the host's setting.
/// </summary>
public class AttendancePlatformHost : WaterSupervisionHost
{
    private readonly Process _platform;
    private readonly string _url;

    public AttendancePlatformHost()
    {
        var folder = AppContext.BaseDirectory.Replace(Path.Combine("test", "Sylavex.WaterSupervision.Tests"), Path.Combine("stubs", "AttendancePlatform"));
        // Port 0 asks the system for a free port. The listener is stopped at once so the platform
        // can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _platform = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(folder, "AttendancePlatform.dll"), "--urls", _url, "--Logging:LogLevel:Default=Warning" },
            WorkingDirectory = folder,
        });
        using var client = new HttpClient();
        // Polls up to 101 times, 200 ms apart (about 20 s). Any HTTP answer, even an error status,
        // counts as started. The exception escapes once the tries run out or the process has
        // exited.
        for (var i = 0; ; i++)
        {
            try { client.GetAsync(_url).Wait(); return; }
            catch (AggregateException) when (i < 100 && !_platform.HasExited) { Thread.Sleep(200); }
        }
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("AttendancePlatform:NewBaseUrl", _url);
        builder.UseSetting("AttendancePlatform:OldBaseUrl", _url);
        builder.UseSetting("AttendancePlatform:Cookie", "SESSION=test");
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Kill(true) ends the platform's child processes as well.
        if (!_platform.HasExited) _platform.Kill(true);
    }
}
