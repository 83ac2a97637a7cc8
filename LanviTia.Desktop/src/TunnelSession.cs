/*
 * Adapts WindowsTunnelController to ITunnelSession by forwarding every call with its lease and
 * cancellation token unchanged; only RenewAsync awaits the controller instead of returning its
 * task directly.
 */
using LanviTia.Core;

namespace LanviTia.Desktop;

internal sealed class TunnelSession(WindowsTunnelController controller) : ITunnelSession
{
    public Task StartAsync(ServiceReadyLease lease, CancellationToken ct) =>
        controller.StartAsync(lease, ct);
    public Task<WindowsTunnelStatus> StatusAsync(CancellationToken ct) => controller.StatusAsync(ct);
    public Task<bool> ProbeAsync(CancellationToken ct) => controller.ProbeAsync(ct);
    public async Task RenewAsync(ServiceReadyLease lease, CancellationToken ct) =>
        await controller.RenewAsync(lease, ct);
    public Task StopAsync(CancellationToken ct) => controller.StopAsync(ct);
    public ValueTask DisposeAsync() => controller.DisposeAsync();
}
