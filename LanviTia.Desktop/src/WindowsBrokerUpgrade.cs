/*
 * Chooses and starts the tunnel broker during an upgrade on Windows. Plan picks a service pipe
 * name when the service exists and a legacy name otherwise. LegacyStartInfo turns a legacy plan
 * into a UAC-elevated start of the installed desktop executable, and LaunchLegacyAsync checks the
 * install before running it. CheckUpgradePolicy exercises these paths together with
 * WindowsServiceUpdate.BlocksInstalledSwap and reports each result to a callback.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using LanviTia.Core;
using LanviTia.WindowsService;

namespace LanviTia.Desktop;

internal static class WindowsBrokerUpgrade {
  /// <summary>
  /// True only when the service exists and passes Open's validation; an absent service gives false and
  /// any other failure throws. The handle is disposed immediately.
  /// </summary>
  internal static bool HasTrustedService() {
    using ServiceControl? service = ServiceControl.Open(0u, missingAllowed: true);
    return service is not null;
  }

  // Only "service absent" selects the legacy fallback; every other SCM failure
  // (access denied, disabled, corrupted, or busy) must remain a service failure.
  internal static LaunchPlan Plan(Func<bool> serviceExists) {
    // An exception from serviceExists is not caught here, so it propagates instead of selecting
    // the legacy pipe. The suffix is a GUID in "N" format, which is 32 lowercase hex digits,
    // giving LanviTia-<32 hex> for a legacy plan and LanviTia-Service-<32 hex> for a service plan.
    bool present = serviceExists();
    return new LaunchPlan(present, (present ? "LanviTia-Service-" : "LanviTia-")
      + Guid.NewGuid().ToString("N"));
  }

  internal static ProcessStartInfo LegacyStartInfo(LaunchPlan plan, int parent) {
    // \A and \z anchor the whole string, so a pipe name ending in a newline fails where $ would
    // still match. A service plan or a non-positive parent pid is rejected with the same
    // broker_identity_error.
    if (plan.Service || parent <= 0 || !Regex.IsMatch(plan.Pipe, "\\ALanviTia-[0-9a-f]{32}\\z"))
      throw new ServiceException("broker_identity_error");
    return new(InstalledPaths.Desktop) {
      UseShellExecute = true,
      Verb = "runas",
      WorkingDirectory = Path.GetDirectoryName(InstalledPaths.Desktop),
      ArgumentList = { "--tunnel-broker", plan.Pipe, parent.ToString(System.Globalization.CultureInfo.InvariantCulture) }
    };
  }

  internal static async Task<ProcessIdentity> LaunchLegacyAsync(WindowsRuntimeFiles runtime, LaunchPlan plan, CancellationToken ct) {
    runtime.RequireTrustedInstall();
    ct.ThrowIfCancellationRequested();
    try {
      using Process? process = await Task.Run(() => Process.Start(LegacyStartInfo(plan, Environment.ProcessId))
        ?? throw new ServiceException("broker_start_failed")).ConfigureAwait(false);
      return new ProcessIdentity(process.Id, InstalledPaths.Desktop, false, null, false);
    } catch (Win32Exception error) when (error.NativeErrorCode == 1223) {
      throw new OperationCanceledException("Windows permission cancelled", error, ct);
    }
  }

  internal static void CheckUpgradePolicy(Action<bool, string> check) {
    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LanviTia");
    check(WindowsServiceUpdate.BlocksInstalledSwap(Path.Combine(root, "App", "LanviTia.Desktop.exe"))
      && WindowsServiceUpdate.BlocksInstalledSwap(Path.Combine(root, "App", "lanvitia-tunnel.exe")),
      "active installed client or tunnel blocks service file swap");
    check(!WindowsServiceUpdate.BlocksInstalledSwap(
      Path.Combine(root, $".updater-{new string('a', 32)}", "LanviTia.Desktop.exe")),
      "protected updater launcher does not block its own service update");
    LaunchPlan legacy = Plan(() => false);
    LaunchPlan service = Plan(() => true);
    check(!legacy.Service && legacy.Pipe.StartsWith("LanviTia-")
      && !ServiceProtocol.DataPipe(legacy.Pipe),
      "legacy OTA without SCM service retains isolated broker protocol");
    check(service.Service && ServiceProtocol.DataPipe(service.Pipe),
      "service installation keeps authenticated service protocol");
    bool failed = false;
    try { _ = Plan(() => throw new UnauthorizedAccessException()); } catch (UnauthorizedAccessException) { failed = true; }
    check(failed, "SCM access/configuration failure cannot trigger legacy fallback");
    ProcessStartInfo start = LegacyStartInfo(legacy, 42);
    check(start.FileName == InstalledPaths.Desktop && start.Verb == "runas" && start.UseShellExecute
      && start.ArgumentList.SequenceEqual(["--tunnel-broker", legacy.Pipe, "42"]),
      "legacy migration starts only the trusted installed broker with Windows consent");
    foreach (LaunchPlan invalid in new LaunchPlan[] { new(true, legacy.Pipe), new(false, "LanviTia-x"), new(false, legacy.Pipe + "\n") }) {
      failed = false; try { LegacyStartInfo(invalid, 42); } catch (ServiceException) { failed = true; }
      check(failed, "invalid legacy launch context rejected");
    }
  }

  internal sealed record LaunchPlan(bool Service, string Pipe);
}
