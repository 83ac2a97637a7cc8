using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using LanviTia.Core;
using LanviTia.WindowsService;

namespace LanviTia.Desktop;

/// <summary>
/// Hands an update from the user's client to an elevated worker that runs from a protected copy
/// of the launcher, outside the App folder that the update swaps.
/// </summary>
internal static class WindowsUpdateHandoff {
  /// <summary>
  /// The files of the launcher that the protected copy needs; the exe is required, the others are
  /// copied when the installation has them (a single-file build has only the exe).
  /// </summary>
  private static readonly string[] LauncherFiles = {
    "LanviTia.Desktop.exe", "LanviTia.Desktop.dll", "LanviTia.Core.dll",
    "LanviTia.Desktop.runtimeconfig.json", "LanviTia.Desktop.deps.json"
  };

  /// <summary>
  /// Unelevated: the installed client asks Windows for consent to stage. Elevated: the staged
  /// copy starts as the worker, which waits for parentPid (the original app).
  /// </summary>
  internal static ProcessStartInfo StageStartInfo(string id, string manifestHash, int parentPid, bool elevated) {
    if (!elevated)
      return new(InstalledPaths.Desktop) {
        UseShellExecute = true,
        Verb = "runas",
        WorkingDirectory = Path.GetDirectoryName(InstalledPaths.Desktop),
        ArgumentList = { "--stage-update", id, manifestHash }
      };
    string directory = LauncherDirectory(id);
    return new(Path.Combine(directory, "LanviTia.Desktop.exe")) {
      UseShellExecute = false,
      WorkingDirectory = directory,
      ArgumentList = { "--apply-update-worker", id, manifestHash,
                       parentPid.ToString(CultureInfo.InvariantCulture) }
    };
  }

  /// <summary>
  /// Program Files\LanviTia\.updater-ID, which only SYSTEM and Administrators can write.
  /// </summary>
  private static string LauncherDirectory(string id) => Path.GetFullPath(Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LanviTia", ".updater-" + id));

  internal static bool ProtectedLauncherLocation(string? directory, string id) =>
    directory is not null && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)),
                                           LauncherDirectory(id), StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// An elevated worker would start an elevated client, so only an unelevated one restarts it.
  /// </summary>
  internal static bool AutoRestartClient(bool elevated) => !elevated;

  internal static DirectorySecurity ProtectedDirectoryAcl() =>
    Protect(new DirectorySecurity(), InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);

  internal static FileSecurity ProtectedFileAcl() => Protect(new FileSecurity(), InheritanceFlags.None);

  /// <summary>
  /// Owner Administrators, no inherited rules; full control for SYSTEM and Administrators, read and
  /// execute for Users.
  /// </summary>
  private static T Protect<T>(T acl, InheritanceFlags inheritance) where T : FileSystemSecurity {
    acl.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
    acl.SetAccessRuleProtection(true, false);
    foreach (var (sid, rights) in new[] {
      (WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl),
      (WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl),
      (WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize)
    })
      acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), rights, inheritance,
                                                 PropagationFlags.None, AccessControlType.Allow));
    return acl;
  }

  /// <summary>
  /// --stage-update, elevated through the consent prompt: copies the installed launcher into the
  /// protected location, created with the protected ACLs, and starts the worker from there for
  /// the app that asked for consent (this process's parent).
  /// </summary>
  internal static void Stage(WindowsUpdateCommand command) {
    int original = ParentProcessId();
    var directory = new DirectoryInfo(LauncherDirectory(command.Id));
    // An existing folder would keep its own ACL, so only a new one is used.
    if (directory.Exists || File.Exists(directory.FullName))
      throw new ServiceException("untrusted_install");
    directory.Create(ProtectedDirectoryAcl());
    string source = Path.GetDirectoryName(InstalledPaths.Desktop)!;
    foreach (string name in LauncherFiles) {
      string from = Path.Combine(source, name);
      if (name != "LanviTia.Desktop.exe" && !File.Exists(from)) continue;
      using var input = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read);
      using FileStream output = new FileInfo(Path.Combine(directory.FullName, name)).Create(
        FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 64 * 1024, FileOptions.None,
        ProtectedFileAcl());
      input.CopyTo(output);
      output.Flush(true);
    }
    using Process worker = Process.Start(StageStartInfo(command.Id, command.ManifestHash, original, true))
      ?? throw new ServiceException("untrusted_install");
  }

  /// <summary>
  /// --apply-update-worker: runs only from the protected copy, after the original app has exited.
  /// </summary>
  internal static async Task RunWorkerAsync(WindowsRuntimeFiles runtime, WindowsUpdateCommand command,
                                            int currentCode, string currentVersion) {
    if (!ProtectedLauncherLocation(AppContext.BaseDirectory, command.Id))
      throw new ServiceException("untrusted_install");
    try {
      using Process parent = Process.GetProcessById(command.ParentPid);
      await parent.WaitForExitAsync();
    } catch (ArgumentException) {
      // The original app has already exited.
    }
    await WindowsUpdateWorker.RunAsync(runtime, Convert.FromBase64String(WindowsUpdateIdentity.PublicKey),
                                       currentCode, currentVersion, command.ManifestHash);
  }

  /// <summary>
  /// PROCESS_BASIC_INFORMATION; the last field is the id of the process that created this one,
  /// which for a consent-prompt start is the app that asked for it.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct BasicInformation {
    public nint ExitStatus, PebBaseAddress, AffinityMask, BasePriority, UniqueProcessId, InheritedFromUniqueProcessId;
  }

  [DllImport("ntdll.dll")]
  private static extern int NtQueryInformationProcess(nint process, int kind, out BasicInformation info,
                                                      int length, out int returned);
  [DllImport("kernel32.dll")]
  private static extern nint GetCurrentProcess();

  private static int ParentProcessId() {
    if (NtQueryInformationProcess(GetCurrentProcess(), 0, out BasicInformation info,
                                  Marshal.SizeOf<BasicInformation>(), out _) != 0 ||
        info.InheritedFromUniqueProcessId <= 0 || info.InheritedFromUniqueProcessId > int.MaxValue)
      throw new ServiceException("untrusted_install");
    return (int)info.InheritedFromUniqueProcessId;
  }
}
