/*
 * Exercises TunnelMonitor against simulated time and a fake tunnel session, reporting each
 * expectation through the check callback as a pass flag and a description. Each Scenario builds a
 * lease and a grant whose refresh calls are counted and timestamped. It then runs the monitor with
 * a delay function that only advances a virtual millisecond counter, so long outages finish at
 * once. The Fake session lets single checks change path probes, handshakes, route readiness and
 * renewal behaviour. A separate group drives the real ServiceClient through a canned HTTP handler
 * to compare its error parsing with TunnelMonitor.Transient.
 */
using LanviTia.Core;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace LanviTia.Desktop;

internal static class TunnelMonitorChecks
{
    internal static async Task RunAsync(Action<bool, string> check)
    {
        // A 14400-second lease and 90000 ms of virtual monitoring. The first refresh fails with a
        // network error and later ones return the original lease, so no renewal should happen.
        var recovery = new Scenario(14400, 90000);
        recovery.Refresh = (_, _) => recovery.Calls == 1
            ? Task.FromException<ServiceReadyLease?>(new ServiceException("network_error"))
            : Task.FromResult<ServiceReadyLease?>(recovery.Lease);
        await recovery.Run();
        check(recovery.Calls >= 2
            && recovery.Observed.Any(o => o.Connected && o.AccessRetry)
            && recovery.Observed.Last().Connected
            && !recovery.Observed.Last().AccessRetry
            && recovery.Client.Renewals == 0,
            "temporary control outage preserves healthy tunnel, retries, and recovers without extending lease");
        // CallTimes holds the virtual Ticks at each refresh, so this requires at least 5000 ms of
        // simulated delay between the first and second refresh.
        check(recovery.CallTimes[1] - recovery.CallTimes[0] >= 5000,
            "control retry is delayed, not a request loop");
        // Each tuple pairs an HTTP status and error code with the expected Transient result; 503
        // appears with both a transient and a non-transient code, so classification cannot rest on
        // status alone.
        foreach (var (status, code, transient) in new[] {
            (503, "service_error", true),
            (502, "internal_error", true),
            (429, "rate_limited", true),
            (403, "service_error", false),
            (401, "busy", false),
            (503, "forbidden", false),
            (400, "internal_error", false),
            (302, "service_error", false)
        })
        {
            using var api = new ServiceClient("https://example.invalid",
                new ReplyHandler(status, code));
            ServiceException? failure = null;
            try { await api.MeAsync(new string('A', 43)); }
            catch (ServiceException exception) { failure = exception; }
            // If MeAsync succeeds, failure stays null and the check reports false instead of
            // throwing.
            check(failure?.HttpStatus == status && TunnelMonitor.Transient(failure) == transient,
                "real HTTP parser and retry classification agree for " + status + "/" + code);
        }
        // The third argument makes the response's RequestMessage name another host, as after a
        // redirect; the client must reject it as invalid_response.
        using (var api = new ServiceClient("https://example.invalid",
            new ReplyHandler(503, "service_error", true)))
        {
            try
            {
                await api.MeAsync(new string('A', 43));
                // Reaching this line means the redirected response was accepted; this plain
                // Exception is not caught and aborts RunAsync.
                throw new Exception("Unexpected origin accepted");
            }
            catch (ServiceException exception)
            {
                check(exception.Code == "invalid_response" && !TunnelMonitor.Transient(exception),
                    "origin mismatch is terminal, not transient network failure");
            }
        }
        // A null first refresh result stands for a pending node acknowledgement; the check then
        // expects a retry, no renewal and a deadline still under the original four hours.
        var pending = new Scenario(14400, 90000);
        pending.Refresh = (_, _) => pending.Calls == 1
            ? Task.FromResult<ServiceReadyLease?>(null)
            : Task.FromResult<ServiceReadyLease?>(pending.Lease);
        await pending.Run();
        check(pending.Calls >= 2 && pending.Client.Renewals == 0 && pending.Active.Remaining() < TimeSpan.FromHours(4),
            "pending node ACK keeps original deadline and retries without revoking or extending it");
        var confirmation = new Scenario(14400, 90000);
        confirmation.Refresh = (_, _) => confirmation.Calls == 1
            ? Task.FromException<ServiceReadyLease?>(new ServiceException("node_confirmation_timeout"))
            : Task.FromResult<ServiceReadyLease?>(confirmation.Lease);
        await confirmation.Run();
        check(confirmation.Calls >= 2 && confirmation.Observed.Last().Connected,
            "temporary node ACK timeout can recover under accepted lease");
        // Each code must end the monitor with that same code after exactly one refresh.
        foreach (string code in new[] { "access_revoked", "unauthorized", "forbidden", "invalid_response", "profile_binding_mismatch" })
        {
            var denied = new Scenario(14400, 90000);
            denied.Refresh = (_, _) => Task.FromException<ServiceReadyLease?>(new ServiceException(code));
            await Expect(denied, code);
            check(denied.Calls == 1, "authoritative failure is not retried: " + code);
        }
        var revokedAfterRetry = new Scenario(14400, 90000);
        // The grant increments Calls before Refresh runs, so the first call sees 1 and fails
        // transiently while the second sees 2 and is revoked.
        revokedAfterRetry.Refresh = (_, _) => Task.FromException<ServiceReadyLease?>(new ServiceException(
            revokedAfterRetry.Calls == 1 ? "network_error" : "access_revoked"));
        await Expect(revokedAfterRetry, "access_revoked");
        check(revokedAfterRetry.Calls == 2, "authoritative revocation terminates after temporary outage");
        // A 90-second lease with 180000 ms of run time and a refresh that always fails
        // transiently; the monitor must stop with lease_expired by the 90000 ms mark.
        var expired = new Scenario(90, 180000);
        expired.Refresh = (_, _) => Task.FromException<ServiceReadyLease?>(new ServiceException("network_error"));
        await Expect(expired, "lease_expired");
        check(expired.Ticks <= 90000 && expired.Client.Renewals == 0,
            "persistent API outage cannot outlive accepted lease");
        // Zip pairs each refresh time with the next to give every gap; with fewer than two calls
        // the sequence is empty and All returns true.
        check(expired.CallTimes.Zip(expired.CallTimes.Skip(1), (a, b) => b - a).All(v => v >= 5000),
            "repeated outages use bounded backoff");
        var shortened = new Scenario(14400, 90000);
        // Every refresh returns a lease ending one second after the current virtual time, which
        // must cut the deadline short well before 40000 ms.
        shortened.Refresh = (_, _) => Task.FromResult<ServiceReadyLease?>(shortened.NewLease(shortened.Now.AddSeconds(1)));
        await Expect(shortened, "lease_expired");
        check(shortened.Ticks < 40000 && shortened.Client.Renewals == 0,
            "shortened server lease immediately shortens monitoring deadline");
        var slow = new Scenario(14400, 90000);
        // RunContinuationsAsynchronously stops SetResult below from running the monitor's
        // continuations inline on this thread.
        var waiting = new TaskCompletionSource<ServiceReadyLease?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        bool refreshCancelled = false;
        // The refresh never completes on its own; the token registration records whether the
        // monitor cancels the pending request when it stops.
        slow.Refresh = (_, token) =>
        {
            token.Register(() => refreshCancelled = true);
            return waiting.Task;
        };
        await slow.Run();
        check(slow.Calls == 1 && slow.Client.StatusCalls >= 20 && refreshCancelled,
            "slow control request does not stall path monitoring, overlap requests, or survive stop");
        int observations = slow.Observed.Count;
        // Completes the refresh after Run has returned; the two yields give any continuation a
        // chance to run before observations and renewals are compared.
        waiting.SetResult(slow.NewLease(slow.Now.AddHours(6)));
        await Task.Yield();
        await Task.Yield();
        check(slow.Observed.Count == observations && slow.Client.Renewals == 0,
            "late success after monitor stop cannot renew or revive tunnel");
        var cancel = new Scenario(14400, 90000);
        var delayed = new TaskCompletionSource<ServiceReadyLease?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        cancel.Refresh = (_, _) => delayed.Task;
        // OnDelay runs after each simulated delay; from 39000 ms it cancels the token, so the
        // delay's second ThrowIfCancellationRequested raises OperationCanceledException.
        cancel.OnDelay = () => { if (cancel.Ticks >= 39000) cancel.Cancel.Cancel(); };
        try
        {
            await cancel.Run();
            // A normal return despite cancellation reaches this uncaught exception and ends
            // RunAsync.
            throw new Exception("Cancelled monitor completed");
        }
        catch (OperationCanceledException) { check(true, "user stop during delayed refresh remains cancellation"); }
        delayed.SetResult(cancel.Lease);
        await Task.Yield();
        check(cancel.Client.Renewals == 0, "cancelled refresh result cannot trigger renewal");
        // A 1800-second lease with a refresh offering two hours; the check expects one renewal
        // attempt, which fails with network_error and must end the monitor.
        var failedRenew = new Scenario(1800, 90000);
        failedRenew.Refresh = (_, _) => Task.FromResult<ServiceReadyLease?>(
            failedRenew.NewLease(failedRenew.Now.AddHours(2)));
        failedRenew.Client.RenewError = new ServiceException("network_error");
        await Expect(failedRenew, "network_error");
        check(failedRenew.Calls == 1 && failedRenew.Client.Renewals == 1,
            "failed broker renewal is terminal, not a control-plane retry");
        // A 35-second lease whose renewal never completes; the real Stopwatch and WaitAsync bound
        // wall time, so lease_expired must arrive within four seconds with the old deadline kept.
        var blockedRenew = new Scenario(35, 90000);
        blockedRenew.Refresh = (_, _) => Task.FromResult<ServiceReadyLease?>(
            blockedRenew.NewLease(blockedRenew.Now.AddHours(2)));
        blockedRenew.Client.BlockRenew = true;
        var expiryCheck = Stopwatch.StartNew();
        await Expect(blockedRenew, "lease_expired").WaitAsync(TimeSpan.FromSeconds(5));
        check(expiryCheck.Elapsed < TimeSpan.FromSeconds(4)
            && blockedRenew.Active.Remaining() <= TimeSpan.FromSeconds(2),
            "blocked helper renewal remains bounded by old deadline and cannot accept new expiry");
        var mismatch = new Scenario(1800, 90000);
        // The refreshed lease carries a different PrivateKeyHex from the one the grant started
        // with, which must be rejected before RenewAsync is called.
        mismatch.Refresh = (_, _) => Task.FromResult<ServiceReadyLease?>(
            mismatch.NewLease(mismatch.Now.AddHours(2)) with { PrivateKeyHex = new string('f', 64) });
        await Expect(mismatch, "profile_binding_mismatch");
        check(mismatch.Client.Renewals == 0, "identity mismatch rejected before privileged helper renewal");
        var changedNetwork = new Scenario(14400, 120000);
        // Path probes succeed only before 15000 ms and from 76000 ms on, an outage of 61000 ms.
        changedNetwork.Client.Path = () => changedNetwork.Ticks < 15000 || changedNetwork.Ticks >= 76000;
        await changedNetwork.Run();
        check(changedNetwork.Observed.Any(o => o.Recovering)
            && changedNetwork.Observed.Last().Connected,
            "temporary path outage longer than old 45-second limit recovers on same tunnel");
        var lost = new Scenario(14400, 180000);
        // Probes fail from 15000 ms onward; connection_lost must come by 108000 ms.
        lost.Client.Path = () => lost.Ticks < 15000;
        await Expect(lost, "connection_lost");
        check(lost.Ticks <= 108000, "persistent established path loss has bounded recovery");
        var initial = new Scenario(14400, 90000);
        // No probe ever succeeds, so the first connection must time out at exactly 45000 ms of
        // virtual time.
        initial.Client.Path = () => false;
        await Expect(initial, "connection_timeout");
        check(initial.Ticks == 45000, "first connection proof remains bounded to 45 seconds");
        var brokenIpc = new Scenario(14400, 90000);
        // The probe throws instead of returning false; the monitor must surface that error after a
        // single probe.
        brokenIpc.Client.ProbeError = new ServiceException("runtime_protocol_error");
        await Expect(brokenIpc, "runtime_protocol_error");
        check(brokenIpc.Client.Probes == 1,
            "broken IPC is not retried as a negative path probe");
        var routeLost = new Scenario(14400, 90000);
        // Status reports the route as not ready, which must fail the tunnel before any probe.
        routeLost.Client.RouteReady = false;
        await Expect(routeLost, "tunnel_failed");
        check(routeLost.Client.Probes == 0, "route loss fails before network probe");
        var stale = new Scenario(14400, 360000);
        // The handshake stays fixed at the run's start while probes keep succeeding;
        // connection_lost must come between 270000 and 276000 ms.
        ulong firstHandshake = (ulong)stale.Now.ToUnixTimeSeconds();
        stale.Client.Handshake = () => firstHandshake;
        await Expect(stale, "connection_lost");
        check(stale.Ticks >= 270000 && stale.Ticks <= 276000,
            "successful path probes cannot hide a persistently stale handshake");
        var rekey = new Scenario(14400, 300000);
        ulong initialHandshake = (ulong)rekey.Now.ToUnixTimeSeconds();
        // The handshake is stale until 220000 ms and then follows the virtual clock, so the
        // monitor must recover to connected before the 300000 ms end.
        rekey.Client.Handshake = () => rekey.Ticks >= 220000
            ? (ulong)rekey.Now.ToUnixTimeSeconds() : initialHandshake;
        await rekey.Run();
        check(rekey.Observed.Any(o => o.Recovering) && rekey.Observed.Last().Connected,
            "fresh handshake restores established tunnel within bounded recovery period");
        var futureHandshake = new Scenario(14400, 90000);
        // A handshake one minute ahead of virtual time must not count as proof of connection.
        futureHandshake.Client.Handshake = () => (ulong)futureHandshake.Now.AddMinutes(1).ToUnixTimeSeconds();
        await Expect(futureHandshake, "connection_timeout");
        check(!futureHandshake.Observed.Any(o => o.Connected), "future handshake cannot prove a connection");
        // Example: at wall time accepted+1s with 9000 ms of monotonic time elapsed, the wall clock
        // leaves 9 s and the monotonic clock 1 s, so 1 s remains. At accepted+10s the wall clock
        // leaves zero.
        var accepted = DateTimeOffset.UtcNow;
        var deadline = new ServiceLeaseDeadline(accepted.AddSeconds(10), accepted, 0);
        check(deadline.Remaining(accepted.AddSeconds(1), 9000) <= TimeSpan.FromSeconds(1)
            && deadline.Remaining(accepted.AddSeconds(10), 1000) == TimeSpan.Zero,
            "I/O cancellation uses the earlier wall or monotonic lease deadline");

        // Runs the scenario and requires a ServiceException with the given code; a normal return
        // throws a plain Exception that escapes and aborts RunAsync, while a different code is
        // reported as a failed check.
        async Task Expect(Scenario scenario, string code)
        {
            try { await scenario.Run(); throw new Exception("Expected monitor failure: " + code); }
            catch (ServiceException exception) { check(exception.Code == code, "monitor terminal result: " + code); }
        }
    }
    /// <summary>
    /// Answers every request with the given status and a JSON body whose error field is the code;
    /// with redirected set, RequestMessage names another host.
    /// </summary>
    private sealed class ReplyHandler(int status, string code, bool redirected = false) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage((HttpStatusCode)status)
            {
                RequestMessage = redirected
                    ? new HttpRequestMessage(HttpMethod.Get, "https://elsewhere.invalid/v1/me") : request,
                Content = new StringContent("{\"error\":\"" + code + "\"}",
                    Encoding.UTF8, "application/json")
            });
    }
    /// <summary>
    /// Shares virtual time and lease objects between the monitor and the Fake session; Ticks is the
    /// millisecond offset from a fixed start that Now and every fake delay use.
    /// </summary>
    private sealed class Scenario
    {
        private readonly long end;
        private readonly DateTimeOffset start = new(2035, 1, 1, 0, 0, 0, TimeSpan.Zero);
        internal long Ticks;
        internal int Calls;
        internal readonly List<long> CallTimes = [];
        internal readonly List<TunnelObservation> Observed = [];
        internal Action? OnDelay;
        /// <summary>
        /// The grant's callback reads this field on each call, so checks can replace it after the
        /// Scenario is built.
        /// </summary>
        internal Func<bool, CancellationToken, Task<ServiceReadyLease?>> Refresh = null!;
        internal readonly CancellationTokenSource Cancel = new();
        internal Fake Client = null!;
        internal ServiceReadyLease Lease;
        internal ServiceVpnGrant Grant;
        internal ActiveServiceLease Active;
        internal DateTimeOffset Now => start.AddMilliseconds(Ticks);
        internal Scenario(int seconds = 14400, long end = 90000)
        {
            this.end = end;
            var expires = start.AddSeconds(seconds);
            var profile = new ServiceConnectionProfile("amneziawg31", "192.0.2.1:51820",
                new string('a', 64), new string('b', 64),
                "10.0.0.2/32", ["1.1.1.1"], ["0.0.0.0/0"], "block", 1372,
                new string('c', 64), expires);
            Lease = new ServiceReadyLease("synthetic", new string('d', 64), profile, expires);
            Refresh = (_, _) => Task.FromResult<ServiceReadyLease?>(Lease);
            // Counts and timestamps each refresh before delegating to whatever Refresh holds at
            // that moment.
            Grant = new ServiceVpnGrant(Lease, (renew, ct) =>
            {
                Calls++;
                CallTimes.Add(Ticks);
                return Refresh(renew, ct);
            });
            // Active reads the same virtual clock for wall time and monotonic milliseconds, so the
            // two never drift apart here.
            Active = new ActiveServiceLease(Grant, () => Now, () => Ticks);
            Client = new Fake(this);
        }
        /// <summary>
        /// Copies the lease with a new expiry on both the lease and its profile, keeping every
        /// other field.
        /// </summary>
        internal ServiceReadyLease NewLease(DateTimeOffset expires) =>
            Lease with { ExpiresAt = expires, Profile = Lease.Profile with { ExpiresAt = expires } };
        internal async Task Run()
        {
            // The delay advances Ticks instead of waiting and yields so other continuations can
            // run; the token is checked before and after, so a cancel raised by OnDelay takes
            // effect in the same delay. The monitor runs while Ticks is below end.
            await new TunnelMonitor(() => Now, () => Ticks, async (duration, ct) =>
            {
                ct.ThrowIfCancellationRequested();
                Ticks += (long)duration.TotalMilliseconds;
                OnDelay?.Invoke();
                await Task.Yield();
                ct.ThrowIfCancellationRequested();
            }).RunAsync(Client, Grant, Active, start.ToUnixTimeSeconds(), () => Ticks < end, Observed.Add, Cancel.Token);
        }
    }
    /// <summary>
    /// Scripted ITunnelSession whose counters record status, probe and renewal calls; by default
    /// the path is up and the handshake equals the current virtual time.
    /// </summary>
    private sealed class Fake(Scenario scenario) : ITunnelSession
    {
        internal int StatusCalls, Probes, Renewals;
        internal bool RouteReady = true, BlockRenew;
        internal Func<bool> Path = () => true;
        internal Func<ulong> Handshake = () => (ulong)scenario.Now.ToUnixTimeSeconds();
        internal Exception? RenewError, ProbeError;
        public Task StartAsync(ServiceReadyLease lease, CancellationToken ct) => Task.CompletedTask;
        /// <summary>
        /// Each status call reports a running tunnel with the current RouteReady flag and Handshake
        /// result.
        /// </summary>
        public Task<WindowsTunnelStatus> StatusAsync(CancellationToken ct)
        { StatusCalls++; return Task.FromResult(new WindowsTunnelStatus(true, RouteReady, Handshake(), 1, 1)); }
        public Task<bool> ProbeAsync(CancellationToken ct)
        {
            Probes++;
            return ProbeError is null ? Task.FromResult(Path()) : Task.FromException<bool>(ProbeError);
        }
        public Task RenewAsync(ServiceReadyLease lease, CancellationToken ct)
        {
            Renewals++;
            // A blocked renewal returns a task whose source is never completed, so it never
            // finishes.
            return BlockRenew ? new TaskCompletionSource().Task
                : RenewError is null ? Task.CompletedTask : Task.FromException(RenewError);
        }
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
