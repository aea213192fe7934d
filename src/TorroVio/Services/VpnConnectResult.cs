/*
 * Init-only outcome of a VPN connect attempt, with message and error code.
 */
namespace TorroVio.Services;

public class VpnConnectResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public int ErrorCode { get; init; }
}
