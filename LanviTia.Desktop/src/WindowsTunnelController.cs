/*
 * Runs a tunnel through a separate broker process, talking to it over a named pipe with JSON
 * requests, each of which gets one line back. StartAsync creates the pipe server and launches the
 * broker through either the service path or a legacy path, as chosen by the upgrade plan. It
 * checks that the connecting process is the launched child, then sends a config built from the
 * lease. StatusAsync, ProbeAsync, RenewAsync and StopAsync then reuse that pipe. A single-slot
 * semaphore ensures only one exchange is on the pipe at a time, channel failures tear the session
 * down through Close, and disposal cancels a shared lifecycle token.
 */
namespace LanviTia.Desktop;

using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using LanviTia.Core;
using LanviTia.WindowsService;

public sealed class WindowsTunnelController :IAsyncDisposable
{
    /// <summary>
    /// Kept so StartAsync can check the install and pass it to the broker launch on every start.
    /// </summary>
    private WindowsRuntimeFiles runtimeFiles;
    /// <summary>
    /// A null or empty list means no split tunnelling, so the driver check and the
    /// excluded_applications key are both skipped.
    /// </summary>
    private IReadOnlyList<string>? excludedApps;
    /// <summary>
    /// Non-null only between a successful connection and Close, and StartAsync treats non-null as
    /// already active.
    /// </summary>
    private NamedPipeServerStream? pipe;
    /// <summary>
    /// The launched broker process, released by Close unless the broker is retained.
    /// </summary>
    private ProcessIdentity? broker;
    /// <summary>
    /// Used as an async mutex, so pipe, broker and active are only read or changed while it is
    /// held.
    /// </summary>
    private readonly SemaphoreSlim gate;
    /// <summary>
    /// Cancelled once by DisposeAsync and linked into every wait, so pending pipe I/O aborts during
    /// disposal.
    /// </summary>
    private readonly CancellationTokenSource lifecycle;
    /// <summary>
    /// Set only after the broker accepts a config or renewal, and it is the baseline RenewAsync
    /// compares against.
    /// </summary>
    private ServiceReadyLease? active;

    public WindowsTunnelController(
        WindowsRuntimeFiles runtime,
        IReadOnlyList<string>? excludedApplications = null)
    {
        runtimeFiles = runtime;
        excludedApps = excludedApplications;
        gate = new SemaphoreSlim(1, 1);
        lifecycle = new CancellationTokenSource();
    }

    public async Task StartAsync(
        ServiceReadyLease lease,
        CancellationToken ct = default)
    {
        // Linking the lifecycle token means disposal also aborts a start that is waiting on the
        // gate, the launch or the connection.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            ct, lifecycle.Token);
        ct = linked.Token;
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (pipe != null)
            {
                throw new ServiceException("already_active");
            }

            // The split-tunnel driver is required only when at least one application is excluded.
            if ((excludedApps?.Count ?? 0) > 0
                && !WindowsRuntimeFiles.SplitTunnelReady())
            {
                throw new ServiceException("split_driver_unavailable");
            }

            runtimeFiles.RequireTrustedInstall();
            // The plan supplies the pipe name and decides between the service and legacy launch
            // paths.
            var plan = WindowsBrokerUpgrade.Plan(
                WindowsBrokerUpgrade.HasTrustedService);
            var name = plan.Pipe;
            // The current user's SID goes into the service pipe's security, and a missing SID
            // fails the start. The legacy pipe instead allows one instance restricted to the
            // current user, with 16 KiB buffers.
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var currentSid = identity.User?.Value
                ?? throw new ServiceException("service_identity_error");
            NamedPipeServerStream server = plan.Service
                ? NativePipe.CreateServer(
                    name, NativePipe.UserPipeSecurity(currentSid))
                : new NamedPipeServerStream(
                    name,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous,
                    16 * 1024,
                    16 * 1024);
            // Declared outside the try so the catch can dispose whatever child was launched before
            // the failure.
            ProcessIdentity? child = null;
            try
            {
                child = plan.Service
                    ? await WindowsServiceClient.LaunchAsync(runtimeFiles, name, ct)
                        .ConfigureAwait(false)
                    : await WindowsBrokerUpgrade.LaunchLegacyAsync(runtimeFiles, plan, ct)
                        .ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                using (var deadline = CancellationTokenSource
                    .CreateLinkedTokenSource(ct))
                {
                    // The broker gets 20 seconds to connect. The filter below turns only this
                    // deadline into broker_connect_timeout, while caller or lifecycle cancellation
                    // propagates as OperationCanceledException.
                    deadline.CancelAfter(TimeSpan.FromSeconds(20));
                    try
                    {
                        await server
                            .WaitForConnectionAsync(deadline.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                        when (!ct.IsCancellationRequested)
                    {
                        throw new ServiceException("broker_connect_timeout");
                    }
                    // The pipe client's process id must equal the launched child's, so another
                    // process connecting first, or a child that already exited, fails the start.
                    if (child.Exited
                        || NativePipe.ClientPid(server) != child.Pid)
                    {
                        throw new ServiceException("service_identity_error");
                    }
                    PipeIdentity.CheckExecutable(child.Pid);
                    // Assigned before the config request because Request reads pipe, and the catch
                    // below resets both on any failure.
                    pipe = server;
                    broker = child;
                    var profile = lease.Profile;
                    // The lease expiry must match the profile's and lie in the future but no more
                    // than 24 hours ahead. For example, a lease ending 25 hours from now is
                    // rejected as lease_expired.
                    if (lease.ExpiresAt != profile.ExpiresAt
                        || lease.ExpiresAt <= DateTimeOffset.UtcNow
                        || lease.ExpiresAt
                            > DateTimeOffset.UtcNow.AddHours(24))
                    {
                        throw new ServiceException("lease_expired");
                    }
                    // On failure, Request closes the pipe but keeps the broker because the config
                    // timeout is passed, and the catch below then disposes the child itself.
                    await Request(
                        ConfigPayload(lease, excludedApps ?? Array.Empty<string>()),
                        ct, TunnelTimeouts.Config)
                        .ConfigureAwait(false);
                    // Recorded only once the broker has acknowledged the config.
                    active = lease;
                }
            }
            catch
            {
                // Disposes the server on every failure path, including after Request has already
                // nulled pipe, then rethrows the original exception.
                server.Dispose();
                pipe = null;
                broker = null;
                child?.Dispose();
                throw;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Builds the config message from the lease's private key and the profile fields, and the
    /// excluded list is validated by the split-tunnel store first.
    /// </summary>
    internal static object ConfigPayload(
        ServiceReadyLease lease,
        IReadOnlyList<string> excluded)
    {
        var profile = lease.Profile;
        var apps = WindowsSplitTunnelStore.Validate(excluded);
        var payload = new Dictionary<string, object>
        {
            ["private_key"] = lease.PrivateKeyHex,
            ["public_key"] = profile.ServerPublicKey,
            ["header_protection_key"] =
                profile.HeaderProtectionKey,
            ["address"] = profile.Address,
            ["endpoint"] = profile.Endpoint,
            ["dns"] = profile.Dns,
            ["mtu"] = profile.Mtu,
            ["expires_at"] = profile.ExpiresAt
                .ToUniversalTime().ToString("O"),
        };
        // Omitted entirely when no applications are excluded, rather than sent as an empty array.
        if (apps.Length > 0)
        {
            payload["excluded_applications"] = apps;
        }
        // Each message gets a fresh 32-hex-digit id, which the reply must echo.
        return new
        {
            id = Guid.NewGuid().ToString("N"),
            op = "config",
            config = payload,
        };
    }

    public async Task<WindowsTunnelStatus> StatusAsync(
        CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Throws not_active when no pipe exists, and any failure here closes the session.
            return await Request(new
            {
                id = Guid.NewGuid().ToString("N"),
                op = "status",
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Asks the broker whether its path is healthy, with its own stricter reply check instead of
    /// ParseResponse.
    /// </summary>
    public async Task<bool> ProbeAsync(
        CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var channel = pipe ?? throw new ServiceException("not_active");
            var id = Guid.NewGuid().ToString("N");
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
                ct, lifecycle.Token);
            // The 20-second deadline is linked to both the caller and lifecycle tokens.
            deadline.CancelAfter(TimeSpan.FromSeconds(20));
            try
            {
                await PipeIdentity.SendAsync(channel, JsonSerializer.SerializeToUtf8Bytes(
                    new { id, op = "probe" }), deadline.Token)
                    .ConfigureAwait(false);
                var response = await PipeIdentity
                    .ReadLineAsync(channel, 4096, deadline.Token)
                    .ConfigureAwait(false)
                    ?? throw new ServiceException("runtime_channel_closed");
                using var document = JsonDocument.Parse(response);
                var root = document.RootElement;
                // The reply must have exactly the keys id, ok and path_ok, an echoed id, ok equal
                // to true and a boolean path_ok. For example, {"id":X,"ok":true,"path_ok":false}
                // returns false, while adding a fourth key or sending ok:false becomes
                // runtime_protocol_error.
                if (root.ValueKind != JsonValueKind.Object
                    || root.EnumerateObject().Count() != 3
                    || !root.EnumerateObject().Select(x => x.Name)
                        .ToHashSet().SetEquals(["id", "ok", "path_ok"])
                    || root.GetProperty("id").GetString() != id
                    || root.GetProperty("ok").ValueKind != JsonValueKind.True
                    || root.GetProperty("path_ok").ValueKind is
                        not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw new InvalidOperationException();
                }
                return root.GetProperty("path_ok").GetBoolean();
            }
            catch (OperationCanceledException)
                when (ct.IsCancellationRequested || lifecycle.IsCancellationRequested)
            {
                // Every failure branch closes the pipe and releases the broker, so a failed probe
                // ends the session. Cancellation by the caller or by disposal is rethrown
                // unchanged.
                Close();
                throw;
            }
            catch (OperationCanceledException)
            {
                Close();
                throw new ServiceException("runtime_response_timeout");
            }
            catch (ServiceException)
            {
                Close();
                throw;
            }
            catch (IOException)
            {
                Close();
                throw new ServiceException("runtime_channel_closed");
            }
            catch
            {
                Close();
                throw new ServiceException("runtime_protocol_error");
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Only the expiry may change on renewal, and the broker must accept it before active is
    /// replaced.
    /// </summary>
    public async Task<WindowsTunnelStatus> RenewAsync(
        ServiceReadyLease lease,
        CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = active ?? throw new ServiceException("not_active");
            var old = current.Profile;
            var next = lease.Profile;
            // Any difference in enrollment, key, endpoint, addressing, DNS or allowed-IP order,
            // MTU or header key is rejected. The new expiry must equal the profile's, be strictly
            // later than the current one, and be at most 24 hours away.
            if (lease.EnrollmentId != current.EnrollmentId
                || lease.PrivateKeyHex != current.PrivateKeyHex
                || old.Protocol != next.Protocol
                || old.Endpoint != next.Endpoint
                || old.ServerPublicKey != next.ServerPublicKey
                || old.DevicePublicKey != next.DevicePublicKey
                || old.Address != next.Address
                || !old.Dns.SequenceEqual(next.Dns)
                || !old.AllowedIps.SequenceEqual(next.AllowedIps)
                || old.Ipv6 != next.Ipv6
                || old.Mtu != next.Mtu
                || old.HeaderProtectionKey != next.HeaderProtectionKey
                || lease.ExpiresAt != next.ExpiresAt
                || lease.ExpiresAt <= current.ExpiresAt
                || lease.ExpiresAt > DateTimeOffset.UtcNow.AddHours(24))
            {
                throw new ServiceException("profile_binding_mismatch");
            }
            var status = await Request(new
            {
                id = Guid.NewGuid().ToString("N"),
                op = "renew",
                expires_at = lease.ExpiresAt.ToUniversalTime().ToString("O"),
            }, ct).ConfigureAwait(false);
            active = lease;
            return status;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Without a pipe, stopping does nothing.
            if (pipe != null)
            {
                try
                {
                    await Request(new
                    {
                        id = Guid.NewGuid().ToString("N"),
                        op = "stop",
                    }, ct, TunnelTimeouts.Stop).ConfigureAwait(false);
                }
                finally
                {
                    // Close runs even if the stop request fails or times out, so the controller
                    // always ends inactive.
                    Close();
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Sends one request and parses one reply line of at most 4096 bytes. Any failure closes the
    /// session before an exception leaves.
    /// </summary>
    private async Task<WindowsTunnelStatus> Request<T>(
        T request,
        CancellationToken ct,
        TimeSpan? requestTimeout = null)
    {
        var channel = pipe ?? throw new ServiceException("not_active");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            ct, lifecycle.Token);
        // Uses the ordinary timeout unless the caller passes the config or stop timeout.
        timeout.CancelAfter(requestTimeout ?? TunnelTimeouts.Ordinary);
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(request);
            // The serialized request is parsed back to read its id, so every request object must
            // carry a string id property.
            using (var requestDoc = JsonDocument.Parse(bytes))
            {
                var id = requestDoc.RootElement.GetProperty("id").GetString();
                await PipeIdentity.SendAsync(channel, bytes, timeout.Token)
                    .ConfigureAwait(false);
                var line = await PipeIdentity
                    .ReadLineAsync(channel, 4096, timeout.Token)
                    .ConfigureAwait(false);
                if (line == null)
                {
                    throw new ServiceException("runtime_channel_closed");
                }
                return ParseResponse(line, id!);
            }
        }
        catch (OperationCanceledException)
            when (ct.IsCancellationRequested
                || lifecycle.IsCancellationRequested)
        {
            // The broker is kept only when the call used the config timeout, so StartAsync's
            // cleanup can dispose it.
            Close(requestTimeout == TunnelTimeouts.Config);
            throw;
        }
        catch (OperationCanceledException)
        {
            // A cancellation not caused by the caller or disposal can only be the request timeout.
            Close(requestTimeout == TunnelTimeouts.Config);
            throw new ServiceException("runtime_response_timeout");
        }
        catch (IOException)
        {
            Close(requestTimeout == TunnelTimeouts.Config);
            throw new ServiceException("runtime_channel_closed");
        }
        catch (ServiceException)
        {
            Close(requestTimeout == TunnelTimeouts.Config);
            throw;
        }
        catch
        {
            Close(requestTimeout == TunnelTimeouts.Config);
            throw new ServiceException("runtime_protocol_error");
        }
    }

    /// <summary>
    /// Validates a reply and turns ok:false into a ServiceException. Missing keys or wrong value
    /// types surface as runtime_protocol_error through the final catch.
    /// </summary>
    internal static WindowsTunnelStatus ParseResponse(string line, string id)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // Duplicate property names are rejected by comparing the distinct name count with the
            // total.
            if (root.ValueKind != JsonValueKind.Object
                || root.EnumerateObject().Select(x => x.Name).Distinct().Count()
                    != root.EnumerateObject().Count()
                || root.GetProperty("id").GetString() != id
                || root.GetProperty("ok").ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw new ServiceException("runtime_protocol_error");
            }
            if (!root.GetProperty("ok").GetBoolean())
            {
                // Error codes from the list below, or those WindowsNetworkAccess.IsFailure
                // accepts, pass through, and any other code or a missing error becomes
                // tunnel_failed.
                var code = root.TryGetProperty("error", out var text)
                    && text.ValueKind == JsonValueKind.String
                    ? text.GetString() : null;
                throw new ServiceException(
                    code is "runtime_protocol_error"
                        or "runtime_channel_closed"
                        or "runtime_start_failed"
                        or "runtime_exited"
                        or "invalid_config"
                        or "already_active"
                        or "split_conflict"
                        or "cleanup_failed"
                        or "runtime_integrity_error"
                        or "untrusted_install"
                        or "split_unavailable"
                        or "lease_expired"
                        or "setup_failed"
                        or "existing_vpn"
                        or "invalid_renewal"
                        or "split_configuration"
                    || WindowsNetworkAccess.IsFailure(code)
                        ? code : "tunnel_failed");
            }
            // The status object must have exactly five properties. GetBoolean and GetUInt64 throw
            // on wrong types or negative numbers, which becomes runtime_protocol_error.
            var st = root.GetProperty("status");
            if (st.ValueKind != JsonValueKind.Object
                || st.EnumerateObject().Count() != 5)
            {
                throw new ServiceException("runtime_protocol_error");
            }
            return new(
                st.GetProperty("active").GetBoolean(),
                st.GetProperty("route_ready").GetBoolean(),
                st.GetProperty("latest_handshake_sec").GetUInt64(),
                st.GetProperty("tx_bytes").GetUInt64(),
                st.GetProperty("rx_bytes").GetUInt64());
        }
        catch (ServiceException) { throw; }
        catch { throw new ServiceException("runtime_protocol_error"); }
    }

    /// <summary>
    /// Expects the gate to be held by the caller, and always clears the active lease along with the
    /// pipe.
    /// </summary>
    private void Close(bool retainBroker = false)
    {
        active = null;
        pipe?.Dispose();
        pipe = null;
        if (!retainBroker)
        {
            broker?.Dispose();
            broker = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels first so an operation holding the gate aborts its pipe wait and releases it
        // within the one-second wait below.
        lifecycle.Cancel();
        if (!await gate.WaitAsync(TimeSpan.FromSeconds(1))
            .ConfigureAwait(false))
        {
            // If the gate is still held after a second, disposal returns without closing the pipe
            // or broker.
            return;
        }
        try
        {
            Close();
        }
        finally
        {
            gate.Release();
        }
    }
}
