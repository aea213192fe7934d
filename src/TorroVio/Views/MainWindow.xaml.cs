/*
 * Runs the main window shown after login: it shows the user's details, copies saved settings into
 * the controls, loads server areas from ApiService grouped by province, lets the user filter and
 * pick one or several areas, and drives VpnService to connect or disconnect. The AreaItem objects
 * inside _provinces hold the selection through their IsSelected flags, while _displayAreas is a
 * rebuilt, filtered view wrapping those same objects, so changing a filter does not lose picks.
 * VPN status and log events arrive through VpnService events and are moved onto the UI thread with
 * Dispatcher.Invoke. Settings are read once in the constructor, pushed to controls on Loaded, and
 * written back on close and on logout.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.Diagnostics;
using TorroVio.Models;
using TorroVio.Services;
using TorroVio.Views;

namespace TorroVio.Views;

public partial class MainWindow : Window
{
    private readonly UserInfo _userInfo;
    private readonly string _username;
    /// <summary>
    /// The login credentials are kept for the whole session because ConnectVpnAsync passes them to
    /// every connect and LoadAreasAsync sends the username with each area query.
    /// </summary>
    private readonly string _password;
    /// <summary>
    /// Sent to the area query and used for the line-type label, where the value 3 picks the first
    /// label and any other value the second.
    /// </summary>
    private readonly int _loginType;
    private readonly ApiService _api;
    private readonly SettingsService _settingsSvc;
    private readonly VpnService _vpn = new();
    /// <summary>
    /// Executable names that SetConnected stops on every successful connect, including reconnects
    /// reported through OnVpnStatusChanged.
    /// </summary>
    private readonly ObservableCollection<string> _killProcesses = new();
    /// <summary>
    /// One settings object shared by LoadSettings, SaveSettings, ConnectVpnAsync and logout; it is
    /// changed in place and saved whole.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// Holds the real AreaItem objects; only provinces with at least one active area are kept.
    /// </summary>
    private readonly List<ProvinceGroup> _provinces = new();
    private readonly ObservableCollection<AreaListItem> _displayAreas = new();
    private string? _bannerClickUrl;
    /// <summary>
    /// Starts at 3 but LoadSettings replaces it with the saved value before the user can change it.
    /// </summary>
    private int _reconnectCount = 3;
    /// <summary>
    /// The placeholder text doubles as the sentinel for "no province filter" and must equal the
    /// first item PopulateProvinceFilter adds to the combo box.
    /// </summary>
    private string _filterProvince = "省份选择";
    private string _filterSearch = "";
    /// <summary>
    /// Decides whether the connect button connects or disconnects, and is set by the connect path,
    /// the disconnect path and the status callback.
    /// </summary>
    private bool _isConnected;

    public MainWindow(UserInfo userInfo, string username, string password, int loginType, ApiService api, SettingsService settingsSvc)
    {
        InitializeComponent();
        _userInfo = userInfo;
        _username = username;
        _password = password;
        _loginType = loginType;
        _api = api;
        _settingsSvc = settingsSvc;
        // Loaded here rather than in MainWindow_Loaded, so _settings is set before any handler or
        // save can touch it.
        _settings = _settingsSvc.Load();

        _vpn.StatusChanged += OnVpnStatusChanged;
        _vpn.LogMessage += OnVpnLog;

        ProcessList.ItemsSource = _killProcesses;
        // This only fires on changes, so if no saved process names are added the placeholder keeps
        // its XAML visibility.
        _killProcesses.CollectionChanged += (_, _) =>
        {
            TxtNoProcess.Visibility = _killProcesses.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        };

        AreaListView.ItemsSource = _displayAreas;

        // Async loading waits for Loaded so the controls are laid out; Closing saves settings
        // whatever way the window closes.
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    // 区域裁剪: 通过 Win32 SetWindowRgn 实现圆角裁剪
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

    /// <summary>
    /// Runs once the native window handle exists, which SetWindowRgn needs, and before the window
    /// is first drawn.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // 获取DPI缩放比例
        var hwnd = new WindowInteropHelper(this).Handle;
        var source = PresentationSource.FromVisual(this);
        // M11 is the horizontal scale and is used for both axes; without a presentation source the
        // scale falls back to 1.
        double dpiX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;

        // At 150% scaling a 900 by 600 window becomes a 1350 by 900 pixel region with a corner
        // radius of 24.
        int w = (int)(this.Width * dpiX);
        int h = (int)(this.Height * dpiX);
        int radius = (int)(16 * dpiX);

        // 创建圆角矩形区域并应用到窗口
        var region = CreateRoundRectRgn(0, 0, w, h, radius, radius);
        // Passing true makes the window redraw with the new shape at once.
        SetWindowRgn(hwnd, region, true);
        // 注意: SetWindowRgn 接管 region 所有权, 不需要手动 DeleteObject
    }

    // === 初始化 ===

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Each step stops startup on failure after a message, so areas are not loaded if the user
        // info or the settings fail.
        try { LoadUserInfo(); } catch (Exception ex) { MessageBox.Show($"LoadUserInfo 失败:\n{ex.Message}", "启动错误"); return; }
        try { LoadSettings(); } catch (Exception ex) { MessageBox.Show($"LoadSettings 失败:\n{ex.Message}", "启动错误"); return; }
        // Awaited so the area list is ready first; the banner is started without awaiting and its
        // failures are swallowed inside LoadBannerAsync.
        await LoadAreasAsync();
        _ = LoadBannerAsync(); // 异步加载, 不阻塞
    }

    private async Task LoadBannerAsync()
    {
        try
        {
            var adv = await _api.GetAdvAsync();
            // With no advert or image address the banner simply stays hidden and the click address
            // stays null.
            if (adv is null || string.IsNullOrEmpty(adv.ImgUrl)) return;
            _bannerClickUrl = adv.ClickUrl;
            using var http = new HttpClient();
            var bytes = await http.GetByteArrayAsync(adv.ImgUrl);
            using var stream = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed
            // when the method returns; Freeze lets the bitmap be used from the UI thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            Dispatcher.Invoke(() =>
            {
                BannerImage.Source = bitmap;
                BannerBorder.Visibility = Visibility.Visible;
            });
        }
        catch { }
    }

    private void Banner_Click(object sender, MouseButtonEventArgs e)
    {
        // Only absolute http or https addresses are opened, through the shell's default handler;
        // anything else is ignored.
        if (!string.IsNullOrEmpty(_bannerClickUrl)
            && Uri.TryCreate(_bannerClickUrl, UriKind.Absolute, out var clickUri)
            && (clickUri.Scheme == Uri.UriSchemeHttp || clickUri.Scheme == Uri.UriSchemeHttps))
            Process.Start(new ProcessStartInfo { FileName = clickUri.AbsoluteUri, UseShellExecute = true });
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Saving comes first, and the disconnect is started without waiting, so the window can
        // close before it finishes.
        SaveSettings();
        if (_isConnected) _ = _vpn.DisconnectAsync();
    }

    // === 用户信息 ===

    private void LoadUserInfo()
    {
        TxtUsername.Text = _userInfo.DisplayUsername;
        TxtConnectNum.Text = _userInfo.DisplayConnectNum;
        TxtExpireTime.Text = _userInfo.DisplayExpireTime;
        TxtUserType.Text = _loginType == 3 ? "动态线路" : "静态线路";
    }

    // === 设置加载/保存 ===

    private void LoadSettings()
    {
        ChkMixed.IsChecked = _settings.MixedMode;
        ChkClearIE.IsChecked = _settings.ClearIECacheOnConnect;
        ChkMinimize.IsChecked = _settings.MinimizeOnConnect;

        // These two options are reset on every start whatever was saved, and the reconnect panel
        // is hidden to match.
        RbDisableNet.IsChecked = false; // 断开后不禁用网卡
        RbAutoReconnect.IsChecked = false; // 默认不自动重连
        ReconnectPanel.Visibility = Visibility.Collapsed;

        _reconnectCount = _settings.ReconnectAttempts;
        TxtReconnectCount.Text = _reconnectCount.ToString();

        // Each Add fires CollectionChanged, which updates the empty-list placeholder.
        foreach (var p in _settings.KillProcesses)
            _killProcesses.Add(p);

        // If the saved protocol matches none, no radio button is checked and GetSelectedProtocol
        // falls back to PPTP.
        RbPPTP.IsChecked = _settings.SelectedProtocol == "PPTP";
        RbL2TP.IsChecked = _settings.SelectedProtocol == "L2TP";
        RbSSTP.IsChecked = _settings.SelectedProtocol == "SSTP";
    }

    private void SaveSettings()
    {
        // Comparing with true turns an unset check box into false.
        _settings.MixedMode = ChkMixed.IsChecked == true;
        _settings.ClearIECacheOnConnect = ChkClearIE.IsChecked == true;
        _settings.MinimizeOnConnect = ChkMinimize.IsChecked == true;

        _settings.ReconnectAttempts = _reconnectCount;
        // ToList stores a copy, so later edits to the collection do not change the settings list
        // until the next save.
        _settings.KillProcesses = _killProcesses.ToList();

        _settings.SelectedProtocol = GetSelectedProtocol();
        _settingsSvc.Save(_settings);
    }

    // === 加载节点 ===

    private async Task LoadAreasAsync()
    {
        TxtAreaLoading.Text = "正在加载节点列表...";
        TxtAreaLoading.Visibility = Visibility.Visible;
        AreaListView.Visibility = Visibility.Collapsed;
        // The visible list is emptied before the request; if it fails, _provinces keeps the
        // previous data but nothing is shown.
        _displayAreas.Clear();

        try
        {
            var areas = await _api.GetAreasAsync(_loginType, _username);
            _provinces.Clear();

            // On an empty result the method returns with the list hidden and the loading text
            // showing the message.
            if (areas.Count == 0)
            {
                TxtAreaLoading.Text = "暂无可用节点";
                TxtAreaCount.Text = "";
                return;
            }

            // 按省份分组
            var grouped = areas.GroupBy(a => a.Pname ?? "其他").OrderBy(g => g.Key);
            foreach (var group in grouped)
            {
                var pg = new ProvinceGroup { ProvinceName = group.Key };
                // Inactive areas are dropped, and a province left with none is dropped too.
                foreach (var a in group.Where(x => x.IsActive))
                    pg.Areas.Add(new AreaItem { Area = a });
                if (pg.Areas.Count > 0)
                    _provinces.Add(pg);
            }

            TxtAreaLoading.Visibility = Visibility.Collapsed;
            AreaListView.Visibility = Visibility.Visible;
            // The count covers every returned area, inactive ones included, so 10 returned with 3
            // inactive lists 7 rows but reports 10.
            TxtAreaCount.Text = $"共 {areas.Count} 个节点";

            // The filter is reset before the list is rebuilt, and RestoreLastSelected runs last
            // because it looks up the rebuilt rows.
            PopulateProvinceFilter();
            RefreshDisplayList();
            RestoreLastSelected();
        }
        catch (Exception ex)
        {
            TxtAreaLoading.Text = $"加载失败: {ex.Message}";
        }
    }

    // === 刷新节点 ===

    private async void BtnRefreshAreas_Click(object sender, RoutedEventArgs e)
    {
        await LoadAreasAsync();
    }

    // === 筛选 ===

    private void PopulateProvinceFilter()
    {
        // Unhooked so clearing and refilling the combo box does not trigger a refresh for every
        // change.
        CmbProvince.SelectionChanged -= CmbProvince_SelectionChanged;
        CmbProvince.Items.Clear();
        CmbProvince.Items.Add("省份选择");
        // Provinces whose names contain the marker text are listed first, then all others in
        // sorted order.
        foreach (var pg in _provinces.Where(pg => pg.ProvinceName.Contains("全国")))
            CmbProvince.Items.Add(pg.ProvinceName);
        foreach (var pg in _provinces.Where(pg => !pg.ProvinceName.Contains("全国")))
            CmbProvince.Items.Add(pg.ProvinceName);
        CmbProvince.SelectedIndex = 0;
        _filterProvince = "省份选择";
        CmbProvince.SelectionChanged += CmbProvince_SelectionChanged;
    }

    private void RefreshDisplayList()
    {
        // The mixed flag is copied into every row, so switching modes needs a rebuild, which
        // ChkMixed_Changed does.
        bool isMixed = ChkMixed.IsChecked == true;
        var all = _provinces.SelectMany(pg => pg.Areas.Select(a => (pg.ProvinceName, a))).ToList();
        // A row passes when the province filter is off or equal, and the search text is empty or
        // found in the area or province name ignoring case; "ab" matches "XAB".
        var filtered = all.Where(x =>
            (_filterProvince == "省份选择" || x.ProvinceName == _filterProvince) &&
            (string.IsNullOrEmpty(_filterSearch) || x.a.DisplayName.Contains(_filterSearch, StringComparison.OrdinalIgnoreCase) || x.ProvinceName.Contains(_filterSearch, StringComparison.OrdinalIgnoreCase))
        ).ToList();

        _displayAreas.Clear();
        // Index counts from 1 within the filtered result, so rows are renumbered after each filter
        // change.
        for (int i = 0; i < filtered.Count; i++)
        {
            // New wrappers are made each time around the same AreaItem objects, so IsSelected
            // survives rebuilding.
            _displayAreas.Add(new AreaListItem { Index = i + 1, Item = filtered[i].a, IsMixed = isMixed });
        }
        UpdateSelectAllHeader();
    }

    /// <summary>AreaListItem 包含序号和绑定数据</summary>
    private class AreaListItem
    {
        public int Index { get; set; }
        public AreaItem Item { get; set; } = new();
        public bool IsMixed { get; set; }
        public string DisplayName => Item.DisplayName;
        /// <summary>
        /// A ping of zero or less is shown as a dash.
        /// </summary>
        public string PingDisplay => Item.Area.Ping > 0 ? $"{Item.Area.Ping}ms" : "-";
        /// <summary>
        /// The check box column and the index column are mutually exclusive: check boxes in mixed
        /// mode, numbers otherwise.
        /// </summary>
        public Visibility CheckVisible => IsMixed ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IndexVisible => IsMixed ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RestoreLastSelected()
    {
        if (string.IsNullOrEmpty(_settings.LastSelectedArea)) return;
        foreach (var pg in _provinces)
        {
            // The first area whose address equals the saved one is selected, even if the current
            // filter hides it.
            var item = pg.Areas.FirstOrDefault(a => a.Address == _settings.LastSelectedArea);
            if (item != null)
            {
                item.IsSelected = true;
                var displayItem = _displayAreas.FirstOrDefault(d => d.Item == item);
                if (displayItem != null)
                    AreaListView.SelectedItem = displayItem;
                UpdateSelectedDisplay();
                return;
            }
        }
    }

    private void UpdateSelectedDisplay()
    {
        // Counts selections across all provinces, not just the rows the filter shows.
        var selected = _provinces.SelectMany(p => p.Areas).Where(a => a.IsSelected).ToList();
        TxtSelectedArea.Text = selected.Count == 0 ? "未选择节点"
            : ChkMixed.IsChecked == true ? $"已勾选 {selected.Count} 个节点"
            : "当前节点: " + selected[0].DisplayName;
    }

    // === 连接/断开 ===

    private async void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        if (_isConnected)
        {
            await DisconnectVpnAsync();
            return;
        }

        var areas = _provinces.SelectMany(p => p.Areas).Where(a => a.IsSelected).ToList();
        if (areas.Count == 0)
        {
            ShowConnectError("请先选择节点");
            return;
        }

        AreaItem target;
        if (ChkMixed.IsChecked == true && areas.Count > 1)
        {
            // With several areas checked in mixed mode one is picked at random; with 3 checked the
            // index is 0, 1 or 2.
            target = areas[Random.Shared.Next(areas.Count)];
        }
        else
        {
            // In single mode, or with one checked area, the first selected area is used.
            target = areas[0];
        }

        if (string.IsNullOrEmpty(target.Address))
        {
            ShowConnectError("节点地址无效");
            return;
        }

        await ConnectVpnAsync(target);
    }

    private async Task ConnectVpnAsync(AreaItem area)
    {
        // The button stays disabled until SetConnected or SetConnecting(false) enables it again.
        SetConnecting(true);
        HideConnectError();

        var protocol = GetSelectedProtocol();
        // Reconnect and disconnect options are read from the controls at each connect, not from
        // saved settings.
        _vpn.AutoReconnect = RbAutoReconnect.IsChecked == true;
        _vpn.DisableNetworkOnDisconnect = RbDisableNet.IsChecked == true;
        _vpn.MaxReconnectAttempts = _reconnectCount;

        string? l2tpKey = null;
        // L2TP gets the stored preshared key, or an empty string if none is stored; other
        // protocols pass null.
        if (protocol == "L2TP")
            l2tpKey = _settings.L2tpPresharedKey ?? "";

        var result = await _vpn.ConnectAsync(area.Address, protocol, _username, _password, l2tpKey);

        if (result.Success)
        {
            _isConnected = true;
            // Recorded so RestoreLastSelected can preselect this area on the next start, once
            // SaveSettings writes it on close.
            _settings.LastSelectedArea = area.Address;
            SetConnected(area.DisplayName);

            if (ChkClearIE.IsChecked == true)
                VpnService.ClearIECache();

            if (ChkMinimize.IsChecked == true)
                WindowState = WindowState.Minimized;

            // The IP lookup runs off the UI thread and, when it finishes, overwrites whatever
            // status text is showing.
            _ = Task.Run(async () => {
                var ipInfo = await _api.GetIpInfoAsync();
                Dispatcher.Invoke(() => TxtStatusBar.Text = $"已连接 · {ipInfo}");
            });
        }
        else
        {
            _isConnected = false;
            SetConnecting(false);
            ShowConnectError(result.Message);
        }
    }

    private async Task DisconnectVpnAsync()
    {
        BtnConnect.IsEnabled = false;
        BtnConnect.Content = "断开中...";
        // The button stays disabled until the disconnect completes.
        await _vpn.DisconnectAsync();
        _isConnected = false;
        SetDisconnected();
    }

    // === VPN 回调 ===

    private void OnVpnStatusChanged(VpnStatus status)
    {
        // Events may arrive on any thread; Invoke runs the update on the UI thread and waits for
        // it. Statuses other than these three are ignored.
        Dispatcher.Invoke(() =>
        {
            switch (status)
            {
                case VpnStatus.Connected:
                    _isConnected = true;
                    // The area name is not used by SetConnected, so an empty one is enough; the
                    // process list is stopped again here.
                    SetConnected("");
                    break;
                case VpnStatus.Reconnecting:
                    StatusBarDot.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                    TxtStatusBar.Text = "重连中...";
                    break;
                case VpnStatus.Disconnected:
                    _isConnected = false;
                    SetDisconnected();
                    break;
            }
        });
    }

    private void OnVpnLog(string msg)
    {
        Dispatcher.Invoke(() => TxtStatusBar.Text = msg);
    }

    // === UI 状态 ===

    private void SetConnecting(bool connecting)
    {
        BtnConnect.IsEnabled = !connecting;
        BtnConnect.Content = connecting ? "连接中..." : "一键连接";
    }

    private void SetConnected(string areaName)
    {
        BtnConnect.IsEnabled = true;
        BtnConnect.Content = "断 开";
        // The button and the status dot share the same color while connected.
        BtnConnect.Background = new SolidColorBrush(Color.FromRgb(16, 185, 129));
        StatusBarDot.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
        TxtStatusBar.Text = "已连接";
        foreach (var name in _killProcesses)
            VpnService.KillProcess(name);
    }

    private void SetDisconnected()
    {
        BtnConnect.IsEnabled = true;
        BtnConnect.Content = "一键连接";
        // SetResourceReference reattaches the theme brush that SetConnected's local brush
        // replaced.
        BtnConnect.SetResourceReference(Control.BackgroundProperty, "PrimaryBrush");
        StatusBarDot.Fill = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        TxtStatusBar.Text = "未连接";
    }

    private void ShowConnectError(string msg)
    {
        TxtStatusBar.Text = msg;
    }

    private void HideConnectError()
    {
        TxtStatusBar.Text = "";
    }

    // === 事件处理 ===

    private void CmbProvince_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _filterProvince = CmbProvince.SelectedItem as string ?? "全部";
        // The province filter is combined with the current search text on each rebuild.
        RefreshDisplayList();
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        _filterSearch = TxtSearch.Text;
        RefreshDisplayList();
    }

    private void AreaListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // In mixed mode the IsSelected flags alone carry the selection, so row clicks do not
        // change them.
        if (ChkMixed.IsChecked == true) return;
        // 单选模式：清除其他选中
        foreach (var pg in _provinces)
            foreach (var a in pg.Areas) a.IsSelected = false;
        if (AreaListView.SelectedItem is AreaListItem ali)
            ali.Item.IsSelected = true;
        UpdateSelectedDisplay();
    }

    private void MixedCheck_Changed(object sender, RoutedEventArgs e)
    {
        UpdateSelectedDisplay();
    }

    private void ChkMixed_Changed(object sender, RoutedEventArgs e)
    {
        // 切换时清除所有选择, 防止单选/混合模式残留状态
        foreach (var pg in _provinces)
            foreach (var a in pg.Areas) a.IsSelected = false;
        AreaListView.SelectedItem = null;
        // These null checks cover handlers that run before the named controls have been created.
        if (ChkSelectAllAreas != null)
            ChkSelectAllAreas.IsChecked = false;
        UpdateSelectAllHeader();
        RefreshDisplayList();
        UpdateSelectedDisplay();
    }

    private void ChkSelectAllAreas_Changed(object sender, RoutedEventArgs e)
    {
        // Select-all only applies in mixed mode.
        if (ChkMixed.IsChecked != true) return;

        bool selectAll = ChkSelectAllAreas.IsChecked == true;
        // Only rows the filter shows are changed; with 5 of 20 areas shown, just those 5 are
        // checked.
        foreach (var item in _displayAreas)
            item.Item.IsSelected = selectAll;

        // Rebuilds the row containers so their check boxes show the new flags.
        AreaListView.Items.Refresh();
        UpdateSelectedDisplay();
    }

    private void UpdateSelectAllHeader()
    {
        if (ChkSelectAllAreas == null || TxtAreaIndexHeader == null) return;

        bool isMixed = ChkMixed.IsChecked == true;
        ChkSelectAllAreas.Visibility = isMixed ? Visibility.Visible : Visibility.Collapsed;
        TxtAreaIndexHeader.Visibility = isMixed ? Visibility.Collapsed : Visibility.Visible;
    }

    private void DisconnectAction_Changed(object sender, RoutedEventArgs e)
    {
        if (ReconnectPanel == null) return;
        // 仅在选择自动重连时显示重连次数
        ReconnectPanel.Visibility = RbAutoReconnect.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ReconnectPlus_Click(object sender, RoutedEventArgs e)
    {
        // The buttons keep the count between 1 and 10, starting from whatever value LoadSettings
        // read.
        if (_reconnectCount < 10) TxtReconnectCount.Text = (++_reconnectCount).ToString();
    }

    private void ReconnectMinus_Click(object sender, RoutedEventArgs e)
    {
        if (_reconnectCount > 1) TxtReconnectCount.Text = (--_reconnectCount).ToString();
    }

    private void BtnAddProcess_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "可执行文件 (*.exe)|*.exe", Title = "选择要关闭的程序" };
        if (dlg.ShowDialog() == true)
        {
            // The stored name is the bare file name plus ".exe", and duplicates are skipped by an
            // exact, case-sensitive match.
            var name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName) + ".exe";
            if (!_killProcesses.Contains(name))
                _killProcesses.Add(name);
        }
    }

    private void BtnRemoveProcess_Click(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag carries the process name to remove.
        if (sender is Button btn && btn.Tag is string name)
            _killProcesses.Remove(name);
    }

    private void BtnRenew_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo { FileName = "https://www.renew.example", UseShellExecute = true });
    }

    private void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show("确定要退出登录吗？", "提示", MessageBoxButton.YesNo);
        if (result == MessageBoxResult.Yes)
        {
            // The window's own settings are changed, so the save in MainWindow_Closing keeps the
            // password forgotten.
            _settings.LastPassword = null;
            _settings.RememberPassword = false;
            _settingsSvc.Save(_settings);

            if (_isConnected) _ = _vpn.DisconnectAsync();
            // The login window is opened before this window closes, and closing runs
            // MainWindow_Closing, which saves settings again.
            new LoginWindow().Show();
            Close();
        }
    }

    // === 标题栏拖动 ===

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is held, so other buttons are ignored here.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private string GetSelectedProtocol()
    {
        // When neither L2TP nor SSTP is checked the protocol defaults to PPTP.
        if (RbL2TP.IsChecked == true) return "L2TP";
        if (RbSSTP.IsChecked == true) return "SSTP";
        return "PPTP";
    }
}
