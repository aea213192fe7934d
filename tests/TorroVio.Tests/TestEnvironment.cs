using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace TorroVio.Tests;

/// <summary>
/// Runs before any test: the program's LocalApplicationData (XDG_DATA_HOME) goes to a temp folder, and
/// stubs/bin (powershell, RunDll32.exe) comes first on PATH, recording into StubsLog.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "torrovio-tests-" + Guid.NewGuid().ToString("N"));

    public static readonly string StubsLog = Path.Combine(DataHome, "stubs_bin.log");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("STUBS_LOG", StubsLog);
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "bin")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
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
