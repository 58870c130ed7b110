namespace DalroTo.Services;

/// <summary>
/// The local listener ports a running client session uses on the host.
/// </summary>
public static class DesktopProxy
{
    /// <summary>
    /// Fixed ports; another process already listening on one would clash with the session.
    /// </summary>
    public const int SocksPort = 20808;
    public const int HttpPort = 20809;
    public const int MetricsPort = 20886;
}
