/*
 * Manages a single VPN connection through the Windows RAS API, using a private phonebook file
 * under LocalApplicationData. Connecting and reconnecting follow the same sequence: hang up and
 * delete any old entry, write a fresh entry for the protocol, store the dial parameters, then
 * start an asynchronous RasDial whose callback completes a TaskCompletionSource. After a
 * successful dial, a background monitor polls the connection handle. On a drop it either redials
 * up to MaxReconnectAttempts times or tears the connection down and can disable network adapters.
 * The handle, the pending dial task, the callback handle, the reconnect count and the monitor
 * token are shared by the calling thread, the RAS notification thread and the monitor task.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace TorroVio.Services;

/// <summary>
/// VPN 连接管理 — 基于 Windows RAS API (rasapi32.dll)
///
///   - 直接调用 RasDial / RasHangUp（非 rasdial CLI）
///   - 通过 IntPtr 比较判断连接/断开状态
///   - 支持自动重连和网络禁用
/// </summary>
public class VpnService
{
    // ============================================================
    // RAS API 结构体与常量
    // ============================================================

    // RASCONNSTATUS
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RASCONNSTATUS
    {
        /// <summary>
        /// dwSize must hold Marshal.SizeOf of this struct before RasGetConnectStatus is called, so
        /// the field order, including both tunnel endpoints, has to match the native layout.
        /// </summary>
        public int dwSize;
        public int rasconnstate;
        public int dwError;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string szDeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szPhoneNumber;
        public RASTUNNELENDPOINT localEndPoint;
        public RASTUNNELENDPOINT remoteEndPoint;
        public int rasconnsubstate;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RASTUNNELENDPOINT
    {
        /// <summary>
        /// A type tag followed by a 16-byte buffer, which is large enough for an IPv6 address.
        /// </summary>
        public int type;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] addr;
    }

    // RASDIALPARAMS (Unicode 版)
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RASDIALPARAMS
    {
        /// <summary>
        /// The ByValTStr fields are fixed-size UTF-16 buffers, so a string longer than SizeConst
        /// minus one is cut off by the marshaler.
        /// </summary>
        public int dwSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string szEntryName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szPhoneNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szCallbackNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string szUserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string szPassword;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string szDomain;
        public int dwSubEntry;
        /// <summary>
        /// Declared as IntPtr so that it is pointer-sized in both 32-bit and 64-bit processes.
        /// </summary>
        public IntPtr dwCallbackId;
    }

    // RASENTRY (Unicode 版)
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RASENTRY
    {
        /// <summary>
        /// The order must mirror the native RASENTRY through dwNetworkOutageTime, because dwSize is
        /// computed from this struct and RasSetEntryProperties reads that size to decide which
        /// struct version it has been given.
        /// </summary>
        public int dwSize;
        public int dwfOptions;
        public int dwCountryID;
        public int dwCountryCode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
        public string szAreaCode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szLocalPhoneNumber;
        public int dwAlternateOffset;
        public RASIPADDR ipaddr;
        public RASIPADDR ipaddrDns;
        public RASIPADDR ipaddrDnsAlt;
        public RASIPADDR ipaddrWins;
        public RASIPADDR ipaddrWinsAlt;
        public int dwFrameSize;
        public int dwfNetProtocols;
        public int dwFramingProtocol;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szScript;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szAutodialDll;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szAutodialFunc;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string szDeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string szX25PadType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 201)]
        public string szX25Address;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 201)]
        public string szX25Facilities;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 201)]
        public string szX25UserData;
        public int dwChannels;
        public int dwReserved1;
        public int dwReserved2;
        public int dwSubEntries;
        public int dwDialMode;
        public int dwDialExtraPercent;
        public int dwDialExtraSampleSeconds;
        public int dwHangUpExtraPercent;
        public int dwHangUpExtraSampleSeconds;
        public int dwIdleDisconnectSeconds;
        public int dwType;
        public int dwEncryptionType;
        public int dwCustomAuthKey;
        public Guid guidId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szCustomDialDll;
        public int dwVpnStrategy;
        public int dwfOptions2;
        public int dwfOptions3;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szDnsSuffix;
        public int dwTcpWindowSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPrerequisitePbk;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string szPrerequisiteEntry;
        public int dwRedialCount;
        public int dwRedialPause;
        public RASIPV6ADDR ipv6addrDns;
        public RASIPV6ADDR ipv6addrDnsAlt;
        public int dwIPv4InterfaceMetric;
        public int dwIPv6InterfaceMetric;
        public RASIPV6ADDR ipv6addr;
        public int dwIPv6PrefixLength;
        public int dwNetworkOutageTime;
    }

    /// <summary>
    /// Four raw octets; every address field stays zero in the entries built here.
    /// </summary>
    private struct RASIPADDR { public byte a, b, c, d; }
    private struct RASIPV6ADDR { [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] addr; }

    // RASCREDENTIALS (Unicode 版)
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RASCREDENTIALS
    {
        /// <summary>
        /// dwMask tells RAS which fields are meaningful; this class only sets the preshared-key
        /// bit, and it carries the key in szPassword.
        /// </summary>
        public int dwSize;
        public int dwMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string szUserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string szPassword;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string szDomain;
    }

    // 常量
    private const string EntryName = "TorroVio_Auto";
    /// <summary>
    /// Entries are written to this app-owned phonebook file rather than the system one, so creating
    /// and deleting them affects only this file.
    /// </summary>
    private const string PhoneBookName = "torrovio.pbk";
    private const string RasApi32 = "rasapi32.dll";
    private const int ERROR_SUCCESS = 0;

    // 连接状态（RASCONNSTATE）
    private const int RASCS_Connected = 0x2000;       // 已连接
    /// <summary>
    /// These are the two terminal states; MapState names the earlier ones by their number.
    /// </summary>
    private const int RASCS_Disconnected = 0x2001;    // 已断开

    // RASENTRY.dwType
    private const int RASET_Vpn = 2;

    // RASENTRY.dwfNetProtocols
    private const int RASNP_Ip = 0x00000004;

    // RASENTRY.dwFramingProtocol
    private const int RASFP_Ppp = 0x00000001;

    // RASENTRY.dwfOptions
    private const int RASEO_RemoteDefaultGateway = 0x00000010;
    private const int RASEO_SwCompression = 0x00000200;
    private const int RASEO_RequireMsCHAP2 = 0x20000000;

    // RASENTRY.dwfOptions2
    private const int RASEO2_Internet = 0x00000020;
    private const int RASEO2_DontUseRasCredentials = 0x00000008;
    private const int RASEO2_UsePreSharedKey = 0x00000010;

    // RASCREDENTIALS.dwMask
    private const int RASCM_PreSharedKey = 0x00000010;

    // ET_RequireMax
    private const int ET_RequireMax = 2;

    /// <summary>
    /// Each value restricts the entry to one tunnel type, so Windows tries only the chosen
    /// protocol.
    /// </summary>
    private const int VS_PptpOnly = 1;
    private const int VS_L2tpOnly = 3;
    private const int VS_SstpOnly = 5;

    // 设备类型
    private const string RASDT_Vpn = "vpn";

    // ============================================================
    // P/Invoke 声明
    // ============================================================

    [DllImport(RasApi32, EntryPoint = "RasSetEntryProperties", CharSet = CharSet.Unicode)]
    private static extern int RasSetEntryProperties(
        string lpszPhonebook, string szEntry, ref RASENTRY lpRasEntry,
        int dwEntryInfoSize, IntPtr lpbDeviceInfo, int dwDeviceInfoSize);

    /// <summary>
    /// Saves the user name and password with the entry; fRemovePassword false keeps the password
    /// stored.
    /// </summary>
    [DllImport(RasApi32, EntryPoint = "RasSetEntryDialParams", CharSet = CharSet.Unicode)]
    private static extern int RasSetEntryDialParams(
        string lpszPhonebook, ref RASDIALPARAMS lprasdialparams, bool fRemovePassword);

    /// <summary>
    /// Used only to attach an L2TP preshared key to the entry.
    /// </summary>
    [DllImport(RasApi32, EntryPoint = "RasSetCredentials", CharSet = CharSet.Unicode)]
    private static extern int RasSetCredentials(
        string lpszPhonebook, string lpszEntry, ref RASCREDENTIALS lpCredentials, bool fClearCredentials);

    [DllImport(RasApi32, EntryPoint = "RasDeleteEntry", CharSet = CharSet.Unicode)]
    private static extern int RasDeleteEntry(string lpszPhonebook, string szEntry);

    /// <summary>
    /// Returns a non-zero code when the handle is stale; IsConnected and WaitForDisconnectAsync
    /// treat that as "not connected".
    /// </summary>
    [DllImport(RasApi32, EntryPoint = "RasGetConnectStatus", CharSet = CharSet.Unicode)]
    private static extern int RasGetConnectStatus(IntPtr hrasconn, ref RASCONNSTATUS lprasconnstatus);

    [DllImport(RasApi32, EntryPoint = "RasGetErrorString", CharSet = CharSet.Unicode)]
    private static extern int RasGetErrorString(int uErrorValue, System.Text.StringBuilder lpszErrorString, int cBufSize);

    [DllImport(RasApi32, EntryPoint = "RasHangUp", CharSet = CharSet.Unicode)]
    private static extern int RasHangUp(IntPtr hrasconn);

    // RasDial 回调签名
    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
    private delegate bool RasDialFunc2(
        IntPtr dwCallbackId, int dwSubEntry, IntPtr hrasconn,
        uint unMsg, int rascs, int dwError, int dwExtendedError);

    /// <summary>
    /// With dwNotifierType 2 this returns at once and reports progress through RasDialFunc2
    /// callbacks on a RAS thread.
    /// </summary>
    [DllImport(RasApi32, EntryPoint = "RasDial", CharSet = CharSet.Unicode)]
    private static extern int RasDial(
        IntPtr lpRasDialExtensions, string lpszPhonebook,
        ref RASDIALPARAMS lpRasDialParams, int dwNotifierType,
        RasDialFunc2 lpvNotifier, out IntPtr lphRasConn);

    // ============================================================
    // 事件
    // ============================================================

    public event Action<VpnStatus>? StatusChanged;
    /// <summary>
    /// Both events are raised synchronously on whichever thread calls SetStatus or Log, which
    /// includes the RAS callback thread and the monitor task, so UI subscribers must switch threads
    /// themselves.
    /// </summary>
    public event Action<string>? LogMessage;

    // ============================================================
    // 属性
    // ============================================================

    public VpnStatus CurrentStatus { get; private set; }

    /// <summary>是否自动重连</summary>
    public bool AutoReconnect { get; set; }

    /// <summary>最大重连次数</summary>
    public int MaxReconnectAttempts { get; set; } = 3;

    /// <summary>断开后禁用网卡</summary>
    public bool DisableNetworkOnDisconnect { get; set; }

    // ============================================================
    // 私有状态
    // ============================================================

    private readonly string _phoneBookPath;
    /// <summary>
    /// A new source is created by each StartMonitor; StopMonitor cancels it, disposes it and clears
    /// this field.
    /// </summary>
    private CancellationTokenSource? _monitorCts;
    /// <summary>
    /// Completed only through TrySetResult, so whichever of the callback or AbortActiveDial
    /// finishes first wins and later results are dropped.
    /// </summary>
    private TaskCompletionSource<VpnConnectResult>? _dialCompletion;
    /// <summary>
    /// Keeps the dial delegate reachable while native code may still call it; freed in
    /// ReleaseDialCallback.
    /// </summary>
    private GCHandle? _callbackHandle;
    private RasDialFunc2? _dialCallback;
    /// <summary>
    /// Filled by RasDial's out parameter and refreshed by every callback; IntPtr.Zero means no
    /// connection is known.
    /// </summary>
    private IntPtr _currentHandle;         // RAS 连接句柄（用于 RasHangUp / RasGetConnectStatus）
    /// <summary>
    /// Counts redials since the last successful dial; ConnectAsync and every successful redial
    /// reset it to zero.
    /// </summary>
    private int _reconnectCount;

    // ============================================================
    // 构造
    // ============================================================

    public VpnService()
    {
        // The directory is created here, so the phonebook path is fixed and valid for the
        // instance's lifetime.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorroVio");
        Directory.CreateDirectory(dir);
        _phoneBookPath = Path.Combine(dir, PhoneBookName);
    }

    // ============================================================
    // 公开方法
    // ============================================================

    /// <summary>连接 VPN</summary>
    public async Task<VpnConnectResult> ConnectAsync(string server, string protocol, string username, string password, string? psk = null)
    {
        // 停止之前的监控
        StopMonitor();
        // Resetting the count gives each new user-initiated connection the full reconnect budget.
        _reconnectCount = 0;

        // Any exception from entry creation, such as an unknown protocol or a failed RAS write,
        // becomes a failed result with ErrorCode -1 after cleanup.
        try
        {
            // 1) 强制断开已有连接
            AbortActiveDial();
            // Hangs up any handle, waits up to about four seconds for it to drop, and deletes the
            // old entry before a new one is written.
            await CleanupEntryAsync();

            SetStatus(VpnStatus.Connecting);
            Log($"正在创建 {protocol} 连接到 {server}...");

            // 2) 创建拨号条目
            CreatePhoneBookEntry(server, protocol, psk);

            // 3) 写入凭据
            SetCredentials(username, password);

            // 4) 执行拨号
            var result = await DialAsync(server, protocol, username, password, psk);

            // The monitor starts only after success; a failed first dial gets no automatic retry.
            if (result.Success)
            {
                _reconnectCount = 0;
                // The lambda captures the credentials and protocol, so every monitor-driven redial
                // uses the same parameters.
                StartMonitor(() => ReconnectAsync(server, protocol, username, password, psk));
            }

            return result;
        }
        catch (Exception ex)
        {
            SetStatus(VpnStatus.Error);
            Log("连接异常: " + ex.Message);
            await CleanupEntryAsync();
            return new VpnConnectResult { Success = false, ErrorCode = -1, Message = ex.Message };
        }
    }

    /// <summary>断开连接</summary>
    public async Task DisconnectAsync()
    {
        // Stopping the monitor first keeps it from treating this deliberate hang-up as a drop and
        // redialing.
        StopMonitor();
        AbortActiveDial();
        // The status becomes Disconnected even if no handle was held.
        await HangUpAsync(true);
        SetStatus(VpnStatus.Disconnected);
    }

    // ============================================================
    // 重连（自动重连 + 次数耗尽后禁用网卡）
    // ============================================================

    private async Task<VpnConnectResult> ReconnectAsync(string server, string protocol, string username, string password, string? psk)
    {
        // With MaxReconnectAttempts 3, calls one through three raise the count to 1, 2 and 3 and
        // dial, while a fourth call takes this branch; a limit of zero or less gives up on the
        // first call.
        if (_reconnectCount >= MaxReconnectAttempts)
        {
            // 重连次数耗尽 — 清理拨号条目
            await CleanupEntryAsync();
            if (DisableNetworkOnDisconnect)
            {
                await DisableDefaultNetAdapterAsync();
            }
            SetStatus(VpnStatus.Disconnected);
            return new VpnConnectResult { Success = false, ErrorCode = -1, Message = "重连次数已达上限" };
        }

        // The count is raised before dialing, so the log line reads 1/3, 2/3 and 3/3.
        _reconnectCount++;
        SetStatus(VpnStatus.Reconnecting);
        Log($"第 {_reconnectCount}/{MaxReconnectAttempts} 次重连...");

        try
        {
            // 先断开正在进行的拨号
            AbortActiveDial();
            // As in ConnectAsync, the old handle and entry are cleared before the entry is
            // rebuilt.
            await CleanupEntryAsync();

            CreatePhoneBookEntry(server, protocol, psk);
            SetCredentials(username, password);

            var result = await DialAsync(server, protocol, username, password, psk);

            // StartMonitor cancels the monitor loop that is awaiting this call, so that loop exits
            // at its next delay and a fresh one takes over.
            if (result.Success)
            {
                _reconnectCount = 0;
                StartMonitor(() => ReconnectAsync(server, protocol, username, password, psk));
            }
            else if (_reconnectCount >= MaxReconnectAttempts)
            {
                // On the final failed attempt, with the count equal to the limit, teardown happens
                // here rather than on the next monitor tick; setting Disconnected also stops the
                // monitor from retrying. Earlier failures leave the status at Error, which the
                // monitor picks up for the next attempt.
                await CleanupEntryAsync();
                if (DisableNetworkOnDisconnect)
                {
                    await DisableDefaultNetAdapterAsync();
                }
                SetStatus(VpnStatus.Disconnected);
            }

            return result;
        }
        catch (Exception ex)
        {
            SetStatus(VpnStatus.Error);
            Log("重连异常: " + ex.Message);
            await CleanupEntryAsync();
            return new VpnConnectResult { Success = false, ErrorCode = -1, Message = ex.Message };
        }
    }

    // ============================================================
    // 拨号（通过 RasDial 直接调用）
    // ============================================================

    private Task<VpnConnectResult> DialAsync(string server, string protocol, string username, string password, string? psk)
    {
        // Built again with the same values that SetCredentials stored; RasDial takes the
        // credentials directly from this struct.
        var dialParams = CreateDialParams(username, password);

        // RunContinuationsAsynchronously keeps awaiting code from running inline on the RAS
        // callback thread when the result is set.
        _dialCompletion = new TaskCompletionSource<VpnConnectResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dialCallback = OnDialCallback;
        // Holding the delegate both in a field and through a GCHandle stops the collector from
        // reclaiming it while RAS may still invoke it.
        _callbackHandle = GCHandle.Alloc(_dialCallback);
        _currentHandle = IntPtr.Zero;

        Log("正在拨号...");

        // The handle can be assigned even before the connection is up, which lets AbortActiveDial
        // and HangUpAsync act on a dial that is still in progress.
        int result = RasDial(IntPtr.Zero, _phoneBookPath, ref dialParams, 2, _dialCallback, out _currentHandle);

        // When RasDial fails synchronously no callback will follow, so the callback is released
        // here and an already-completed task is returned.
        if (result != ERROR_SUCCESS)
        {
            ReleaseDialCallback();
            SetStatus(VpnStatus.Error);
            var errMsg = GetErrorMessage(result);
            Log($"拨号启动失败 [{result}]: {errMsg}");

            // 发起拨号失败后异步清理
            _ = CleanupEntryAsync();

            // CleanupEntryAsync runs without being awaited; it hangs up any handle RasDial still
            // returned and deletes the entry while this result goes back to the caller.
            return Task.FromResult(new VpnConnectResult { Success = false, ErrorCode = result, Message = errMsg });
        }

        // Completed later by OnDialCallback on a terminal state or error, or by AbortActiveDial.
        return _dialCompletion.Task;
    }

    /// <summary>RasDial 回调</summary>
    private bool OnDialCallback(IntPtr callbackId, int subEntry, IntPtr hrasconn,
        uint message, int state, int error, int extendedError)
    {
        // 总是更新句柄
        if (hrasconn != IntPtr.Zero)
            _currentHandle = hrasconn;

        // 1) 发生错误
        if (error != ERROR_SUCCESS)
        {
            // A non-zero error ends the dial whatever the state is; this check comes before the
            // state checks so an error paired with any state counts as a failure.
            var errMsg = GetErrorMessage(error);
            Log($"拨号异常 [{error}]: {errMsg}");
            SetStatus(VpnStatus.Error);
            _dialCompletion?.TrySetResult(new VpnConnectResult { Success = false, ErrorCode = error, Message = errMsg });
            // The hang-up is not awaited because the callback should return promptly; it also
            // deletes the entry.
            _ = HangUpAsync(true);
            ReleaseDialCallback();
            return true;
        }

        // 2) 已连接
        if (state == RASCS_Connected)
        {
            // The handle is kept in _currentHandle so the monitor can poll it.
            Log("拨号成功");
            SetStatus(VpnStatus.Connected);
            _dialCompletion?.TrySetResult(new VpnConnectResult { Success = true, ErrorCode = 0, Message = "连接成功" });
            // The callback is freed once a terminal state arrives.
            ReleaseDialCallback();
            return true;
        }

        // 3) 已断开（中止）
        if (state == RASCS_Disconnected)
        {
            // No error code accompanies this state, so the result carries ErrorCode 0 and Success
            // false.
            Log("拨号中止");
            SetStatus(VpnStatus.Disconnected);
            _dialCompletion?.TrySetResult(new VpnConnectResult { Success = false, ErrorCode = 0, Message = "拨号中止" });
            _ = HangUpAsync(true);
            ReleaseDialCallback();
            return true;
        }

        // 4) 中间状态 — 放行等待下一个回调
        Log("拨号状态: " + MapState(state));
        // Returning true asks RAS to keep sending notifications for the remaining states.
        return true;
    }

    private void CreatePhoneBookEntry(string server, string protocol, string? psk)
    {
        // Creates the directory and an empty phonebook file if they are missing, then removes any
        // stale entry of the same name so the properties are written onto a fresh entry.
        EnsurePhoneBookExists();
        DeletePhoneBookEntry(ignoreErrors: true);

        // The initializer sets up PPTP defaults: default-gateway routing through the tunnel,
        // required MS-CHAPv2 and maximum encryption; the switch then overrides the device and
        // strategy. For SSTP, a server "h" becomes "h:4432", while a server already containing ':'
        // is left unchanged.
        var entry = new RASENTRY
        {
            dwSize = Marshal.SizeOf<RASENTRY>(),
            dwfOptions = RASEO_RemoteDefaultGateway | RASEO_SwCompression | RASEO_RequireMsCHAP2,
            dwfNetProtocols = RASNP_Ip,
            dwFramingProtocol = RASFP_Ppp,
            dwType = RASET_Vpn,
            dwEncryptionType = ET_RequireMax,
            dwfOptions2 = RASEO2_Internet | RASEO2_DontUseRasCredentials,
            szLocalPhoneNumber = (protocol.Equals("SSTP", StringComparison.OrdinalIgnoreCase) &&
                                 !server.Contains(':'))
                ? $"{server}:4432"
                : server,
            szDeviceType = RASDT_Vpn,
            szDeviceName = "WAN Miniport (PPTP)",
            dwVpnStrategy = VS_PptpOnly,
        };

        // ToUpperInvariant makes the protocol match case-insensitive; an unknown protocol throws
        // before anything is written to the phonebook.
        switch (protocol.ToUpperInvariant())
        {
            case "PPTP":
                entry.szDeviceName = "WAN Miniport (PPTP)";
                entry.dwVpnStrategy = VS_PptpOnly;
                break;

            case "L2TP":
                entry.szDeviceName = "WAN Miniport (L2TP)";
                entry.dwVpnStrategy = VS_L2tpOnly;
                // The preshared-key flag is set only for a non-blank key, so an L2TP entry without
                // a key is created without it.
                if (!string.IsNullOrWhiteSpace(psk))
                    entry.dwfOptions2 |= RASEO2_UsePreSharedKey;
                break;

            case "SSTP":
                entry.szDeviceName = "WAN Miniport (SSTP)";
                entry.dwVpnStrategy = VS_SstpOnly;
                break;

            default:
                throw new ArgumentException("未知协议: " + protocol);
        }

        // No device-specific data is passed, so the buffer is IntPtr.Zero with size 0.
        var result = RasSetEntryProperties(_phoneBookPath, EntryName, ref entry, entry.dwSize, IntPtr.Zero, 0);
        if (result != ERROR_SUCCESS)
            throw new InvalidOperationException("创建拨号器失败: " + GetErrorMessage(result));

        // L2TP 预共享密钥随条目保存
        if ((entry.dwfOptions2 & RASEO2_UsePreSharedKey) != 0)
        {
            // psk is non-blank here because the flag is set only after that check.
            var credentials = new RASCREDENTIALS { dwSize = Marshal.SizeOf<RASCREDENTIALS>(), dwMask = RASCM_PreSharedKey, szPassword = psk! };
            // fClearCredentials false stores the key instead of removing the entry's credentials.
            result = RasSetCredentials(_phoneBookPath, EntryName, ref credentials, fClearCredentials: false);
            if (result != ERROR_SUCCESS)
                throw new InvalidOperationException("写入预共享密钥失败: " + GetErrorMessage(result));
        }
    }

    private void SetCredentials(string username, string password)
    {
        // The values are saved with the entry; fRemovePassword false keeps the password.
        var dialParams = CreateDialParams(username, password);
        var result = RasSetEntryDialParams(_phoneBookPath, ref dialParams, fRemovePassword: false);
        if (result != ERROR_SUCCESS)
            throw new InvalidOperationException("写入拨号参数失败: " + GetErrorMessage(result));
    }

    /// <summary>
    /// szPhoneNumber and szCallbackNumber are left unset, and an empty domain is passed.
    /// </summary>
    private static RASDIALPARAMS CreateDialParams(string username, string password) => new()
    {
        dwSize = Marshal.SizeOf<RASDIALPARAMS>(),
        szEntryName = EntryName,
        szUserName = username,
        szPassword = password,
        szDomain = string.Empty
    };

    // ============================================================
    // 监控
    // ============================================================

    private void StartMonitor(Func<Task<VpnConnectResult>> reconnectAction)
    {
        // Only one monitor loop runs at a time; any earlier loop is cancelled first.
        StopMonitor();
        _monitorCts = new CancellationTokenSource();
        var token = _monitorCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                // 等待拨号稳定
                await Task.Delay(3000, token);

                while (!token.IsCancellationRequested)
                {
                    // The loop reacts when the status is Connected, or Error after a failed
                    // reconnect, so reconnects go on until MaxReconnectAttempts; while Reconnecting it
                    // waits.
                    if (!IsConnected() && (CurrentStatus == VpnStatus.Connected || (CurrentStatus == VpnStatus.Error && _reconnectCount > 0)))
                    {
                        Log("检测到连接断开");
                        if (AutoReconnect)
                        {
                            // The redial is awaited, so no check overlaps it; if it succeeds, its
                            // StartMonitor cancels this loop's token and the next delay ends the
                            // loop.
                            await reconnectAction();
                        }
                        else
                        {
                            // 自动重连关闭，直接清理进入断开状态
                            await CleanupEntryAsync();
                            if (DisableNetworkOnDisconnect)
                                await DisableDefaultNetAdapterAsync();
                            SetStatus(VpnStatus.Disconnected);
                            // The loop ends, and no further monitoring happens until the next
                            // successful dial starts a new one.
                            break;
                        }
                    }

                    await Task.Delay(4000, token);
                }
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    private void StopMonitor()
    {
        // Cancellation makes the running loop leave through OperationCanceledException at its next
        // delay; clearing the field lets a later StartMonitor make a new source.
        try { _monitorCts?.Cancel(); } catch { }
        _monitorCts?.Dispose();
        _monitorCts = null;
    }

    // ============================================================
    // 状态查询 & 断开
    // ============================================================

    private bool IsConnected()
    {
        // A zero handle counts as disconnected, so the monitor treats a missing handle as a drop.
        if (_currentHandle == IntPtr.Zero) return false;

        var status = new RASCONNSTATUS { dwSize = Marshal.SizeOf<RASCONNSTATUS>() };
        var result = RasGetConnectStatus(_currentHandle, ref status);
        // An API failure, such as a handle RAS no longer knows, also reads as not connected.
        return result == ERROR_SUCCESS && status.rasconnstate == RASCS_Connected;
    }

    private async Task HangUpAsync(bool deleteEntry)
    {
        // The method waits until RAS reports the hang-up before clearing the handle, so the entry
        // is deleted after the connection has gone.
        if (_currentHandle != IntPtr.Zero)
        {
            RasHangUp(_currentHandle);
            await WaitForDisconnectAsync(_currentHandle);
            _currentHandle = IntPtr.Zero;
        }

        // Errors are ignored, so deleting an entry that is already gone does nothing.
        if (deleteEntry)
            DeletePhoneBookEntry(ignoreErrors: true);
    }

    private async Task CleanupEntryAsync()
    {
        // Every cleanup hangs up and deletes the entry; there is no path that keeps the entry.
        await HangUpAsync(deleteEntry: true);
    }

    /// <summary>强制断开正在进行的拨号</summary>
    private void AbortActiveDial()
    {
        if (_currentHandle != IntPtr.Zero)
        {
            // The handle is neither cleared nor waited on here; callers follow with
            // CleanupEntryAsync, which hangs up the same handle again and waits.
            RasHangUp(_currentHandle);
            // A hung-up dial gets no final callback, so its pending task is ended here.
            _dialCompletion?.TrySetResult(new VpnConnectResult { Success = false, ErrorCode = 0, Message = "拨号中止" });
        }
    }

    private async Task WaitForDisconnectAsync(IntPtr handle)
    {
        // The loop polls at most 20 times, 200 ms apart, so it gives up after about 4 s. It stops
        // early once the status call fails or reports Disconnected, and a timeout ends silently.
        for (int i = 0; i < 20; i++)
        {
            var status = new RASCONNSTATUS { dwSize = Marshal.SizeOf<RASCONNSTATUS>() };
            var r = RasGetConnectStatus(handle, ref status);
            if (r != ERROR_SUCCESS || status.rasconnstate == RASCS_Disconnected)
                break;
            await Task.Delay(200);
        }
    }

    // ============================================================
    // 拨号器条目管理
    // ============================================================

    private void EnsurePhoneBookExists()
    {
        var dir = Path.GetDirectoryName(_phoneBookPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // An empty file is written only when none exists, so existing entries stay in place.
        if (!File.Exists(_phoneBookPath))
            File.WriteAllText(_phoneBookPath, string.Empty);
    }

    private void DeletePhoneBookEntry(bool ignoreErrors)
    {
        // Both callers in this class pass true, so the result is never acted on and the throw path
        // is not taken from here.
        var result = RasDeleteEntry(_phoneBookPath, EntryName);
        // 623 = 拨号器不存在，忽略
        if (!ignoreErrors && result != ERROR_SUCCESS && result != 623)
            throw new InvalidOperationException("删除拨号器失败: " + GetErrorMessage(result));
    }

    // ============================================================
    // 网卡管理
    // ============================================================

    private static async Task DisableDefaultNetAdapterAsync()
    {
        // Disables every adapter that is Up and whose name does not match *VPN* or *Loopback*.
        // Error output is folded into the stream and the script exits with 0, and the text
        // returned is discarded.
        await RunPowerShellAsync(
            @"Get-NetAdapter | Where-Object {$_.Status -eq 'Up' -and $_.Name -notlike '*VPN*' -and $_.Name -notlike '*Loopback*'} | Disable-NetAdapter -Confirm:$false 2>&1; exit 0");
    }

    /// <summary>
    /// The script is wrapped in double quotes, so it must not itself contain a double quote; the
    /// script above uses only single quotes.
    /// </summary>
    private static Task<string> RunPowerShellAsync(string script) =>
        RunProcessAsync("powershell", "-NoProfile -ExecutionPolicy Bypass -Command \"" + script + "\"");

    private static async Task<string> RunProcessAsync(string fileName, string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };

        // Process.Start can return null, and that case becomes an exception here instead of a null
        // dereference.
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("无法启动进程: " + fileName);
        var outputTask = process.StandardOutput.ReadToEndAsync();
        // Both streams are read at the same time before waiting for exit, so a full pipe buffer
        // cannot block the child process.
        var errorTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        var output = await outputTask;
        var error = await errorTask;
        // Standard output and standard error are joined; the exit code is not reported.
        return output + error;
    }

    // ============================================================
    // 进程 & IE 缓存
    // ============================================================

    public static void KillProcess(string processName)
    {
        // The ".exe" suffix is removed case-insensitively because GetProcessesByName expects a
        // bare name, so "foo.EXE" becomes "foo".
        foreach (var p in Process.GetProcessesByName(processName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase)))
        {
            // A process that has already exited or cannot be killed is skipped, and the loop moves
            // on.
            try { p.Kill(); } catch { }
        }
    }

    public static void ClearIECache()
    {
        try
        {
            // Fire-and-forget: the command is not waited on and start failures are swallowed.
            Process.Start(new ProcessStartInfo
            {
                FileName = "RunDll32.exe",
                Arguments = "InetCpl.cpl,ClearMyTracksByProcess 255",
                CreateNoWindow = true,
                UseShellExecute = false,
            });
        }
        catch { }
    }

    // ============================================================
    // 辅助
    // ============================================================

    private static string GetErrorMessage(int code)
    {
        // System text from RasGetErrorString comes first; the table below is used only when that
        // call fails or returns blank text.
        var sb = new System.Text.StringBuilder(512);
        if (RasGetErrorString(code, sb, sb.Capacity) == 0)
        {
            var msg = sb.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(msg))
                return msg;
        }
        return code switch
        {
            623 => "系统中不存在该拨号器",
            691 => "您的账号占用中或已过期",
            678 => "地区故障，请换地区",
            720 => "VPN协议协商失败，请检查协议设置",
            721 => "远程PPP对端无响应",
            734 => "PPP链路协议已终止",
            800 => "无法建立VPN连接，请检查服务器地址",
            _ => $"未知错误 (错误码: {code})"
        };
    }

    /// <summary>RAS 状态码映射</summary>
    private static string MapState(int state)
    {
        // Only states 0 to 6 and the two terminal states have names; any other state is shown by
        // its number.
        return state switch
        {
            0 => "打开端口",
            1 => "端口已打开",
            2 => "连接设备",
            3 => "设备已连接",
            4 => "验证中",
            5 => "认证中",
            6 => "等待回调",
            RASCS_Connected => "已连接",
            RASCS_Disconnected => "已断开",
            _ => $"状态 {state}"
        };
    }

    private void SetStatus(VpnStatus s)
    {
        // The property is set before the event fires, so handlers that read CurrentStatus see the
        // new value.
        CurrentStatus = s;
        StatusChanged?.Invoke(s);
    }

    private void Log(string msg)
    {
        // Every message goes both to subscribers and to the file log.
        LogMessage?.Invoke(msg);
        WriteLog(msg);
    }

    private void ReleaseDialCallback()
    {
        // A second call finds the field null and does nothing, so both the callback and DialAsync
        // can call it.
        if (_callbackHandle.HasValue && _callbackHandle.Value.IsAllocated)
            _callbackHandle.Value.Free();
        _callbackHandle = null;
        _dialCallback = null;
    }

    // 文件日志
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "vpn_log.txt");

    private static void WriteLog(string msg)
    {
        // The timestamp has time only, with no date, and write failures are swallowed so logging
        // never throws into the RAS callback or the monitor task.
        try { File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}"); }
        catch { }
    }
}
