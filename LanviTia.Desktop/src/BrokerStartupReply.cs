namespace LanviTia.Desktop;
using System.IO;
using System.Text.Json;
using LanviTia.Core;

/// <summary>Delivers the single request-correlated startup response owned by preparation or the helper.</summary>
internal sealed class BrokerStartupReply(Stream channel, CancellationToken cancellation)
{
    bool attempted;

    internal Task SendAsync(string line)
    {
        // A second send is a logic error. Each request gets at most one frame.
        if (attempted) throw new InvalidOperationException();
        // This is set before writing, so a partial or failed write still counts as answered. The
        // catch in RunAsync then never adds a second, truncated frame.
        attempted = true;
        return PipeIdentity.SendAsync(channel, System.Text.Encoding.UTF8.GetBytes(line), cancellation);
    }

    internal static async Task RunAsync(Stream channel, string firstRequest, Func<BrokerStartupReply, Task> operation, CancellationToken ct)
    {
        var id = WindowsTunnelBroker.ExtractRequestId(firstRequest);
        // Without a usable id or a live session, nothing is sent, because an error frame could not
        // be bound to the request.
        if (id == null || ct.IsCancellationRequested)
            return;
        var reply = new BrokerStartupReply(channel, ct);
        try
        {
            ct.ThrowIfCancellationRequested();
            await operation(reply).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Client disconnected; no reply is sent.
        }
        catch (Exception ex)
        {
            // If this owner already answered, the client keeps that connected
            // result. Otherwise bind the failure to this exact startup request.
            if (!reply.attempted && !ct.IsCancellationRequested)
            {
                try { await reply.SendAsync(JsonSerializer.Serialize(new { id, ok = false, error = WindowsTunnelBroker.SafeBrokerError(ex) })).ConfigureAwait(false); }
                catch { /* the channel is gone; nothing more can be reported */ }
            }
        }
    }
}
