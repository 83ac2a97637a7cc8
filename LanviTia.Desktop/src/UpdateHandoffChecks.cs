/*
 * Self-test for the update handoff. It builds start info and security descriptors through
 * WindowsUpdateHandoff and reports each expectation to the callback as a pass flag plus a label.
 * The checks cover the two launch modes (a UAC-elevated staging start versus a direct worker
 * start), which launcher directories are accepted, whether the client restarts itself, and the
 * ACLs given to updater directories and files. A failed expectation throws nothing, so the caller
 * decides what a false means.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

namespace LanviTia.Desktop;

internal static class UpdateHandoffChecks {
  internal static void Run(Action<bool, string> check) {
    var old = new string('a', 32);
    var candidate = new string('b', 64);
    ProcessStartInfo user = WindowsUpdateHandoff.StageStartInfo(old, candidate, 42, false);
    check(user.UseShellExecute && user.Verb == "runas" && user.ArgumentList.SequenceEqual(["--stage-update", old, candidate]),
      "normal updater requests UAC only for trusted installed bootstrap");
    // The elevated form must also carry the waiting pid, formatted as plain digits, so 42 must
    // come back as the last argument "42".
    ProcessStartInfo elevated = WindowsUpdateHandoff.StageStartInfo(old, candidate, 42, true);
    check(!elevated.UseShellExecute && elevated.Verb != "runas" && elevated.ArgumentList.SequenceEqual(["--apply-update-worker", old, candidate, "42"]),
      "elevated updater starts protected worker and waits for original app rather than launcher");
    string? directory = Path.GetDirectoryName(elevated.FileName);
    check(WindowsUpdateHandoff.ProtectedLauncherLocation(directory, old)
      && !WindowsUpdateHandoff.ProtectedLauncherLocation(Path.Combine(Path.GetTempPath(), old), old)
      && !WindowsUpdateHandoff.ProtectedLauncherLocation($"{directory}-foreign", old),
      "elevated launcher refuses user-writable and mismatched execution paths");
    check(WindowsUpdateHandoff.AutoRestartClient(false) && !WindowsUpdateHandoff.AutoRestartClient(true),
      "elevated updater does not automatically launch elevated client");
    // Both descriptors must be protected from inheritance and owned by Administrators
    // (S-1-5-32-544). Each must hold exactly three Allow rules: full control for SYSTEM (S-1-5-18)
    // and Administrators, and for Users (S-1-5-32-545) no right beyond ReadAndExecute and
    // Synchronize.
    foreach (FileSystemSecurity acl in new FileSystemSecurity[] {
      WindowsUpdateHandoff.ProtectedDirectoryAcl(), WindowsUpdateHandoff.ProtectedFileAcl()
    }) {
      check(acl.AreAccessRulesProtected
        && ((SecurityIdentifier)acl.GetOwner(typeof(SecurityIdentifier))!).Value == "S-1-5-32-544", "updater object security explicitly binds trusted owner at creation");
      FileSystemAccessRule[] acls = acl.GetAccessRules(true, true, typeof(SecurityIdentifier))
        .Cast<FileSystemAccessRule>().ToArray();
      check(acls.Length == 3 && acls.All(rule => rule.AccessControlType == AccessControlType.Allow
        && ((((SecurityIdentifier)rule.IdentityReference).Value is "S-1-5-18" or "S-1-5-32-544")
        ? rule.FileSystemRights == FileSystemRights.FullControl
        : ((SecurityIdentifier)rule.IdentityReference).Value == "S-1-5-32-545"
          && (rule.FileSystemRights & ~(FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize)) == 0)),
        "protected updater grants writes only to SYSTEM and Administrators");
    }
  }
}
