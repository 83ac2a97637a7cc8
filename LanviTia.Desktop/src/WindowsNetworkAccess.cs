using System.Text.RegularExpressions;
using LanviTia.Core;
using LanviTia.WindowsService;

namespace LanviTia.Desktop;

/// <summary>The one managed inbound rule: UDP from Address:Port to Application.</summary>
internal sealed record NetworkRule(string Application, string Address, string Port);

/// <summary>A managed rule as read back; Exact is false when any of its settings differs from ours.</summary>
internal sealed record ObservedNetworkRule(NetworkRule Rule, bool Exact);

/// <summary>
/// The broker's network preflight: one firewall rule for the tunnel helper and the selected server,
/// kept while the machine-wide lock is held.
/// </summary>
internal static class WindowsNetworkAccess
{
    /// <summary>
    /// Dotted IPv4 without leading zeros, and public: 0/8, 10/8, 127/8, 169.254/16, 172.16/12,
    /// 192.168/16 and 224 and above are refused, as the node list refuses them.
    /// </summary>
    internal static string CanonicalAddress(string address)
    {
        var octets = address.Split('.');
        if (octets.Length != 4 || octets.Any(x => !Regex.IsMatch(x, @"\A(0|[1-9][0-9]{0,2})\z") || int.Parse(x) > 255))
            throw new ServiceException("invalid_config");
        var v = octets.Select(int.Parse).ToArray();
        if (v[0] == 0 || v[0] >= 224 || v[0] == 10 || v[0] == 127 || (v[0] == 169 && v[1] == 254)
            || (v[0] == 172 && v[1] is >= 16 and <= 31) || (v[0] == 192 && v[1] == 168))
            throw new ServiceException("invalid_config");
        return string.Join('.', v);
    }

    /// <summary>
    /// Only the installed tunnel helper gets the rule; the endpoint is ADDRESS:PORT with a decimal
    /// port 1 to 65535 and no leading zero.
    /// </summary>
    internal static NetworkRule CreateRule(string application, string endpoint)
    {
        if (!string.Equals(application, Path.Combine(InstalledPaths.App, "lanvitia-tunnel.exe"), StringComparison.OrdinalIgnoreCase))
            throw new ServiceException("untrusted_install");
        var separator = endpoint.LastIndexOf(':');
        var port = separator < 0 ? "" : endpoint[(separator + 1)..];
        if (!Regex.IsMatch(port, @"\A[1-9][0-9]{0,4}\z") || int.Parse(port) > 65535)
            throw new ServiceException("invalid_config");
        return new NetworkRule(application, CanonicalAddress(endpoint[..separator]), port);
    }

    /// <summary>
    /// Leaves exactly one exact managed rule equal to rule. An unowned, inexact, duplicate or
    /// foreign rule is refused untouched; an exact rule for another endpoint is replaced. The
    /// result is read back and the policy checked again after the add. Policy exceptions pass
    /// through for Prepare to classify.
    /// </summary>
    internal static void Ensure(INetworkFirewallPolicy policy, NetworkRule rule, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (policy.ModifyState != 0) throw new ServiceException("network_policy_blocked");
        var rows = policy.ReadManaged();
        ct.ThrowIfCancellationRequested();
        var wanted = new ObservedNetworkRule(rule, true);
        if (rows.Count == 1 && rows[0] == wanted) return;
        if (rows.Count > 1 || rows.Any(x => !x.Exact || x.Rule.Application != rule.Application))
            throw new ServiceException("network_rule_conflict");
        if (rows.Count == 1)
        {
            policy.RemoveManaged();
            // A rule that came back (or was never removed) is not ours to overwrite.
            if (policy.ReadManaged().Count != 0) throw new ServiceException("network_rule_conflict");
            ct.ThrowIfCancellationRequested();
        }
        policy.Add(rule);
        rows = policy.ReadManaged();
        if (rows.Count != 1 || rows[0] != wanted) throw new ServiceException("network_access_failed");
        if (policy.ModifyState != 0) throw new ServiceException("network_policy_blocked");
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Holds the machine-wide lock (the installation's .update-lock, so an update cannot start
    /// either) for the session and ensures the helper's rule for endpoint. Failures are the five
    /// network_* codes; the rule's own validation keeps its code and cancellation stays
    /// cancellation.
    /// </summary>
    internal static IDisposable Prepare(WindowsRuntimeFiles runtime, string endpoint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var rule = CreateRule(runtime.HelperPath, endpoint);
        FileStream held;
        try { held = runtime.OpenNetworkLock(Path.Combine(Path.GetDirectoryName(InstalledPaths.App)!, ".update-lock")); }
        catch (IOException) { throw new ServiceException("network_access_busy"); }
        catch { throw new ServiceException("network_access_failed"); }
        try
        {
            using var policy = new ComNetworkFirewallPolicy();
            Ensure(policy, rule, ct);
            return held;
        }
        catch (Exception error)
        {
            held.Dispose();
            if (error is OperationCanceledException || error is ServiceException service && IsFailure(service.Code)) throw;
            if (error is UnauthorizedAccessException || error.HResult == unchecked((int)0x80070005))
                throw new ServiceException("network_permission_denied");
            throw new ServiceException("network_access_failed");
        }
    }

    internal static bool IsFailure(string? code) => code is "network_policy_blocked" or "network_permission_denied"
        or "network_rule_conflict" or "network_access_failed" or "network_access_busy";
}
