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
  internal const string WintunHash =
    "e5da8447dc2c320edc0fc52fa01885c103de8c118481f683643cacc3220dafce";
}

/// <summary>
/// The public key (SubjectPublicKeyInfo, base64) that signs the update manifest: ECDSA P-256 with
/// SHA-256.
/// </summary>
internal static class WindowsUpdateIdentity {
  internal const string PublicKey =
    "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEb80KQPHW0HW+KqsulKQEsZiPMX/IfwWoM401Ch0JVSiCNHxMC1yOhGTx1sw4Zww96E0SpaZgDMRC5yk3vsp5Qw==";
}

internal enum SessionRestoreStatus { Missing, Restored, Retry, Cleared }
