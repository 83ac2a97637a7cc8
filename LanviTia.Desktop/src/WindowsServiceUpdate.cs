using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using LanviTia.Core;
using LanviTia.WindowsService;

namespace LanviTia.Desktop;

/// <summary>
/// Switches the Windows service around the folder swap of an update, through the service's own
/// commands (LanviTia.Service.exe --install, --start, --stop, --remove; see its Main for the exit
/// codes). Before the switch the new package's binary, which RequireSafeServiceInstaller checked,
/// runs them; after it, the binary in the App folder.
/// </summary>
internal sealed class WindowsServiceUpdate {
  private readonly string installer;
  // Set by StopPrevious when it stopped a running service, which RestorePrevious starts again.
  private bool stoppedRunning;
  // Set once Activate begins, and when its --install registered a service that was absent before.
  private bool activated;
  private bool registered;

  internal WindowsServiceUpdate(string extractedApp) =>
    installer = Path.Combine(extractedApp, "LanviTia.Service.exe");

  /// <summary>
  /// True for an image inside the installed App folder (the installed client or the tunnel
  /// helper); the protected updater copy lies outside it.
  /// </summary>
  internal static bool BlocksInstalledSwap(string image) =>
    Path.GetFullPath(image).StartsWith(
      Path.TrimEndingDirectorySeparator(Path.GetFullPath(InstalledPaths.App)) + Path.DirectorySeparatorChar,
      StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Refuses while a blocking process runs, then stops the installed service and waits for it. The
  /// service's own process is not counted, since this stops it.
  /// </summary>
  internal void StopPrevious() {
    string service = Path.GetFullPath(InstalledPaths.Service);
    foreach (Process process in Process.GetProcesses()) {
      using (process) {
        string? image = ImageOf(process.Id);
        if (image is not null && BlocksInstalledSwap(image) &&
            !string.Equals(Path.GetFullPath(image), service, StringComparison.OrdinalIgnoreCase))
          throw new ServiceException("service_busy");
      }
    }
    // 0: no service registered, 10: stopped now, 11: it was already stopped.
    int result = Run(installer, "--stop");
    if (result is not (0 or 10 or 11)) throw new ServiceException("service_unavailable");
    stoppedRunning = result == 10;
  }

  /// <summary>
  /// After a rollback the previous App folder is back; its service runs again if it ran before.
  /// </summary>
  internal void RestorePrevious() {
    if (stoppedRunning && Run(InstalledPaths.Service, "--start") != 0)
      throw new ServiceException("service_unavailable");
  }

  /// <summary>
  /// The service registered and running is the one in the new App folder: registered if absent
  /// (10; 11 keeps the registration, which names the same path), then started.
  /// </summary>
  internal void Activate(string app) {
    activated = true;
    string binary = Path.Combine(app, "LanviTia.Service.exe");
    int result = Run(binary, "--install");
    if (result is not (10 or 11)) throw new ServiceException("service_unavailable");
    registered = result == 10;
    if (Run(binary, "--start") != 0) throw new ServiceException("service_unavailable");
  }

  /// <summary>
  /// Reverses Activate: stops the new service, and removes the registration Activate made.
  /// </summary>
  internal void Undo(string app) {
    if (!activated) return;
    string binary = Path.Combine(app, "LanviTia.Service.exe");
    if (Run(binary, "--stop") is not (0 or 10 or 11) || (registered && Run(binary, "--remove") != 0))
      throw new ServiceException("service_unavailable");
  }

  /// <summary>
  /// Runs app\LanviTia.Desktop.exe with that one argument and requires exit code 0 within the
  /// time given.
  /// </summary>
  internal static void CheckApp(string app, string argument, int milliseconds) {
    if (Run(Path.Combine(app, "LanviTia.Desktop.exe"), argument, milliseconds) != 0)
      throw new ServiceException("untrusted_install");
  }

  /// <summary>
  /// The exit code of binary with one argument; a start failure or timeout is -1, after the
  /// process tree is killed and its exit awaited (up to 30 s). StopAndWait inside --stop waits up
  /// to 250 s, hence 300 s.
  /// </summary>
  private static int Run(string binary, string argument, int milliseconds = 300000) {
    try {
      using Process process = Process.Start(new ProcessStartInfo(binary) {
        UseShellExecute = false,
        CreateNoWindow = true,
        WorkingDirectory = Path.GetDirectoryName(binary),
        ArgumentList = { argument }
      }) ?? throw new InvalidOperationException();
      if (process.WaitForExit(milliseconds)) return process.ExitCode;
      try { process.Kill(entireProcessTree: true); } catch {}
      process.WaitForExit(30000);
      return -1;
    } catch {
      return -1;
    }
  }

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int id);
  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags,
                                                        StringBuilder name, ref int size);

  /// <summary>
  /// The image path through PROCESS_QUERY_LIMITED_INFORMATION; null for a process that has gone
  /// or cannot be opened (the system's own).
  /// </summary>
  private static string? ImageOf(int pid) {
    using SafeProcessHandle handle = OpenProcess(0x1000, false, pid);
    if (handle.IsInvalid) return null;
    var name = new StringBuilder(32768);
    int size = name.Capacity;
    return QueryFullProcessImageNameW(handle, 0, name, ref size) ? name.ToString(0, size) : null;
  }
}
