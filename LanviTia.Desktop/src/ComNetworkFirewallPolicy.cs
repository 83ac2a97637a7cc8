/*
 * Reads, creates and deletes one named inbound Windows Firewall rule through the firewall's COM
 * policy object. Add writes a fixed set of rule fields, ReadManaged looks for rules with the same
 * name and checks each field against that set, and RemoveManaged deletes by name. Each call
 * fetches the Rules collection anew and releases it, and every entry it touches, in finally
 * blocks. The policy object itself lives until Dispose.
 */
using System.Runtime.InteropServices;
using LanviTia.Core;

namespace LanviTia.Desktop;

internal sealed class ComNetworkFirewallPolicy : INetworkFirewallPolicy, IDisposable
{
    private readonly dynamic policy;

    /// <summary>
    /// Passing true makes the lookup throw if the ProgID is not registered, rather than return
    /// null.
    /// </summary>
    internal ComNetworkFirewallPolicy() => policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true))!;

    public int ModifyState => (int)policy.LocalPolicyModifyState;

    private static void Release(dynamic? value)
    {
        // Non-COM values and null are skipped, so any rule, collection or policy can be passed
        // without checks.
        if (value is not null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
    }

    public IReadOnlyList<ObservedNetworkRule> ReadManaged()
    {
        List<ObservedNetworkRule> found = [];
        dynamic rules = policy.Rules;
        int count = 0;
        try
        {
            foreach (dynamic entry in rules)
            {
                try
                {
                    // Scanning stops with an error after 8192 entries, so a very large rule set
                    // cannot make the loop run without limit.
                    if (++count > 8192) throw new ServiceException("network_access_failed");
                    if ((string)entry.Name != "LanviTia VPN transport v1") continue;
                    string remote = (string)entry.RemoteAddresses;
                    foreach (string suffix in new[] { "/255.255.255.255", "/32" })
                        if (remote.EndsWith(suffix, StringComparison.Ordinal)) remote = remote[..^suffix.Length];
                    string ports = (string)entry.RemotePorts;
                    bool validAddress = true;
                    try { WindowsNetworkAccess.CanonicalAddress(remote); }
                    catch { validAddress = false; }
                    object interfaces = entry.Interfaces;
                    // The values mirror those Add writes: protocol 17 is UDP, direction 1 inbound,
                    // action 1 allow, profiles 7 all three profiles. Any other field set makes the
                    // rule count as not exact.
                    bool exact = (string)entry.Grouping == "LanviTia.ManagedTransport.v1"
                        && (string)entry.Description == "Managed by LanviTia. UDP replies from the selected VPN server only."
                        && (int)entry.Protocol == 17
                        && (int)entry.Direction == 1
                        && (int)entry.Action == 1
                        && (int)entry.Profiles == 7
                        && (bool)entry.Enabled
                        && !(bool)entry.EdgeTraversal
                        && (int)entry.EdgeTraversalOptions == 0
                        && (string)entry.LocalAddresses == "*"
                        && (string)entry.LocalPorts == "*"
                        && (string)entry.InterfaceTypes == "All"
                        && string.IsNullOrEmpty((string)entry.ServiceName)
                        && (interfaces is null || (interfaces is Array array && array.Length == 0))
                        && string.IsNullOrEmpty((string)entry.LocalAppPackageId)
                        && string.IsNullOrEmpty((string)entry.LocalUserAuthorizedList)
                        && string.IsNullOrEmpty((string)entry.RemoteUserAuthorizedList)
                        && string.IsNullOrEmpty((string)entry.RemoteMachineAuthorizedList)
                        && (int)entry.SecureFlags == 0;
                    // The port must be digits with no leading zero and at most 65535: "0" fails
                    // the pattern, and "70000" passes it but fails the range check.
                    found.Add(new ObservedNetworkRule(new NetworkRule((string)entry.ApplicationName, remote, ports), validAddress
                        && exact
                        && System.Text.RegularExpressions.Regex.IsMatch(ports, "^[1-9][0-9]{0,4}$")
                        && int.TryParse(ports, out int port) && port <= 65535));
                    // A second rule with the managed name is enough to show duplicates, so
                    // scanning ends there and returns both.
                    if (found.Count > 1) return found;
                }
                finally
                {
                    Release(entry);
                }
            }
            return found;
        }
        finally
        {
            Release(rules);
        }
    }

    public void Add(NetworkRule value)
    {
        dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true))!;
        dynamic rules = policy.Rules;
        try
        {
            rule.Name = "LanviTia VPN transport v1";
            rule.Description = "Managed by LanviTia. UDP replies from the selected VPN server only.";
            rule.Grouping = "LanviTia.ManagedTransport.v1";
            rule.ApplicationName = value.Application;
            rule.Protocol = 17;
            rule.Direction = 1;
            rule.Action = 1;
            rule.LocalAddresses = "*";
            rule.RemoteAddresses = value.Address;
            rule.LocalPorts = "*";
            rule.RemotePorts = value.Port;
            rule.Profiles = 7;
            rule.InterfaceTypes = "All";
            rule.EdgeTraversal = false;
            rule.Enabled = true;
            // Add does not check for an existing rule with the same name.
            rules.Add(rule);
        }
        finally
        {
            Release(rule);
            Release(rules);
        }
    }

    public void RemoveManaged()
    {
        dynamic rules = policy.Rules;
        try { rules.Remove("LanviTia VPN transport v1"); }
        finally { Release(rules); }
    }

    public void Dispose() => Release(policy);
}
