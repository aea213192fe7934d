/*
 * Shapes of the sign-in reply, read with System.Text.Json using attribute-mapped keys. Success
 * means code 1; any other code, 0 included, is failure. The Display properties turn a missing
 * username or expiry into an empty string.
 */
using System.Text.Json.Serialization;

namespace TorroVio.Models;

public class LoginResponse
{
    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    [JsonPropertyName("data")]
    public UserInfo? Data { get; set; }

    public bool IsSuccess => Code == 1;

    public string? ErrorMessage => Msg;
}

public class UserInfo
{
    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("connect_num")]
    public int ConnectNum { get; set; }

    [JsonPropertyName("expire_time")]
    public string? ExpireTime { get; set; }

    public string DisplayUsername => Username ?? "";

    public string DisplayConnectNum => ConnectNum.ToString();

    public string DisplayExpireTime => ExpireTime ?? "";
}
