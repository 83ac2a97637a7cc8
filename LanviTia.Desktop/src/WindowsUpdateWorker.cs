/*
 * Downloads, verifies and installs a newer app build into Program Files\LanviTia\App. RunAsync
 * first gates on administrator rights, a 64-bit process and OS build 19041 or later. It then
 * checks the manifest envelope against the caller's hash and the signing key, downloads the
 * package into a random staging directory and extracts it. After that it validates the extracted
 * executable, the update lock and the uninstall registration. Finally it hands commit and rollback
 * delegates to WindowsUpdateTransaction.Apply. The staging directory is removed afterwards unless
 * an update journal remains on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using LanviTia.Core;

namespace LanviTia.Desktop;

public static class WindowsUpdateWorker {
  public static async Task RunAsync(WindowsRuntimeFiles runtime,
                                    byte[] publicSpki,
                                    int currentCode, string currentVersion,
                                    string expectedEnvelopeSha256,
                                    CancellationToken ct = default) {
    if (!new WindowsPrincipal(WindowsIdentity.GetCurrent())
      .IsInRole(WindowsBuiltInRole.Administrator) ||
        !Environment.Is64BitProcess ||
        Environment.OSVersion.Version.Build < 19041)
      throw new ServiceException("update_not_supported");
    // The expected hash must be exactly 64 lowercase hex digits. An uppercase digest fails here
    // with invalid_update_manifest.
    if (!Regex.IsMatch(expectedEnvelopeSha256, "^[0-9a-f]{64}$"))
      throw new ServiceException("invalid_update_manifest");
    var programFiles = Environment.GetFolderPath(
      Environment.SpecialFolder.ProgramFiles);
    string app = Path.Combine(programFiles, "LanviTia", "App");
    string machine = Path.Combine(programFiles, "LanviTia");
    string lockPath = Path.Combine(machine, ".update-lock");
    // Both the installed tree and the lock file are checked before anything is created under
    // Program Files.
    runtime.RequireTrustedTree(app);
    runtime.RequireSafeUpdateLock(lockPath);
    string targetVersion = "";
    // The staging and backup names get a random 32-hex-digit suffix, so a leftover directory from
    // an earlier run never collides with these.
    string stage = Path.Combine(machine, ".update-" + Guid.NewGuid()
      .ToString("N"));
    string backup = Path.Combine(machine, ".backup-" + Guid.NewGuid()
      .ToString("N"));
    // A journal at this path marks an unfinished transaction. The check further down and the
    // cleanup in finally both depend on it.
    string journal = Path.Combine(machine, ".update-in-progress.json");
    WindowsServiceUpdate? serviceUpdate = null;
    try {
      Directory.CreateDirectory(stage);
      string zip = Path.Combine(stage, "package.zip");
      string extracted = Path.Combine(stage, "App");
      using (var client = new WindowsUpdateClient(publicSpki,
                                                  currentCode,
                                                  currentVersion)) {
        var (manifest, envelope) =
          await client.CheckAsync(ct);
        // The raw envelope must match the caller-supplied digest before any manifest field is
        // acted on.
        WindowsUpdateManifest.RequireEnvelopeHash(envelope,
                                                  expectedEnvelopeSha256);
        // An equal version code is rejected too. For example, a current code of 42 with a manifest
        // code of 42 gives update_not_newer.
        if (manifest.VersionCode <= currentCode)
          throw new ServiceException("update_not_newer");
        if (Environment.OSVersion.Version.Build < manifest.MinOsBuild)
          throw new ServiceException("update_not_supported");
        // The manifest is re-derived from the same envelope with the public key. This verified
        // copy replaces the earlier one, so the target version and the download both use it.
        manifest = WindowsUpdateManifest.Verify(envelope, publicSpki,
                                                currentCode, currentVersion);
        targetVersion = manifest.Version;
        // CreateNew throws if package.zip already exists. FileShare.None keeps other openers out
        // while it is written.
        using (var output = new FileStream(zip,
                                           FileMode.CreateNew,
                                           FileAccess.Write,
                                           FileShare.None, 64 * 1024,
                                           true)) {
          await client.DownloadAsync(manifest, output, null, ct);
          await output.FlushAsync(ct);
        }
        // The zip is reopened read-only with FileShare.None, so no other handle can be opened on
        // it during extraction.
        using var verified = new FileStream(zip, FileMode.Open,
                                            FileAccess.Read, FileShare.None);
        WindowsUpdateArchive.Extract(verified, extracted, ct);
      }
      // The extracted executable's version resource must match the manifest. For example, a
      // manifest version of 1.4.2 requires a FileVersion of 1.4.2.0.
      var appInfo = FileVersionInfo.GetVersionInfo(
        Path.Combine(extracted, "LanviTia.Desktop.exe"));
      if (appInfo.ProductName != "LanviTia.Desktop" ||
          appInfo.OriginalFilename != "LanviTia.Desktop.dll" ||
          appInfo.FileVersion != targetVersion + ".0")
        throw new ServiceException("invalid_update_archive");
      // This is the last cancellation point, because Apply receives no token.
      ct.ThrowIfCancellationRequested();
      runtime.RequireSafeServiceInstaller(extracted);
      serviceUpdate = new WindowsServiceUpdate(extracted);
      // The lock file must already exist. It stays held with FileShare.None until the try scope
      // ends, which keeps a second update out.
      using var lockStream = new FileStream(lockPath, FileMode.Open,
                                            FileAccess.Read, FileShare.None);
      // The tree check is repeated now that the lock is held.
      runtime.RequireTrustedTree(app);
      // If this throws, the finally block sees the journal and leaves the staging directory in
      // place.
      if (File.Exists(journal) || Directory.Exists(journal))
        throw new ServiceException("update_recovery_required");
      using var hklm = RegistryKey.OpenBaseKey(
        RegistryHive.LocalMachine, RegistryView.Registry64);
      // The key is opened writable for the DisplayVersion change. If it is missing, the update
      // fails with update_registration_error.
      using var registration = hklm.OpenSubKey(
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\LanviTia",
        true) ??
        throw new ServiceException("update_registration_error");
      // The registration must name LanviTia, point at this exact App folder (case-insensitive),
      // carry no uninstall or modify commands, and hold DisplayVersion as a string.
      if (!Equals(registration.GetValue("DisplayName"), "LanviTia") ||
          !string.Equals(registration.GetValue("InstallLocation") as string,
                         app, StringComparison.OrdinalIgnoreCase) ||
          registration.GetValue("UninstallString") != null ||
          registration.GetValue("QuietUninstallString") != null ||
          registration.GetValue("ModifyPath") != null ||
          registration.GetValueKind("DisplayVersion") !=
            RegistryValueKind.String)
        throw new ServiceException("update_registration_error");
      string previousVersion = registration.GetValue("DisplayVersion") as
        string ?? throw new ServiceException("update_registration_error");
      // For example, a current version of 1.4.1 requires a registered version of 1.4.1-preview.
      if (previousVersion != currentVersion + "-preview")
        throw new ServiceException("update_registration_error");
      // The first delegate runs the install checks, activates the new service and only then
      // records the new DisplayVersion. Any throw before that leaves the registry unchanged. The
      // second delegate undoes the service change and writes back the previous version.
      WindowsUpdateTransaction.Apply(
        app, extracted, backup, journal,
        () => {
          VerifyInstalledApp(app);
          WindowsServiceUpdate.CheckApp(app, "--prepare-vpn", 180000);
          serviceUpdate.Activate(app);
          registration.SetValue("DisplayVersion",
                                targetVersion + "-preview",
                                RegistryValueKind.String);
          registration.Flush();
        },
        () => {
          serviceUpdate.Undo(app);
          registration.SetValue("DisplayVersion", previousVersion,
                                RegistryValueKind.String);
          registration.Flush();
        },
        null,
        serviceUpdate.StopPrevious,
        serviceUpdate.RestorePrevious);
    } finally {
      // Staging is deleted only when no journal exists, and deletion errors are ignored.
      if (!File.Exists(journal) && !Directory.Exists(journal)) {
        try {
          if (Directory.Exists(stage)) Directory.Delete(stage, true);
        } catch {}
      }
    }
  }
  /// <summary>
  /// Runs the installed app in --verify-install mode through CheckApp.
  /// </summary>
  static void VerifyInstalledApp(string app) =>
    WindowsServiceUpdate.CheckApp(app, "--verify-install", 30000);
}
