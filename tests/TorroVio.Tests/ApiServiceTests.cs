/*
 * Runs ApiService end to end against the stub HTTP server. The static constructor picks a free
 * loopback port, starts the server there and sets TORROVIO_API_BASE. Static constructors run
 * before instance field initializers, so the variable is already set when each test's ApiService
 * is created.
 */
using System.Net.Http;
using TorroVio.Services;
using TorroVio.Stubs;

namespace TorroVio.Tests;

/// <summary>
/// ApiService against stubs/ApiServer on a free loopback port, reached through TORROVIO_API_BASE.
/// </summary>
public class ApiServiceTests
{
    private static readonly string _base;

    static ApiServiceTests()
    {
        _base = $"http://127.0.0.1:{TestEnvironment.FreePort()}";
        // The returned listener keeps serving on a background task for the rest of the test run.
        ApiServer.Start(_base + "/");
        Environment.SetEnvironmentVariable("TORROVIO_API_BASE", _base);
    }

    private readonly ApiService _api = new();

    [Fact]
    public async Task Login_AcceptsTheAccountAndGivesItsDisplayFields()
    {
        // The stub checks only user and password, so the expected fields come straight from the
        // demo account.
        var resp = await _api.LoginAsync("demo", "demo123", 3);

        Assert.NotNull(resp);
        Assert.True(resp.IsSuccess);
        Assert.Equal("demo", resp.Data!.DisplayUsername);
        // DisplayConnectNum is ConnectNum.ToString(), so the JSON number 2 compares as the string
        // "2".
        Assert.Equal("2", resp.Data.DisplayConnectNum);
        Assert.Equal("2027-12-31", resp.Data.DisplayExpireTime);
    }

    [Fact]
    public async Task Login_RefusedCarriesTheServersMessage()
    {
        var resp = await _api.LoginAsync("demo", "wrong", 3);

        Assert.NotNull(resp);
        Assert.False(resp.IsSuccess);
        // ErrorMessage is just Msg, so the stub's refusal text arrives unchanged.
        Assert.Equal("账号或密码错误", resp.ErrorMessage);
    }

    [Fact]
    public async Task GetAreas_DynamicNodesKeepProvinceAddressAndStatus()
    {
        // Type 3 makes the stub answer with the shared dynamic list whatever the user.
        var areas = await _api.GetAreasAsync(3);

        Assert.Equal(5, areas.Count);
        Assert.Equal(["全国混合", "全国混合", "江苏", "江苏", "浙江"], areas.Select(a => a.Pname));
        Assert.Equal("127.0.0.1:17231", areas[0].Address);
        Assert.True(areas[0].IsActive);
        Assert.True(areas[0].IsHybrid);
        Assert.False(areas[1].IsActive);
        Assert.True(areas[3].IsActive);
        Assert.Equal(35, areas[0].Ping);
    }

    [Fact]
    public async Task GetAreas_StaticNodesAreTheAccountsOwn()
    {
        // Other types read the account's own static list. An unknown user such as guest gets an
        // empty array rather than an error, hence Assert.Empty.
        var areas = await _api.GetAreasAsync(1, "demo");

        Assert.Equal(["127.0.0.1:17301", "127.0.0.1:17302"], areas.Select(a => a.Address));
        Assert.All(areas, a => Assert.Equal("广东静态", a.Pname));
        Assert.All(areas, a => Assert.True(a.IsActive));
        Assert.Equal([18, 22], areas.Select(a => a.Ping));
        Assert.Empty(await _api.GetAreasAsync(1, "guest"));
    }

    [Fact]
    public async Task GetIpInfo_GivesTheCallersAddressAndPlace()
    {
        // The stub echoes the caller's remote address with its place. The expected text shows
        // address and place joined by two spaces.
        Assert.Equal("127.0.0.1  本机回环地址", await _api.GetIpInfoAsync());
    }

    [Fact]
    public async Task GetAdv_GivesTheBannerImageAndClickLink()
    {
        var adv = await _api.GetAdvAsync();

        Assert.NotNull(adv);
        // The stub builds imgUrl from the request's scheme, host and port, so it equals _base plus
        // the path.
        Assert.Equal(_base + "/banner.png", adv.ImgUrl);
        Assert.Equal("https://ad.example/", adv.ClickUrl);
        using var http = new HttpClient();
        // A second request checks that the banner link really serves a PNG.
        Assert.Equal("image/png", (await http.GetAsync(adv.ImgUrl)).Content.Headers.ContentType?.MediaType);
    }
}
