namespace LanviTia.Desktop;

/// <summary>
/// These are fixed SHA-256 values, written as 64 lowercase hexadecimal characters.
/// </summary>
internal static class WindowsServiceIdentity {
  internal const string Sha256 =
    "e462edd7a4e4c80193a3567b28fcf52c15bf7f2b55fef5556e4057032b932ec5";
}

internal static class WindowsRuntimeIdentity {
  internal const string HelperHash =
    "92b2855431c43a4df56a90bc1af8cb380c53fef508d77eefc9daef423a9e51f2";
}

internal enum SessionRestoreStatus { Missing, Restored, Retry, Cleared }
