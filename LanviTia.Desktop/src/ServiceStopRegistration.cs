using LanviTia.WindowsService;

namespace LanviTia.Desktop;

/// <summary>
/// Cancels the broker's session when the service signals its stop event for this id
/// (StopSignal, Global\LanviTia.Service.Stop.&lt;id&gt;). Opening it requires SYSTEM, so a failure
/// throws before any session starts.
/// </summary>
internal sealed class ServiceStopRegistration : IDisposable
{
    private readonly StopSignal signal;
    private readonly RegisteredWaitHandle wait;

    internal ServiceStopRegistration(string id, CancellationTokenSource cancellation)
    {
        signal = StopSignal.Open(id);
        try
        {
            // The source may already be disposed when a late signal arrives; that is ignored.
            wait = ThreadPool.RegisterWaitForSingleObject(signal, (_, _) =>
            {
                try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
            }, null, Timeout.Infinite, true);
        }
        catch { signal.Dispose(); throw; }
    }

    public void Dispose()
    {
        wait.Unregister(null);
        signal.Dispose();
    }
}
