/*
 * Drives VpnService through connect, disconnect and node-drop cases, recording every StatusChanged
 * value in order. xUnit creates one instance per test, so each test gets a fresh service, a new
 * loopback listener as node and an emptied stub log. That keeps status sequences and log searches
 * limited to that test. A node drop is simulated by closing the accepted TCP link. AutoReconnect
 * and DisableNetworkOnDisconnect then decide whether the service redials or disables adapters.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TorroVio.Services;

namespace TorroVio.Tests;

/// <summary>
/// VpnService used as MainWindow uses it, dialling through the rasapi32 stand-in; a TcpListener on
/// loopback is the node. One class, so the tests share the phone-book entry one at a time.
/// </summary>
public class VpnServiceTests : IDisposable
{
    private readonly VpnService _vpn = new();
    /// <summary>
    /// The event may fire on another thread, so every access locks the list, and Statuses hands out
    /// a copy.
    /// </summary>
    private readonly List<VpnStatus> _statuses = [];
    private readonly TcpListener _node = new(IPAddress.Loopback, 0);
    private readonly string _server;

    public VpnServiceTests()
    {
        _vpn.StatusChanged += s => { lock (_statuses) _statuses.Add(s); };
        _node.Start();
        // Port 0 lets the OS choose a port; the real one is read back to build the server address.
        _server = $"127.0.0.1:{((IPEndPoint)_node.LocalEndpoint).Port}";
        // Clears lines left by earlier tests, so searches for Disable-NetAdapter see only this
        // test's calls.
        File.Delete(TestEnvironment.StubsLog);
    }

    public void Dispose()
    {
        // Dispose is synchronous, so it blocks on the disconnect before stopping the node.
        _vpn.DisconnectAsync().Wait();
        _node.Stop();
    }

    private VpnStatus[] Statuses() { lock (_statuses) return [.. _statuses]; }

    /// <summary>
    /// Polls every 100 ms. Once the deadline passes, the assert fails the test with "timed out".
    /// </summary>
    private static async Task WaitForAsync(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(100);
        }
    }

    private static string StubsLog() => File.Exists(TestEnvironment.StubsLog) ? File.ReadAllText(TestEnvironment.StubsLog) : "";

    [Fact]
    public async Task Connect_OverEachProtocolReachesConnected_AndDisconnectEndsDisconnected()
    {
        foreach (var protocol in new[] { "PPTP", "L2TP", "SSTP" })
        {
            // Only L2TP gets a pre-shared key; PPTP and SSTP pass null.
            var result = await _vpn.ConnectAsync(_server, protocol, "demo", "demo123", protocol == "L2TP" ? "key" : null);
            Assert.True(result.Success, protocol + ": " + result.Message);
            // Accepting proves the dial reached the node. The link is disposed at the end of each
            // loop pass, after the disconnect.
            using var link = await _node.AcceptTcpClientAsync();

            await _vpn.DisconnectAsync();
            Assert.Equal(VpnStatus.Disconnected, _vpn.CurrentStatus);
        }
        VpnStatus[] once = [VpnStatus.Connecting, VpnStatus.Connected, VpnStatus.Disconnected];
        // Each protocol must give exactly Connecting, Connected, Disconnected with nothing extra,
        // nine states in all.
        Assert.Equal([.. once, .. once, .. once], Statuses());
    }

    [Fact]
    public async Task Disconnect_WhileDiallingEndsThePendingConnect()
    {
        // RunContinuationsAsynchronously stops the test from resuming inline on the thread that
        // raised LogMessage. That thread stays blocked in release.Wait.
        var dialling = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var release = new ManualResetEventSlim();
        _vpn.LogMessage += msg =>
        {
            // The first dial-status message completes the source, then holds the dialling side
            // until the test has disconnected. Later messages pass through because TrySetResult
            // returns false.
            if (msg.StartsWith("拨号状态") && dialling.TrySetResult()) release.Wait();
        };
        var connect = _vpn.ConnectAsync(_server, "PPTP", "demo", "demo123");
        await dialling.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Disconnect runs while the dial is held; the release then lets the dial go on. The
        // pending connect must fail and leave the status Disconnected.
        await _vpn.DisconnectAsync();
        release.Set();

        var result = await connect.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(result.Success);
        Assert.Equal(VpnStatus.Disconnected, _vpn.CurrentStatus);
    }

    [Fact]
    public async Task Connect_WithNothingListeningFailsWithError800sText()
    {
        // Nothing listens on the freed port, so the dial fails. The result must carry code 800 and
        // its Chinese message, and the status must end as Error.
        var result = await _vpn.ConnectAsync($"127.0.0.1:{TestEnvironment.FreePort()}", "PPTP", "demo", "demo123");

        Assert.False(result.Success);
        Assert.Equal(800, result.ErrorCode);
        Assert.Equal("无法建立VPN连接，请检查服务器地址", result.Message);
        Assert.Equal(VpnStatus.Error, _vpn.CurrentStatus);
    }

    [Fact]
    public async Task Connect_WithAnUnknownProtocolFails()
    {
        // A protocol other than PPTP, L2TP or SSTP is refused, with its name in the message.
        var result = await _vpn.ConnectAsync(_server, "IKEV2", "demo", "demo123");

        Assert.False(result.Success);
        Assert.Equal("未知协议: IKEV2", result.Message);
    }

    [Fact]
    public async Task NodeDrop_WithAutoReconnectDialsAgain()
    {
        _vpn.AutoReconnect = true;
        _vpn.MaxReconnectAttempts = 3;
        Assert.True((await _vpn.ConnectAsync(_server, "PPTP", "demo", "demo123")).Success);

        (await _node.AcceptTcpClientAsync()).Close();
        // A second accept within 30 seconds shows that the service dialled again.
        using var again = await _node.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(30));

        await WaitForAsync(() => Statuses().Length == 4);
        // The reconnect shows as Reconnecting then Connected, with no Disconnected between them.
        Assert.Equal([VpnStatus.Connecting, VpnStatus.Connected, VpnStatus.Reconnecting, VpnStatus.Connected], Statuses());
    }

    [Fact]
    public async Task NodeDrop_WithoutAutoReconnectDisablesTheAdapters()
    {
        // Only adapter disabling is switched on here. After the drop, the test expects
        // Disconnected and a Disable-NetAdapter call in the stub log.
        _vpn.DisableNetworkOnDisconnect = true;
        Assert.True((await _vpn.ConnectAsync(_server, "PPTP", "demo", "demo123")).Success);

        (await _node.AcceptTcpClientAsync()).Close();

        await WaitForAsync(() => _vpn.CurrentStatus == VpnStatus.Disconnected);
        Assert.Contains("Disable-NetAdapter", StubsLog());
    }

    [Fact]
    public async Task NodeDrop_ReconnectsUpToMaxAttemptsThenDisablesTheAdapters()
    {
        _vpn.AutoReconnect = true;
        _vpn.DisableNetworkOnDisconnect = true;
        _vpn.MaxReconnectAttempts = 2;
        Assert.True((await _vpn.ConnectAsync(_server, "PPTP", "demo", "demo123")).Success);

        var link = await _node.AcceptTcpClientAsync();
        // The listener stops before the link closes, so every redial fails. With
        // MaxReconnectAttempts 2, exactly two Reconnecting states appear before the adapters are
        // disabled.
        _node.Stop();
        link.Close();
        await WaitForAsync(() => _vpn.CurrentStatus == VpnStatus.Disconnected);
        Assert.Equal(2, Statuses().Count(s => s == VpnStatus.Reconnecting));
        Assert.Contains("Disable-NetAdapter", StubsLog());
    }

    [Fact]
    public void KillProcess_EndsTheNamedProgram()
    {
        // A random eight-character name keeps other processes from matching. Copying /bin/sleep
        // under that name makes the running process carry it.
        var name = "tvk" + Guid.NewGuid().ToString("N")[..8];
        var path = Path.Combine(TestEnvironment.DataHome, name);
        File.Copy("/bin/sleep", path);
        using var program = Process.Start(path, "60");

        // The name is passed with .exe, and the process, named without the extension, must exit
        // within 5 seconds.
        VpnService.KillProcess(name + ".exe");

        Assert.True(program.WaitForExit(5000));
    }

    [Fact]
    public async Task ClearIECache_RunsRunDll32WithItsArguments()
    {
        VpnService.ClearIECache();

        // The test polls the stub log for up to 10 seconds for the exact RunDll32 command line.
        await WaitForAsync(() => StubsLog().Contains("RunDll32.exe InetCpl.cpl,ClearMyTracksByProcess 255"), 10);
    }
}
