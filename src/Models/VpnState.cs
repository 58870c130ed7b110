/*
 * Enumerates five VPN states; Stopped is zero, so it is the default value.
 */
namespace DalroTo.Models;

public enum VpnState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Error
}
