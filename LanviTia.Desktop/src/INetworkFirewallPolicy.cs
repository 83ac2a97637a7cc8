/*
 * Contract for reading, adding and removing managed firewall rules, plus a modify-state value;
 * disposable.
 */
using System.Collections.Generic;

namespace LanviTia.Desktop;

internal interface INetworkFirewallPolicy : System.IDisposable {
  int ModifyState { get; }
  IReadOnlyList<ObservedNetworkRule> ReadManaged();
  void Add(NetworkRule rule);
  void RemoveManaged();
}
