using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace TorroVio.Tests;

/// <summary>
/// Runs before any test: the program's LocalApplicationData (XDG_DATA_HOME) goes to a temp folder.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "torrovio-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
