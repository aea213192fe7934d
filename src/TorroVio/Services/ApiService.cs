/*
 * Fetches login results, server area lists, an advert entry and the caller's IP location over
 * HTTP. All requests go through one shared HttpClient and first pass through ServerUrl, so one
 * environment variable can redirect every call to another origin. The login and area calls let
 * request failures reach the caller. The advert and IP calls catch them and return null or an
 * error text instead.
 */
using System.Net.Http;
using System.Text.Json;
using TorroVio.Models;

namespace TorroVio.Services;

public class ApiService
{
    /// <summary>
    /// Static, so all instances share one client and its connection pool; the 12-second timeout
    /// applies to every request below.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };

    private const string APP_ID = "YOUR_APP_ID";
    private const string LOGIN_URL = "https://www.auth.example/api/clientCheck";
    private const string AREAS_URL = "https://manager1.areas.example/client/areas";
    private const string IP_INFO_URL = "https://www.ipinfo.example/qqip/index.php";

    /// <summary>
    /// With TORROVIO_API_BASE set (for example http://127.0.0.1:5080) the request goes to that origin
    /// with the same path and query; unset, the URL stays as written.
    /// </summary>
    public static string ServerUrl(string url)
    {
        var apiBase = Environment.GetEnvironmentVariable("TORROVIO_API_BASE");
        return string.IsNullOrEmpty(apiBase) ? url : apiBase.TrimEnd('/') + new Uri(url).PathAndQuery;
    }

    public async Task<LoginResponse?> LoginAsync(string user, string pass, int type)
    {
        // User and password are escaped so characters such as & or = cannot split the query; type
        // is sent as given.
        var url = $"{LOGIN_URL}?appid={APP_ID}&user={Uri.EscapeDataString(user)}&passwd={Uri.EscapeDataString(pass)}&type={type}";
        var json = await _http.GetStringAsync(ServerUrl(url));
        // A JSON literal null gives a null result, and malformed JSON throws to the caller.
        return JsonSerializer.Deserialize<LoginResponse>(json);
    }

    public async Task<List<Area>> GetAreasAsync(int type, string? user = null)
    {
        // Type 3 asks for the list without a user. Any other type is sent as type=1 with the user,
        // and a null user becomes an empty parameter.
        var url = type == 3 ? AREAS_URL + "?type=3" : AREAS_URL + "?type=1&user=" + Uri.EscapeDataString(user ?? "");
        var json = await _http.GetStringAsync(ServerUrl(url));
        return ParseAreas(json);
    }

    /// <summary>
    /// Flattens a data array of provinces, each holding an areas array, into one list in which
    /// every area carries its province name. A parse error stops the walk and returns whatever was
    /// collected before it, possibly an empty list.
    /// </summary>
    private static List<Area> ParseAreas(string json)
    {
        var list = new List<Area>();
        try
        {
            var doc = System.Text.Json.Nodes.JsonNode.Parse(json);
            var data = doc?["data"] as System.Text.Json.Nodes.JsonArray;
            if (data == null) return list;
            foreach (var provNode in data)
            {
                // A province without a name gets a fixed fallback label.
                var pname = provNode?["name"]?.GetValue<string>() ?? "其他";
                var areas = provNode?["areas"] as System.Text.Json.Nodes.JsonArray;
                if (areas == null) continue;
                foreach (var areaNode in areas)
                {
                    var area = new Area
                    {
                        Pname = pname,
                        Name = areaNode?["name"]?.GetValue<string>(),
                        Address = areaNode?["address"]?.GetValue<string>() ?? areaNode?["ip"]?.GetValue<string>(),
                        Status = areaNode?["status"],
                        Hybrid = areaNode?["hybrid"],
                        Ping = int.TryParse(areaNode?["ping"]?.ToString(), out var ping) ? ping : 0
                    };
                    // Areas with neither an address nor an ip are dropped.
                    if (!string.IsNullOrEmpty(area.Address)) list.Add(area);
                }
            }
        }
        catch { }
        return list;
    }

    public async Task<AdvItem?> GetAdvAsync()
    {
        try
        {
            var json = await _http.GetStringAsync(ServerUrl("https://www.ipinfo.example/adv.json"));
            var list = JsonSerializer.Deserialize<List<AdvItem>>(json);
            // Only the first advert is used; a null or empty list, or any failure, gives null.
            return list?.Count > 0 ? list[0] : null;
        }
        catch { return null; }
    }

    public async Task<string> GetIpInfoAsync()
    {
        try
        {
            var json = await _http.GetStringAsync(ServerUrl(IP_INFO_URL));
            var doc = System.Text.Json.Nodes.JsonNode.Parse(json);
            // Alternative field names are tried in order, so differently shaped responses still
            // yield a location and an IP.
            var addr = doc?["addr"]?.GetValue<string>() ?? doc?["location"]?.GetValue<string>() ?? doc?["city"]?.GetValue<string>();
            var ip = doc?["ip"]?.GetValue<string>() ?? doc?["query"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(addr)) return ip + "  " + addr;
            if (!string.IsNullOrEmpty(ip)) return ip;
            if (!string.IsNullOrEmpty(addr)) return addr;
            // With neither field found, falls back to at most the first 100 characters of the raw
            // response.
            return json.Length > 100 ? json[..100] : json;
        }
        catch (Exception ex) { return "获取失败: " + ex.Message; }
    }
}

/// <summary>
/// Both properties default to empty strings when the JSON lacks them.
/// </summary>
public class AdvItem
{
    [System.Text.Json.Serialization.JsonPropertyName("imgUrl")]
    public string ImgUrl { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("clickUrl")]
    public string ClickUrl { get; set; } = "";
}
