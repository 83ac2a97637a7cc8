/*
 * Carries the server's enrollment reply and the locally stored device identity; each prints a
 * ToString that shows no key or profile.
 */
namespace LanviTia.Core;

public sealed record ServiceEnrollment(string Id, string Status, ServiceConnectionProfile Profile)
{
    public override string ToString()
    {
        return "ServiceEnrollment([redacted])";
    }
}

public sealed class DeviceState
{
    public DeviceState(string deviceId, string privateKeyHex, string publicKeyHex, Dictionary<string, string>? pendingOperations = null)
    {
        DeviceId = deviceId;
        PrivateKeyHex = privateKeyHex;
        PublicKeyHex = publicKeyHex;
        PendingOperations = pendingOperations ?? [];
    }

    public string DeviceId { get; }

    public string PrivateKeyHex { get; }

    public string PublicKeyHex { get; }

    /// <summary>
    /// Maps an operation key such as "bind:2" to the idempotency id saved for it; a missing map
    /// becomes an empty dictionary.
    /// </summary>
    public Dictionary<string, string> PendingOperations { get; }

    public override string ToString()
    {
        return "DeviceState([redacted])";
    }
}
