/*
 * Watches a running tunnel session until the caller's current() check turns false, the token is
 * cancelled, or a failure is thrown as a ServiceException. Each pass of RunAsync collects any
 * finished background lease refresh, starts a new refresh when one is due, and polls tunnel
 * status, probing the path at most every 15 seconds. From the handshake time and the probe it
 * decides whether the link is stable and reports the result through observe. Every awaited call is
 * bounded by a deadline set to the lease's remaining time, so a lapsing lease surfaces as
 * "lease_expired".
 */
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading;
using LanviTia.Core;

namespace LanviTia.Desktop;

/// <summary>
/// The wall clock, millisecond tick counter and delay can be supplied through the constructor; the
/// defaults are DateTimeOffset.UtcNow, Environment.TickCount64 and Task.Delay.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
internal sealed class TunnelMonitor(
    Func<DateTimeOffset>? utcNow = null,
    Func<long>? elapsed = null,
    Func<TimeSpan, CancellationToken, Task>? delay = null
)
{
    private readonly Func<DateTimeOffset> now = utcNow ?? (() => DateTimeOffset.UtcNow);
    private readonly Func<long> ticks = elapsed ?? (() => Environment.TickCount64);
    private readonly Func<TimeSpan, CancellationToken, Task> wait = delay ?? Task.Delay;

    /// <summary>
    /// With no HTTP status, only "network_error" and "node_confirmation_timeout" count as
    /// retryable; with a status, both the code and one of 408, 429, 500, 502, 503 or 504 must
    /// match, so "busy" with a 400 is not transient.
    /// </summary>
    internal static bool Transient(Exception error)
    {
        return error is ServiceException { HttpStatus: null }
            ? error is ServiceException { Code: "network_error" or "node_confirmation_timeout" }
            : error is ServiceException { Code: "service_error" or "internal_error" or "busy" or "rate_limited" }
              && error is ServiceException { HttpStatus: 408 or 429 or 500 or 502 or 503 or 504 };
    }

    internal async Task RunAsync(
        ITunnelSession client,
        ServiceVpnGrant grant,
        ActiveServiceLease active,
        long began,
        Func<bool> current,
        Action<TunnelObservation> observe,
        CancellationToken ct
    )
    {
        // Cancelled in finally, which also stops any refresh still running in the background.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        void Alive()
        {
            if (!active.Valid())
                throw new ServiceException("lease_expired");
        }
        // Checks the lease first, then returns a token that fires when the lease's remaining time
        // runs out or when the run stops; callers must dispose it.
        CancellationTokenSource Deadline()
        {
            Alive();
            var value = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            value.CancelAfter(active.Remaining());
            return value;
        }
        async Task<ServiceReadyLease> Refresh(bool renew)
        {
            using var deadline = Deadline();
            try
            {
                return await grant.RefreshAsync(renew, deadline.Token).WaitAsync(deadline.Token);
            }
            catch (OperationCanceledException) when (!stop.IsCancellationRequested)
            {
                throw new ServiceException("lease_expired");
            }
        }
        Task<ServiceReadyLease>? refresh = null;
        var path = false;
        var everConnected = false;
        var retry = false;
        var failures = 0;
        // Refresh is first due 30 seconds after start; the first probe is due at once, and the
        // unproven timer runs from start.
        var nextRefresh = ticks() + 30000;
        var nextProbe = ticks();
        long? unprovenSince = ticks();
        // Tracks the expiry last handed to the client, so RenewAsync is called only when a refresh
        // actually extends it.
        var runtimeExpiry = grant.Initial.ExpiresAt;
        try
        {
            while (current())
            {
                ct.ThrowIfCancellationRequested();
                Alive();
                if (refresh is { IsCompleted: true })
                {
                    var completed = refresh;
                    refresh = null;
                    ServiceReadyLease? value = null;
                    var transient = false;
                    try
                    {
                        value = await completed;
                    }
                    catch (Exception error) when (!ct.IsCancellationRequested && Transient(error))
                    {
                        transient = true;
                    }
                    ct.ThrowIfCancellationRequested();
                    if (!current())
                        return;
                    Alive();
                    if (transient || value == null)
                    {
                        retry = true;
                        failures = Math.Min(failures + 1, 4);
                        // Backoff doubles from 5 seconds and is capped at 30: failures 1, 2, 3 and
                        // 4 give 5000, 10000, 20000 and 30000 ms (40000 capped).
                        nextRefresh = ticks() + Math.Min(30000, 5000L << failures - 1);
                    }
                    else
                    {
                        active.Validate(value);
                        if (value.ExpiresAt > runtimeExpiry)
                        {
                            using var renewDeadline = Deadline();
                            await client.RenewAsync(value, renewDeadline.Token)
                                .WaitAsync(renewDeadline.Token);
                            ct.ThrowIfCancellationRequested();
                            if (!current())
                                return;
                            Alive();
                            runtimeExpiry = value.ExpiresAt;
                        }
                        active.Confirm(value);
                        retry = false;
                        failures = 0;
                        nextRefresh = ticks() + 30000;
                    }
                }
                // At most one refresh is in flight; it runs while status polling continues and is
                // collected on a later pass.
                if (refresh == null && ticks() >= nextRefresh)
                    refresh = Refresh(active.RenewalDue());
                using (var deadline = Deadline())
                {
                    var status = await client.StatusAsync(deadline.Token)
                        .WaitAsync(deadline.Token);
                    ct.ThrowIfCancellationRequested();
                    if (!current())
                        return;
                    Alive();
                    if (!status.Active || !status.RouteReady)
                        throw new ServiceException("tunnel_failed");
                    if (ticks() >= nextProbe)
                    {
                        path = await client.ProbeAsync(deadline.Token)
                            .WaitAsync(deadline.Token);
                        ct.ThrowIfCancellationRequested();
                        if (!current())
                            return;
                        Alive();
                        nextProbe = ticks() + 15000;
                    }
                    var nowSec = now().ToUnixTimeSeconds();
                    // Stable needs a nonzero handshake no earlier than 2 seconds before began, no
                    // more than 30 seconds in the future, at most 180 seconds old, plus a
                    // successful last probe.
                    var stable = status.LatestHandshakeSec > 0
                                 && status.LatestHandshakeSec
                                     >= (ulong)Math.Max(0, began - 2)
                                 && status.LatestHandshakeSec <= (ulong)(nowSec + 30)
                                 && nowSec - (long)status.LatestHandshakeSec <= 180
                                 && path;
                    if (stable)
                    {
                        unprovenSince = null;
                        everConnected = true;
                    }
                    else
                    {
                        unprovenSince ??= ticks();
                    }
                    // The second flag is set only when the tunnel was stable at some point but is
                    // not now.
                    observe(new TunnelObservation(stable, everConnected && !stable, retry));
                    // Example: never stable, the run fails with "connection_timeout" after 45000
                    // ms; once stable, losing stability for 90000 ms gives "connection_lost".
                    if (unprovenSince.HasValue
                        && ticks() - unprovenSince.Value
                            >= (everConnected ? 90000 : 45000))
                        throw new ServiceException(
                            everConnected ? "connection_lost" : "connection_timeout"
                        );
                }
                using (var deadline = Deadline())
                    await wait(TimeSpan.FromSeconds(3), deadline.Token)
                        .WaitAsync(deadline.Token);
            }
            ct.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ServiceException("lease_expired");
        }
        finally
        {
            stop.Cancel();
            if (refresh != null)
                _ = ObserveCompletion(refresh);
        }
    }

    private static async Task ObserveCompletion(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch { }
    }
}
