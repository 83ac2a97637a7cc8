/*
 * Prepares a device for a VPN node in a fixed order. It checks the session and node, loads the
 * stored device identity, makes sure that identity sits in one of the account's device slots, then
 * requests an enrollment and polls until the node confirms a profile. Each server-side change gets
 * an idempotency id that is saved in DeviceState.PendingOperations before the call and removed
 * after it succeeds, so a retry reuses the same id. One semaphore serializes preparation and every
 * later refresh. A per-grant AcceptedLeaseWindow keeps accepted expiries consistent across them.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LanviTia.Core;

public sealed class ServiceEnrollmentManager
{
    private readonly string origin;
    private readonly IEnrollmentApi api;
    private readonly IDeviceStateStore store;
    private readonly Func<DateTimeOffset> now;
    private readonly Action<ServicePreparationStage>? progress;
    private readonly TimeSpan timeout;
    private readonly TimeSpan poll;
    /// <summary>
    /// PrepareAsync and every refresh from the grants it returns hold this lock, so enrollments and
    /// saves of the shared DeviceState never interleave.
    /// </summary>
    private readonly SemaphoreSlim mutex = new(1, 1);

    public ServiceEnrollmentManager(
        string origin,
        IEnrollmentApi api,
        IDeviceStateStore store,
        Func<DateTimeOffset>? now = null,
        TimeSpan? timeout = null,
        TimeSpan? poll = null,
        Action<ServicePreparationStage>? progress = null)
    {
        this.progress = progress;
        this.origin = ServiceClient.ValidateOrigin(origin).ToString();
        this.api = api;
        this.store = store;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.timeout = timeout ?? TimeSpan.FromSeconds(45);
        this.poll = poll ?? TimeSpan.FromSeconds(1);
        // The timeout bounds one enrollment's request plus its polling and may not go above 45
        // seconds; the poll interval must be positive.
        if (this.timeout <= TimeSpan.Zero || this.timeout > TimeSpan.FromSeconds(45) || this.poll <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException();
        }
    }

    private void Authorize(ServiceSession session)
    {
        if (now() >= session.ExpiresAt)
        {
            throw new ServiceException("unauthorized");
        }
        if (session.Account.Status != "approved")
        {
            throw new ServiceException("forbidden");
        }
    }

    private static bool KeyOk(string? value)
    {
        // Accepts exactly 64 lowercase hex characters and rejects a string made only of '0'
        // characters.
        return value is not null && Regex.IsMatch(value, "^[0-9a-f]{64}$") && value.Any(c => c != '0');
    }

    private static void IdentityOk(DeviceState? state)
    {
        if (state is null || state.DeviceId is null || !Regex.IsMatch(state.DeviceId, "^[A-Za-z0-9_-]{1,128}$") ||
            !KeyOk(state.PrivateKeyHex) || !KeyOk(state.PublicKeyHex))
        {
            throw new ServiceException("invalid_device_identity");
        }
    }

    private async Task<string> Operation(DeviceState state, string account, string key, CancellationToken ct)
    {
        // A saved id is reused so a repeated attempt sends the server the same id; it is still
        // checked against the pattern because it was read back from storage.
        if (state.PendingOperations.TryGetValue(key, out var value))
        {
            if (!Regex.IsMatch(value, "^[A-Za-z0-9_-]{1,128}$"))
            {
                throw new ServiceException("invalid_device_identity");
            }
            return value;
        }
        var created = Guid.NewGuid().ToString();
        // The new id is saved before it is returned; if the save fails it is removed from memory
        // so memory matches what was stored.
        state.PendingOperations.Add(key, created);
        try
        {
            await store.SaveAsync(origin, account, state, ct).ConfigureAwait(false);
        }
        catch
        {
            state.PendingOperations.Remove(key);
            throw;
        }
        return created;
    }

    private async Task Clear(DeviceState state, string account, string key, string id, CancellationToken ct)
    {
        // Removes the entry only if it still holds this id, and puts it back if the save fails.
        if (state.PendingOperations.TryGetValue(key, out var current) && current == id)
        {
            state.PendingOperations.Remove(key);
            try
            {
                await store.SaveAsync(origin, account, state, ct).ConfigureAwait(false);
            }
            catch
            {
                state.PendingOperations[key] = current;
                throw;
            }
        }
    }

    public async Task<ServiceVpnGrant> PrepareAsync(ServiceSession session, ServiceNode node, CancellationToken cancellation = default)
    {
        await mutex.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            progress?.Invoke(ServicePreparationStage.Authorization);
            Authorize(session);
            if (node.Status != "published" || !node.Available)
            {
                throw new ServiceException("node_unavailable");
            }
            progress?.Invoke(ServicePreparationStage.DeviceStorage);
            var state = await store.LoadOrCreateAsync(origin, session.Account.Id, cancellation).ConfigureAwait(false);
            IdentityOk(state);
            await Bind(session, state, cancellation).ConfigureAwait(false);
            var leaseWindow = new AcceptedLeaseWindow();
            var initial = await Enroll(session, node, state, leaseWindow, cancellation).ConfigureAwait(false);
            // The closure captures this session, node, device state and lease window, so every
            // later lease is checked against the same node and expiry history. It takes the mutex
            // itself because PrepareAsync has released it by the time the closure runs.
            return new ServiceVpnGrant(initial, async (renew, ct) =>
            {
                await mutex.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    Authorize(session);
                    // When renew is true a full new enrollment runs; when it is false only the
                    // initial enrollment is read again, and null is returned while it is still
                    // pending.
                    if (renew)
                    {
                        return await Enroll(session, node, state, leaseWindow, ct).ConfigureAwait(false);
                    }
                    var value = await api.EnrollmentAsync(session.Token, initial.EnrollmentId, ct).ConfigureAwait(false);
                    if (value.Id != initial.EnrollmentId)
                    {
                        throw new ServiceException("invalid_response");
                    }
                    if (value.Status == "pending")
                    {
                        return null;
                    }
                    return value.Status == "revoked"
                        ? throw new ServiceException("access_revoked")
                        : Convert(session, node, state, leaseWindow, value);
                }
                finally
                {
                    mutex.Release();
                }
            });
        }
        finally
        {
            mutex.Release();
        }
    }

    private async Task Bind(ServiceSession s, DeviceState state, CancellationToken ct)
    {
        progress?.Invoke(ServicePreparationStage.DeviceCatalog);
        var devices = await api.DevicesAsync(s.Token, ct).ConfigureAwait(false);
        // The catalog must report status 1, exactly five slots and a limit of one to five usable
        // slots; anything else is treated as forbidden.
        if (devices.Status != 1 || devices.Slots.Count != 5 ||
            devices.DeviceLimit is < 1 or > 5)
        {
            throw new ServiceException("forbidden");
        }
        var existing = devices.Slots.Select((v, i) => (v, i))
            .Where(x => x.v.DeviceId == state.DeviceId || x.v.PublicKey == state.PublicKeyHex)
            .ToArray();
        if (existing.Length != 0)
        {
            // A match on id only or on key only, more than one match, or a match outside the
            // usable slots all mean the identity is split or misplaced.
            if (existing.Length != 1 || existing[0].i >= devices.DeviceLimit ||
                existing[0].v.DeviceId != state.DeviceId || existing[0].v.PublicKey != state.PublicKeyHex)
            {
                throw new ServiceException("device_binding_conflict");
            }
            // The device is already bound, so any bind entry left over from an earlier attempt
            // whose clear was never saved is dropped.
            var pending = state.PendingOperations.Where(x => x.Key.StartsWith("bind:", StringComparison.Ordinal)).ToArray();
            foreach (var entry in pending)
            {
                await Clear(state, s.Account.Id, entry.Key, entry.Value, ct).ConfigureAwait(false);
            }
            return;
        }
        // Takes free slots below the limit, used ones first, since true sorts above false. With
        // limit 3, slot 0 free and unused, slot 1 bound and slot 2 free and used, slot 2 is
        // picked.
        var candidates = devices.Slots.Select((v, i) => (v, i))
            .Where(x => x.i < devices.DeviceLimit && x.v.DeviceId.Length == 0 && x.v.PublicKey.Length == 0)
            .OrderByDescending(x => x.v.Used)
            .ToArray();
        if (candidates.Length == 0)
        {
            throw new ServiceException("device_limit_reached");
        }
        var slot = candidates[0];
        // Reusing a previously used slot waits until NextReplacementAt has passed; a never-used
        // slot is not held back.
        if (slot.v.Used && devices.NextReplacementAt is { } replacement && now() < replacement)
        {
            throw new ServiceException("replacement_cooldown");
        }
        // The key names the slot, so a retry that picks the same slot sends the same id.
        var key = "bind:" + slot.i.ToString();
        var id = await Operation(state, s.Account.Id, key, ct).ConfigureAwait(false);
        progress?.Invoke(ServicePreparationStage.DeviceBinding);
        var response = await api.BindDeviceAsync(s.Token, id, slot.i, state.DeviceId, state.PublicKeyHex, ct).ConfigureAwait(false);
        if (response.DeviceId != state.DeviceId)
        {
            throw new ServiceException("invalid_response");
        }
        // The catalog is read again to confirm the slot now holds this exact device id and public
        // key before the pending entry is cleared.
        devices = await api.DevicesAsync(s.Token, ct).ConfigureAwait(false);
        if (devices.Status != 1 || devices.Slots.Count != 5 ||
            slot.i >= devices.DeviceLimit ||
            devices.Slots[slot.i].DeviceId != state.DeviceId ||
            devices.Slots[slot.i].PublicKey != state.PublicKeyHex)
        {
            throw new ServiceException("device_binding_conflict");
        }
        await Clear(state, s.Account.Id, key, id, ct).ConfigureAwait(false);
    }

    private async Task<ServiceReadyLease> Enroll(
        ServiceSession s,
        ServiceNode node,
        DeviceState state,
        AcceptedLeaseWindow leaseWindow,
        CancellationToken ct)
    {
        // The operation key uses a SHA-256 digest of the token rather than the token itself, so a
        // new token starts a new operation; the byte copy is wiped after hashing.
        var tokenBytes = Encoding.ASCII.GetBytes(s.Token);
        string digest;
        try
        {
            digest = ConvertToHex(System.Security.Cryptography.SHA256.HashData(tokenBytes));
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(tokenBytes);
        }
        var key = "enroll:" + digest + ":" + node.Id;
        var id = await Operation(state, s.Account.Id, key, ct).ConfigureAwait(false);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers the first request and all polling, and cancelling the caller's token
        // still cancels it.
        deadline.CancelAfter(timeout);
        try
        {
            progress?.Invoke(ServicePreparationStage.ProfileRequest);
            var value = await api.RequestEnrollmentAsync(s.Token, id, node.Id, state.DeviceId, deadline.Token).ConfigureAwait(false);
            var enrollmentId = value.Id;
            while (value.Status == "pending")
            {
                progress?.Invoke(ServicePreparationStage.NodeConfirmation);
                await Task.Delay(poll, deadline.Token).ConfigureAwait(false);
                // Checked again each round because the session can expire while waiting for the
                // node.
                Authorize(s);
                value = await api.EnrollmentAsync(s.Token, enrollmentId, deadline.Token).ConfigureAwait(false);
                if (value.Id != enrollmentId)
                {
                    throw new ServiceException("invalid_response");
                }
            }
            if (value.Status == "revoked")
            {
                // A revoked enrollment is final, so its pending id is dropped before the error is
                // raised.
                await Clear(state, s.Account.Id, key, id, ct).ConfigureAwait(false);
                throw new ServiceException("access_revoked");
            }
            progress?.Invoke(ServicePreparationStage.ProfileValidation);
            var ready = Convert(s, node, state, leaseWindow, value);
            // These checks and the clear use only the caller's token, so the internal deadline
            // cannot interrupt them; a caller cancellation here surfaces as
            // OperationCanceledException.
            ct.ThrowIfCancellationRequested();
            await Clear(state, s.Account.Id, key, id, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            return ready;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && deadline.IsCancellationRequested)
        {
            // Reached only when the internal deadline, not the caller, stopped the wait.
            throw new ServiceException("node_confirmation_timeout");
        }
    }

    private static string ConvertToHex(byte[] bytes)
    {
        return System.Convert.ToHexStringLower(bytes);
    }

    private ServiceReadyLease Convert(
        ServiceSession s,
        ServiceNode node,
        DeviceState state,
        AcceptedLeaseWindow leaseWindow,
        ServiceEnrollment value)
    {
        var profile = value.Profile;
        // The profile must be ready, carry this device's key and the node's key and endpoint,
        // block IPv6, use the expected protocol, and end no later than the session; a null profile
        // is rejected here too.
        if (value.Status != "ready" || profile == null || profile.Protocol != "amneziawg31" ||
            profile.DevicePublicKey != state.PublicKeyHex || profile.ServerPublicKey != node.ServerPublicKey ||
            profile.Endpoint != node.Endpoint || profile.Ipv6 != "block" || profile.ExpiresAt > s.ExpiresAt)
        {
            throw new ServiceException("profile_binding_mismatch");
        }
        var accepted = leaseWindow.Accept(profile.ExpiresAt, now());
        // The profile's expiry is replaced by the accepted one so lease and profile agree, which
        // ActiveServiceLease.Validate requires.
        return new ServiceReadyLease(value.Id, state.PrivateKeyHex, profile with { ExpiresAt = accepted }, accepted);
    }

    /// <summary>
    /// Remembers the latest server expiry and the last accepted expiry for one grant, so a server
    /// expiry that does not go past the latest one cannot lengthen the accepted lease.
    /// </summary>
    private sealed class AcceptedLeaseWindow
    {
        private DateTimeOffset? latestServerExpiry;
        private DateTimeOffset effectiveExpiry;

        public DateTimeOffset Accept(DateTimeOffset serverExpiry, DateTimeOffset now)
        {
            if (serverExpiry <= now)
            {
                throw new ServiceException("lease_expired");
            }
            var maximum = now.AddHours(24);
            // Up to five minutes past 24 hours is tolerated as clock drift and then capped at 24
            // hours; anything further is refused.
            if (serverExpiry > maximum.AddMinutes(5))
            {
                throw new ServiceException("profile_clock_skew");
            }
            var next = serverExpiry < maximum ? serverExpiry : maximum;
            // At 00:00 a server expiry of 24:03 is capped to 24:00. At 01:00 the same 24:03 would
            // fit under the new cap, but it is not later than the latest server expiry, so 24:00
            // is kept.
            if (latestServerExpiry is { } previous && serverExpiry <= previous && effectiveExpiry < next)
            {
                next = effectiveExpiry;
            }
            if (next <= now)
            {
                throw new ServiceException("lease_expired");
            }
            // Only a later server expiry raises the high-water mark, while effectiveExpiry always
            // takes the value returned.
            if (latestServerExpiry == null || serverExpiry > latestServerExpiry)
            {
                latestServerExpiry = serverExpiry;
            }
            effectiveExpiry = next;
            return next;
        }
    }
}
