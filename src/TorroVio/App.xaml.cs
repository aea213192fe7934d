/*
 * Allows only one running copy through a named global mutex, then checks a remote text file for a
 * version line before the login window can open. OnStartup is async void: the mutex check runs
 * first, and a second launch shows a notice and shuts down. The first instance awaits the update
 * check, and any version difference opens the download site and shuts down instead of continuing.
 * A failed check counts as no update, so the login window still opens offline. OnExit releases and
 * disposes the mutex that the first instance holds.
 */
using System;
using System.Net.Http;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TorroVio.Views;

namespace TorroVio;

public partial class App : Application
{
    /// <summary>当前版本号</summary>
    public const string APP_VERSION = "2026.1";
    /// <summary>
    /// Passed through ApiService.ServerUrl before it is requested.
    /// </summary>
    private const string UpdateCheckUrl = "https://update.example/client/win.txt";

    private Mutex? _singleInstanceMutex;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // initiallyOwned is true, so only the creating process owns the mutex; a later launch gets
        // isNew false and does not own it.
        _singleInstanceMutex = new Mutex(true, "Global\\Youxuan_SingleInstance", out bool isNew);
        if (!isNew)
        {
            MessageBox.Show(
                "优选IP 已经在运行中。",
                "优选IP", MessageBoxButton.OK, MessageBoxImage.Information);
            _singleInstanceMutex.Dispose();
            // Clearing the field makes OnExit skip ReleaseMutex, which throws when called by a
            // process that does not own the mutex.
            _singleInstanceMutex = null;
            Shutdown();
            return;
        }

        base.OnStartup(e);

        // 启动时检查更新（必须在登录窗打开前完成，强制更新要能拦截）
        if (await NeedUpdateAsync())
        {
            var result = MessageBox.Show(
                "检测到新版本，请前往官网下载最新版。",
                "版本更新",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // The site opens only on OK, but Shutdown runs either way.
            if (result == MessageBoxResult.OK)
                Process.Start(new ProcessStartInfo { FileName = "https://www.vendor-site.example", UseShellExecute = true });
            Shutdown();
            return;
        }

        new LoginWindow().Show();
    }

    /// <summary>
    /// 检查更新。
    /// 更新文件格式：
    ///   v=2026.1
    /// </summary>
    private static async Task<bool> NeedUpdateAsync()
    {
        try
        {
            using var http = new HttpClient();
            // Bounds how long startup can stall; a timeout throws and lands in the catch below.
            http.Timeout = TimeSpan.FromSeconds(8);
            var raw = (await http.GetStringAsync(Services.ApiService.ServerUrl(UpdateCheckUrl))).Trim();
            // Example: "v = 2026.2" captures "2026.2"; text with no v= entry returns false, so no
            // update is demanded.
            var match = Regex.Match(raw, @"v\s*=\s*(\S+)", RegexOptions.IgnoreCase);
            if (!match.Success) return false;
            // Any difference counts, not only a newer one: a server value of "2026.0" still forces
            // the update.
            var serverVer = match.Groups[1].Value.Trim();
            // 服务器版本与本地版本不一致 → 需要更新
            return !string.Equals(serverVer, APP_VERSION, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false; // 网络失败静默跳过，允许离线使用
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The field is null in a second instance, so only the owner releases.
        _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
