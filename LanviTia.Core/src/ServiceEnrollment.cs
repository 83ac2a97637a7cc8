/*
 * Holds the result of a finished enrollment and the handle that refreshes or withdraws its lease.
 * A ServiceVpnGrant starts allowed, and only Revoke changes that, setting it to revoked for good.
 * Both types print a redacted ToString.
 */
namespace LanviTia.Core;

public sealed record ServiceReadyLease(string EnrollmentId, string PrivateKeyHex, ServiceConnectionProfile Profile, DateTimeOffset ExpiresAt)
{
    public override string ToString()
    {
        return "ServiceReadyLease([redacted])";
    }
}

public sealed class ServiceVpnGrant
{
    private readonly Func<bool, CancellationToken, Task<ServiceReadyLease?>> refresh;
    private int allowed;

    public ServiceVpnGrant(ServiceReadyLease initial, Func<bool, CancellationToken, Task<ServiceReadyLease?>> refresh)
    {
        this.refresh = refresh;
        allowed = 1;
        Initial = initial;
    }

    public ServiceReadyLease Initial { get; }

    /// <summary>
    /// Volatile read and Interlocked write let a Revoke on one thread be seen by refreshes running
    /// on another.
    /// </summary>
    public bool Valid => Volatile.Read(ref allowed) == 1;

    public void Revoke()
    {
        Interlocked.Exchange(ref allowed, 0);
    }

    public async Task<ServiceReadyLease?> RefreshAsync(bool renew, CancellationToken cancellation = default)
    {
        if (!Valid)
        {
            throw new ServiceException("access_revoked");
        }
        var result = await refresh(renew, cancellation).ConfigureAwait(false);
        // This is checked again after the await, so a Revoke that lands while a refresh is running
        // still throws away that refresh's result.
        if (!Valid)
        {
            throw new ServiceException("access_revoked");
        }
        return result;
    }

    public override string ToString()
    {
        return "ServiceVpnGrant([redacted])";
    }
}
