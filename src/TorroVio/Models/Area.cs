/*
 * Describes the JSON of an area-list reply and of each area entry, with JsonPropertyName binding
 * the lowercase keys. Status and Hybrid are typed as object so they accept numbers, booleans or
 * strings, and the computed properties read them by their string form.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TorroVio.Models;

public class AreaResponse
{
    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    [JsonPropertyName("data")]
    public object? Data { get; set; }
}

public class Area
{
    [JsonPropertyName("pname")]
    public string? Pname { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("address")]
    public string? Address { get; set; }

    [JsonPropertyName("status")]
    public object? Status { get; set; }

    [JsonPropertyName("hybrid")]
    public object? Hybrid { get; set; }

    [JsonPropertyName("ping")]
    public int Ping { get; set; }

    /// <summary>
    /// Only the string forms "1", "true" and "True" count as active; null or any other value is
    /// inactive.
    /// </summary>
    public bool IsActive => Status?.ToString() is "1" or "true" or "True";

    public bool IsHybrid => Hybrid?.ToString() is "1" or "true" or "True";

    /// <summary>
    /// Replaces several fixed Chinese terms, then turns one trailing digit into a letter counted
    /// from A: "X1" becomes "XA" and "X3" becomes "XC", while a trailing 0 becomes '@' because the
    /// result is 'A' + 0 - 1.
    /// </summary>
    public string DisplayName => Regex.Replace((Name ?? "")
        .Replace("混合", "随机")
        .Replace("大宽带", "自营")
        .Replace("大带宽", "自营")
        .Replace("大宽度", "自营"),
        @"(\d)$",
        m => ((char)('A' + int.Parse(m.Value) - 1)).ToString());
}
