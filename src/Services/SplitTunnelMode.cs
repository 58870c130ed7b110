namespace DalroTo.Services;

/// <summary>
/// How per-app split tunnel applies the Apps list: bypass each listed application or
/// route only the listed applications through the VPN.
/// </summary>
public enum SplitTunnelMode
{
    /// <summary>
    /// Off is zero, so a default or missing value means no split tunneling.
    /// </summary>
    Off = 0,
    BypassSelected = 1,
    OnlySelected = 2,
}
