/*
 * Abstracts elevation, file pinning, network policy and driver probing so VPN preparation can run
 * against fakes.
 */
using System;

namespace LanviTia.Desktop;

internal interface IInstallVpnEnvironment {
  bool Elevated { get; }
  IDisposable PinTrustedFiles();
  void CheckNetworkPolicy();
  IInstallVpnDriver OpenDriver();
}

internal interface IInstallVpnDriver : IDisposable {
  IDisposable CreateProbe();
  uint RunningVersion();
}
