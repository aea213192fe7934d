/*
 * States of the VPN link, as reported through VpnService.StatusChanged.
 */
namespace TorroVio.Services;

public enum VpnStatus
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Error
}
