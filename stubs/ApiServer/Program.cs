// Stand-in for the servers the client calls: sign-in, node list, IP lookup, ads and the update file.
// A plain HttpListener that answers from data.json beside it; start: dotnet run --project stubs/ApiServer -- http://127.0.0.1:5080/
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace TorroVio.Stubs;

public static class ApiServer
{
    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
        using var listener = Start(prefix);
        Console.WriteLine("ApiServer listening on " + prefix);
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string prefix)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix.EndsWith('/') ? prefix : prefix + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { break; }
                _ = Task.Run(() => Handle(ctx, data));
            }
        });
        return listener;
    }

    private static void Handle(HttpListenerContext ctx, JsonNode data)
    {
        var req = ctx.Request;
        var query = req.QueryString;
        var type = "application/json; charset=utf-8";
        byte[] body;
        switch (req.Url!.AbsolutePath)
        {
            case "/api/clientCheck":
                body = Json(SignIn(data, query["user"] ?? "", query["passwd"] ?? ""));
                break;
            case "/client/areas":
                var areas = query["type"] == "3" ? data["dynamic"] : data["accounts"]?[query["user"] ?? ""]?["static"];
                body = Json(new JsonObject { ["code"] = 1, ["data"] = areas?.DeepClone() ?? new JsonArray() });
                break;
            case "/qqip/index.php":
                var ip = req.RemoteEndPoint.Address.ToString();
                body = Json(new JsonObject { ["ip"] = ip, ["addr"] = data["places"]?[ip]?.GetValue<string>() ?? "未知" });
                break;
            case "/adv.json":
                var imgUrl = req.Url.GetLeftPart(UriPartial.Authority) + "/banner.png";
                body = Json(new JsonArray(new JsonObject { ["imgUrl"] = imgUrl, ["clickUrl"] = data["clickUrl"]?.DeepClone() }));
                break;
            case "/banner.png":
                body = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "banner.png"));
                type = "image/png";
                break;
            case "/client/win.txt":
                body = Encoding.UTF8.GetBytes("v=" + data["version"]);
                type = "text/plain; charset=utf-8";
                break;
            default:
                ctx.Response.StatusCode = 404;
                body = [];
                break;
        }
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }

    private static JsonObject SignIn(JsonNode data, string user, string password)
    {
        var account = data["accounts"]?[user];
        if (account == null || account["password"]?.GetValue<string>() != password)
            return new JsonObject { ["code"] = 0, ["msg"] = "账号或密码错误" };
        return new JsonObject
        {
            ["code"] = 1,
            ["msg"] = "登录成功",
            ["data"] = new JsonObject
            {
                ["username"] = user,
                ["connect_num"] = account["connect_num"]?.DeepClone(),
                ["expire_time"] = account["expire_time"]?.DeepClone()
            }
        };
    }

    private static byte[] Json(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString());
}
