/*
 * Runs a version check against a remote text file before anything is shown. If the check finds a
 * different version, it shows a notice, optionally opens the official site and shuts down the app.
 * Otherwise it opens the login window. Any network, timeout or parse failure in the check counts
 * as "no update", so the app still starts when the server is unreachable.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace TorroVio;

public partial class App : Application
{
    public const string CurrentVersion = "2026.1";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var needUpdate = await NeedUpdateAsync();
        if (needUpdate)
        {
            var result = MessageBox.Show(
                "检测到新版本，请前往官网下载最新版。",
                "版本更新", MessageBoxButton.OK, MessageBoxImage.Information);
            if (result == MessageBoxResult.OK)
                Process.Start(new ProcessStartInfo { FileName = OfficialUrl, UseShellExecute = true });
            Shutdown();
            return;
        }
        var loginWindow = new Views.LoginWindow();
        loginWindow.Show();
    }

    private const string VersionUrl  = "https://updates.vendor.example/qqip/win.txt";
    private const string OfficialUrl = "https://www.vendor.example";

    private static async Task<bool> NeedUpdateAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var text = (await http.GetStringAsync(VersionUrl)).Trim();
            // The regex takes the first "v=" token, case-insensitively; for example, the text "v =
            // 2026.2" yields "2026.2". If the text has no such token, no update is reported.
            var m = Regex.Match(text, @"v\s*=\s*(\S+)", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            // This is plain case-insensitive equality, so any differing value, older or newer,
            // forces the update path.
            return !string.Equals(m.Groups[1].Value.Trim(), CurrentVersion, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
