/*
 * Round-trips AppSettings through SettingsService. One instance saves to settings.json under the
 * redirected data folder, and a fresh instance must load back every main-window choice.
 * RememberPassword and LastPassword are never set, so they must come back as false and null.
 */
using TorroVio.Models;
using TorroVio.Services;

namespace TorroVio.Tests;

public class SettingsServiceTests
{
    [Fact]
    public void Save_KeepsTheMainWindowChoicesForTheNextStart()
    {
        var service = new SettingsService();
        service.Save(new AppSettings
        {
            LastUsername = "demo",
            MixedMode = true,
            ClearIECacheOnConnect = true,
            MinimizeOnConnect = true,
            ReconnectAttempts = 7,
            KillProcesses = ["game.exe", "chat.exe"],
            SelectedProtocol = "SSTP",
            LastSelectedArea = "127.0.0.1:17231"
        });

        Assert.True(File.Exists(Path.Combine(TestEnvironment.DataHome, "TorroVio", "settings.json")));
        // A new instance is used so that nothing held in memory by the saving one can satisfy the
        // checks.
        var s = new SettingsService().Load();
        Assert.Equal("demo", s.LastUsername);
        Assert.True(s.MixedMode);
        Assert.True(s.ClearIECacheOnConnect);
        Assert.True(s.MinimizeOnConnect);
        Assert.Equal(7, s.ReconnectAttempts);
        Assert.Equal(["game.exe", "chat.exe"], s.KillProcesses);
        Assert.Equal("SSTP", s.SelectedProtocol);
        Assert.Equal("127.0.0.1:17231", s.LastSelectedArea);
        Assert.False(s.RememberPassword);
        Assert.Null(s.LastPassword);
    }
}
