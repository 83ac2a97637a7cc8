/*
 * Enforces an accepted lease's lifetime against two clocks at once, the injected wall clock and an
 * elapsed-milliseconds counter. ServiceLeaseDeadline records both at acceptance and counts the
 * lease live only while both stay inside the window, so changing the wall clock alone cannot
 * stretch it. ActiveServiceLease pairs a ServiceVpnGrant with such a deadline and answers false or
 * zero once the grant is revoked. It swaps in a new deadline when a refreshed lease for the same
 * profile is confirmed.
 */
using System.Linq;

namespace LanviTia.Core;

public sealed class ServiceLeaseDeadline
{
    private readonly DateTimeOffset acceptedAt;
    private readonly long acceptedElapsed;
    private readonly long duration;

    public DateTimeOffset ExpiresAt { get; }

    public ServiceLeaseDeadline(DateTimeOffset expiresAt, DateTimeOffset acceptedAt, long acceptedElapsedMilliseconds)
    {
        ExpiresAt = expiresAt;
        this.acceptedAt = acceptedAt;
        acceptedElapsed = acceptedElapsedMilliseconds;
        var interval = expiresAt - acceptedAt;
        // The length is fixed at acceptance and must be 1 ms to 24 hours; an expiry already in the
        // past gives a negative length and is rejected.
        duration = (long)interval.TotalMilliseconds;
        if (duration < 1 || duration > 86_400_000 || acceptedElapsed < 0)
        {
            throw new ServiceException("lease_expired");
        }
    }

    public bool Valid(DateTimeOffset now, long elapsed)
    {
        return now >= acceptedAt &&
            now < ExpiresAt &&
            elapsed >= acceptedElapsed &&
            elapsed - acceptedElapsed < duration;
    }

    public TimeSpan Remaining(DateTimeOffset now, long elapsed)
    {
        if (!Valid(now, elapsed))
        {
            return TimeSpan.Zero;
        }
        // Returns the smaller remainder. Say it was accepted at 10:00 with counter 5,000 and
        // expiry 12:00, giving 7,200,000 ms. If the wall clock reads 10:30 and the counter reads
        // 7,005,000, the result is min(90 min, 200,000 ms), which is 200 s.
        return TimeSpan.FromMilliseconds(Math.Max(0, Math.Min((ExpiresAt - now).TotalMilliseconds, duration - (elapsed - acceptedElapsed))));
    }

    public bool RenewalDue(DateTimeOffset now, long elapsed)
    {
        // Renewal is due once either clock is within one hour of the end, provided the lease is
        // still valid.
        return Valid(now, elapsed) &&
            ((ExpiresAt - now).TotalMilliseconds <= 3_600_000 || elapsed - acceptedElapsed >= duration - 3_600_000);
    }
}

public sealed class ActiveServiceLease
{
    private readonly ServiceVpnGrant grant;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<long> elapsed;
    private ServiceLeaseDeadline deadline;

    public ActiveServiceLease(ServiceVpnGrant grant, Func<DateTimeOffset> now, Func<long> elapsed)
    {
        this.grant = grant;
        this.now = now;
        this.elapsed = elapsed;
        deadline = new ServiceLeaseDeadline(grant.Initial.ExpiresAt, now(), elapsed());
    }

    public bool Valid()
    {
        lock (this)
        {
            return grant.Valid && deadline.Valid(now(), elapsed());
        }
    }

    public TimeSpan Remaining()
    {
        lock (this)
        {
            return grant.Valid ? deadline.Remaining(now(), elapsed()) : TimeSpan.Zero;
        }
    }

    public bool RenewalDue()
    {
        lock (this)
        {
            return grant.Valid && deadline.RenewalDue(now(), elapsed());
        }
    }

    public void Validate(ServiceReadyLease value)
    {
        lock (this)
        {
            // Monitor locks are reentrant, so calling Valid while already holding the lock does
            // not block.
            if (!Valid())
            {
                throw new ServiceException("lease_expired");
            }
            var initial = grant.Initial;
            if (value.EnrollmentId != initial.EnrollmentId ||
                value.PrivateKeyHex != initial.PrivateKeyHex ||
                !SameProfile(value.Profile, initial.Profile) ||
                value.ExpiresAt != value.Profile.ExpiresAt)
            {
                throw new ServiceException("profile_binding_mismatch");
            }
            // This is built only for its constructor check, which throws lease_expired unless the
            // new expiry lies 1 ms to 24 hours ahead.
            _ = new ServiceLeaseDeadline(value.ExpiresAt, now(), elapsed());
        }
    }

    public void Confirm(ServiceReadyLease value)
    {
        lock (this)
        {
            Validate(value);
            // An unchanged expiry keeps the original anchors, so confirming the same lease again
            // does not restart the counter window.
            if (value.ExpiresAt != deadline.ExpiresAt)
            {
                deadline = new ServiceLeaseDeadline(value.ExpiresAt, now(), elapsed());
            }
        }
    }

    private static bool SameProfile(ServiceConnectionProfile a, ServiceConnectionProfile b)
    {
        return a.Protocol == b.Protocol &&
            a.Endpoint == b.Endpoint &&
            a.ServerPublicKey == b.ServerPublicKey &&
            a.DevicePublicKey == b.DevicePublicKey &&
            a.Address == b.Address &&
            a.Dns.SequenceEqual(b.Dns) &&
            a.AllowedIps.SequenceEqual(b.AllowedIps) &&
            a.Ipv6 == b.Ipv6 &&
            a.Mtu == b.Mtu &&
            a.HeaderProtectionKey == b.HeaderProtectionKey;
    }
}
