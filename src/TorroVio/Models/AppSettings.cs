/*
 * Holds the user's saved login, connection and protocol preferences as plain settable properties
 * with starting values: login type 3, three reconnect attempts, the PPTP protocol and an empty
 * process list; the file itself contains no loading or saving code.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorroVio.Models;

/// <summary>
/// 应用设置
/// </summary>
public class AppSettings
{
    public string? LastUsername { get; set; }

    public string? LastPassword { get; set; }

    public bool RememberPassword { get; set; }

    public int LoginType { get; set; } = 3;

    public bool MixedMode { get; set; }

    public bool ClearIECacheOnConnect { get; set; }

    public List<string> KillProcesses { get; set; } = [];

    public bool MinimizeOnConnect { get; set; }

    public bool DisableNetworkOnDisconnect { get; set; }

    public int ReconnectAttempts { get; set; } = 3;

    public bool AutoReconnect { get; set; }

    /// <summary>
    /// VpnService matches protocol names case-insensitively against PPTP, L2TP and SSTP, and throws
    /// on any other value.
    /// </summary>
    public string SelectedProtocol { get; set; } = "PPTP";

    public string? L2tpPresharedKey { get; set; }

    public string? LastSelectedArea { get; set; }
}
