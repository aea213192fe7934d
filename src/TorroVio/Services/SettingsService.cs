/*
 * Loads and saves the app's settings as indented JSON in a per-user local application data folder.
 * A remembered password is stored encrypted with Windows DPAPI for the current user and is
 * decrypted on load. When RememberPassword is off, no password is written. Load never throws: a
 * missing or malformed file gives default settings, while Save lets write errors reach the caller.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorroVio.Models;

namespace TorroVio.Services;

public class SettingsService
{
    private static readonly string _settingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorroVio", "settings.json");

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsPath)) return new AppSettings();
            var json = File.ReadAllText(_settingsPath);
            var s = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            // A stored password that no longer decrypts, for example under another Windows
            // account, is cleared instead of failing the whole load.
            if (s.RememberPassword && !string.IsNullOrEmpty(s.LastPassword))
                try { s.LastPassword = Decrypt(s.LastPassword); } catch { s.LastPassword = null; }
            return s;
        }
        catch { return new AppSettings(); }
    }

    public void Save(AppSettings s)
    {
        // Creates the folder on first save, since the file write would fail without it.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        // Builds a copy, so the caller's object keeps its plain password and only the encrypted
        // form is written.
        var toSave = new AppSettings
        {
            LastUsername = s.LastUsername,
            LastPassword = s.RememberPassword && !string.IsNullOrEmpty(s.LastPassword) ? Encrypt(s.LastPassword) : null,
            RememberPassword = s.RememberPassword,
            LoginType = s.LoginType,
            MixedMode = s.MixedMode,
            ClearIECacheOnConnect = s.ClearIECacheOnConnect,
            MinimizeOnConnect = s.MinimizeOnConnect,
            DisableNetworkOnDisconnect = s.DisableNetworkOnDisconnect,
            AutoReconnect = s.AutoReconnect,
            ReconnectAttempts = s.ReconnectAttempts,
            KillProcesses = s.KillProcesses,
            SelectedProtocol = s.SelectedProtocol,
            L2tpPresharedKey = s.L2tpPresharedKey,
            LastSelectedArea = s.LastSelectedArea
        };
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(toSave, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string Encrypt(string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        // The protection is bound to the current Windows user, and Base64 lets the bytes sit in
        // JSON.
        var enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(enc);
    }

    private static string Decrypt(string cipher)
    {
        // Throws on invalid Base64 or on data protected for another user; Load catches this.
        var data = Convert.FromBase64String(cipher);
        var dec = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(dec);
    }
}
