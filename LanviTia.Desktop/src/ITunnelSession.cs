/*
 * Asynchronous tunnel session contract where start and renew take a service-ready lease, status
 * and probe query the tunnel, and stop ends it.
 */
using System.Threading;
using System.Threading.Tasks;
using LanviTia.Core;

namespace LanviTia.Desktop;

internal interface ITunnelSession : System.IAsyncDisposable {
  Task StartAsync(ServiceReadyLease lease, CancellationToken ct);
  Task<WindowsTunnelStatus> StatusAsync(CancellationToken ct);
  Task<bool> ProbeAsync(CancellationToken ct);
  Task RenewAsync(ServiceReadyLease lease, CancellationToken ct);
  Task StopAsync(CancellationToken ct);
}
