/*
 * Login form that checks input, calls the login API, stores settings and hands the session to
 * MainWindow. The constructor wires the password placeholder and then fills fields from saved
 * settings. The button and the Enter key both lead to DoLogin, which disables the button around
 * the awaited call. On success it saves username, optional password and login type, builds
 * MainWindow with the same ApiService and SettingsService instances, shows it and closes itself.
 * Failures show text in the error panel and write a crash report file.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TorroVio.Models;
using TorroVio.Services;

namespace TorroVio.Views;

public partial class LoginWindow : Window
{
    private readonly ApiService _api = new();
    private readonly SettingsService _settingsSvc = new();

    public LoginWindow()
    {
        InitializeComponent();

        // PasswordBox cannot bind its text, so the placeholder is toggled by hand on each change.
        TxtPassword.PasswordChanged += (_, _) =>
        {
            PwdPlaceholder.Visibility = string.IsNullOrEmpty(TxtPassword.Password)
                ? Visibility.Visible : Visibility.Collapsed;
        };

        // Runs after the handler is attached, so a restored password also hides the placeholder.
        LoadSavedCredentials();
    }

    private void LoadSavedCredentials()
    {
        var s = _settingsSvc.Load();
        if (s.RememberPassword)
        {
            TxtUsername.Text = s.LastUsername ?? "";
            TxtPassword.Password = s.LastPassword ?? "";
            ChkRemember.IsChecked = true;
        }
        // Stored 3 selects dynamic and 1 selects static; any other value leaves both unchecked,
        // and DoLogin then sends 3.
        RbDynamic.IsChecked = s.LoginType == 3;
        RbStatic.IsChecked  = s.LoginType == 1;
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        => await DoLogin();

    private async void Input_KeyDown(object sender, KeyEventArgs e)
    {
        // IsEnabled is false while a login runs, so Enter cannot start a second request.
        if (e.Key == Key.Enter && BtnLogin.IsEnabled)
            await DoLogin();
    }

    private async Task DoLogin()
    {
        var user = TxtUsername.Text.Trim();
        var pass = TxtPassword.Password;

        // Only the username is trimmed; a password of spaces passes this check.
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
        {
            ShowError("请输入账号和密码");
            return;
        }

        SetLoading(true);
        HideError();

        try
        {
            // Example: static checked sends 1; dynamic or neither sends 3.
            int type = RbStatic.IsChecked == true ? 1 : 3;
            var resp = await _api.LoginAsync(user, pass, type);

            // A null response, a failed status or missing Data all fall to the error branch.
            if (resp != null && resp.IsSuccess && resp.Data != null)
            {
                // Reloads before editing so other stored fields are kept.
                var s = _settingsSvc.Load();
                bool remember = ChkRemember.IsChecked == true;
                s.LastUsername = user;
                // The username is saved even when remember is off, though LoadSavedCredentials
                // restores it only when RememberPassword is true.
                s.LastPassword = remember ? pass : null;
                s.RememberPassword = remember;
                s.LoginType = type;
                _settingsSvc.Save(s);

                MainWindow mw;
                // Caught on its own so a construction failure leaves this window open with a
                // stage-labelled report.
                try { mw = new MainWindow(resp.Data, user, pass, type, _api, _settingsSvc); }
                catch (Exception ex)
                {
                    var msg = $"[构造MainWindow]\n{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}";
                    // The report is best effort: only I/O and access errors are swallowed.
                    try { System.IO.File.WriteAllText(@"D:\torrovio_crash.txt", msg); }
                    catch (System.IO.IOException) { }
                    catch (UnauthorizedAccessException) { }
                    ShowError($"构造错误: {ex.Message}");
                    return;
                }
                // Show comes before Close, so an open window exists throughout the handover.
                mw.Show();
                Close();
            }
            else
            {
                ShowError(resp?.ErrorMessage ?? "登录失败，请检查账号密码");
            }
        }
        catch (Exception ex)
        {
            var msg = $"[DoLogin]\n{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n\nInner: {ex.InnerException?.GetType().Name}: {ex.InnerException?.Message}\n{ex.InnerException?.StackTrace}";
            try { System.IO.File.WriteAllText(@"D:\torrovio_crash.txt", msg); }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
            // HttpClient timeouts surface as TaskCanceledException, so they get the generic
            // network text too.
            ShowError(ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException
                ? "网络错误，请重试"
                : $"错误[{ex.GetType().Name}]：{ex.Message}");
        }
        finally
        {
            // Runs on every path, including the early return after a MainWindow failure, so the
            // button is re-enabled.
            SetLoading(false);
        }
    }

    private void SetLoading(bool loading)
    {
        BtnLogin.IsEnabled = !loading;
        LoadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        BtnLogin.Content = loading ? "登录中..." : "登 录";
    }

    private void ShowError(string msg)
    {
        TxtError.Text = msg;
        ErrorPanel.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorPanel.Visibility = Visibility.Collapsed;

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
