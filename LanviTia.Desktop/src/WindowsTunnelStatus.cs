namespace LanviTia.Desktop;

/// <summary>
/// The broker's status object: route state, the latest handshake in Unix seconds and the byte
/// counters.
/// </summary>
public sealed record WindowsTunnelStatus(bool Active, bool RouteReady, ulong LatestHandshakeSec, ulong TxBytes, ulong RxBytes);

/// <summary>
/// One monitor reading: a proven connection, a lost one still inside its recovery window, and a
/// lease refresh waiting to be retried.
/// </summary>
internal sealed record TunnelObservation(bool Connected, bool Recovering, bool AccessRetry);

/// <summary>
/// The controller tells requests apart by these values (==), so each is distinct. Config covers
/// the broker's network preparation and the helper start. Config plus HelperExit plus the 10 s
/// kill wait stays well inside the 180 s that ServiceHost.OnStop gives a broker to end.
/// </summary>
internal static class TunnelTimeouts
{
    internal static readonly TimeSpan Ordinary = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan Config = TimeSpan.FromSeconds(90);
    internal static readonly TimeSpan Stop = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan HelperExit = TimeSpan.FromSeconds(20);
}
