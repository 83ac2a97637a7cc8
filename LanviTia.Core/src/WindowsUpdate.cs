/*
 * Derives a hashed trial device identifier, verifies a signed update manifest, and unpacks an
 * update zip. Verify parses a JSON envelope, checks an ECDSA P-256 signature over its payload,
 * then validates every manifest field against the running version. Extract validates every archive
 * entry before writing anything, and then writes only entries under app/ into a new directory.
 * Failures surface as a ServiceException carrying a fixed code, except that cancellation in
 * Extract is rethrown unchanged.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanviTia.Core;

public static class TrialDeviceClaim
{
    /// <summary>
    /// Any exception from the reader, and any text that is not a non-empty GUID, becomes
    /// trial_device_unavailable. Reformatting as "D" makes equivalent GUID spellings hash alike.
    /// </summary>
    public static string Create(Func<string> readInstallationId)
    {
        string text;
        try { text = readInstallationId(); }
        catch (Exception) { throw new ServiceException("trial_device_unavailable"); }
        if (!Guid.TryParse(text, out var id) || id == Guid.Empty) throw new ServiceException("trial_device_unavailable");
        var bytes = Encoding.UTF8.GetBytes("lanvitia/windows/trial-device/v1\0" + id.ToString("D"));
        try { return Convert.ToHexStringLower(SHA256.HashData(bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}

public static class WindowsUpdateArchive
{
    /// <summary>
    /// Cap on the sum of declared uncompressed sizes of all file entries.
    /// </summary>
    private const long ExpandedLimit = 512L * 1024 * 1024;
    public static void Extract(Stream source, string destination, CancellationToken cancellationToken = default)
    {
        try
        {
            // Needs a seekable source of 1..ArchiveLimit bytes and a destination that does not
            // exist yet. Every bare throw becomes invalid_update_archive.
            if (!source.CanSeek || source.Length is < 1 or > WindowsUpdateManifest.ArchiveLimit || Directory.Exists(destination)) throw new();
            using var archive = new ZipArchive(source, ZipArchiveMode.Read, true);
            // Four is the minimum because four specific files are required below.
            if (archive.Entries.Count is < 4 or > 4096) throw new();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var entries = new List<(ZipArchiveEntry Entry, string Path)>();
            long expanded = 0;
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = entry.FullName;
                // Trailing slashes are stripped so that files and directories share one
                // case-insensitive name set. Case-only duplicates are therefore rejected.
                var path = name.EndsWith('/') ? name[..^1] : name;
                if (path.Length is < 1 or > 240 || !Regex.IsMatch(path, @"^[A-Za-z0-9_.-]+(?:/[A-Za-z0-9_.-]+)*$") || !names.Add(path)) throw new();
                foreach (var component in path.Split('/'))
                {
                    var basename = component.Split('.')[0];
                    // Rejects dot components, trailing dots and reserved device names even with an
                    // extension. For example, "nul.txt" has basename "nul".
                    if (component is "." or ".." || component.EndsWith('.') || Regex.IsMatch(basename, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase)) throw new();
                }
                // The high 16 bits hold a Unix mode when present. Its type must be 0x4000 for
                // directory names, 0x8000 for file names, or zero, so symbolic links fail.
                // Attribute 0x400 (reparse point) is also refused.
                var mode = entry.ExternalAttributes >> 16 & 0xF000;
                if ((mode != 0 && mode != (name.EndsWith('/') ? 0x4000 : 0x8000)) || (entry.ExternalAttributes & 0x400) != 0) throw new();
                if (name.EndsWith('/'))
                {
                    // Directory entries must be empty and lie at or under app.
                    if (entry.Length != 0 || (path != "app" && !path.StartsWith("app/", StringComparison.Ordinal))) throw new();
                    continue;
                }
                if (!path.StartsWith("app/", StringComparison.Ordinal) && path is not ("install-lanvitia-windows.ps1" or "install-lanvitia-shortcut.ps1" or "INSTALL.txt")) throw new();
                // Beyond 1 MiB, a ratio above 200 is refused. For example, 300 MiB stored in 1 MiB
                // gives 300.
                if (entry.Length > ExpandedLimit || (entry.Length > 1048576 && (entry.CompressedLength == 0 || entry.Length / entry.CompressedLength > 200))) throw new();
                // Overflow throws and ends up as invalid_update_archive.
                expanded = checked(expanded + entry.Length);
                if (expanded > ExpandedLimit) throw new();
                entries.Add((entry, path));
            }
            foreach (var required in new[] { "app/LanviTia.Desktop.exe", "install-lanvitia-windows.ps1", "install-lanvitia-shortcut.ps1", "INSTALL.txt" })
            if (!entries.Any(x => x.Path == required)) throw new();
            // A file may not have another file entry as an ancestor, for example "app/x" together
            // with "app/x/y".
            var all = entries.Select(x => x.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var item in entries)
            {
                var path = item.Path;
                var parent = path.IndexOf('/');
                while (parent >= 0) { if (all.Contains(path[..parent])) throw new(); parent = path.IndexOf('/', parent + 1); }
            }
            // Reached only after every entry has passed validation.
            Directory.CreateDirectory(destination);
            foreach (var (entry, path) in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The scripts and INSTALL.txt are checked but never written. The "app/" prefix is
                // dropped, so the executable lands directly in the destination.
                if (!path.StartsWith("app/", StringComparison.Ordinal)) continue;
                var output = Path.Combine(destination, path[4..].Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                using var entryStream = entry.Open();
                using var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[65536]; long read = 0;
                // The actual byte count must equal the declared Length. A stream that is longer or
                // shorter is rejected.
                for (int n; (n = entryStream.Read(buffer)) > 0;) { cancellationToken.ThrowIfCancellationRequested(); read += n; if (read > entry.Length) throw new(); target.Write(buffer, 0, n); }
                if (read != entry.Length) throw new();
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { throw new ServiceException("invalid_update_archive"); }
    }
}

public sealed record WindowsUpdateManifest(string Version, int VersionCode, int MinOsBuild, string DownloadPath, long SizeBytes, string Sha256, string ReleaseNotes)
{
    public const int ManifestLimit = 32 * 1024;
    public const long ArchiveLimit = 180L * 1024 * 1024;
    /// <summary>
    /// Requires 64 lowercase hex characters and a constant-time SHA-256 match. Anything else throws
    /// update_changed.
    /// </summary>
    public static void RequireEnvelopeHash(byte[] envelope, string expected)
    {
        if (!Regex.IsMatch(expected, "^[0-9a-f]{64}$") || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(envelope), Convert.FromHexString(expected))) throw new ServiceException("update_changed");
    }
    public static WindowsUpdateManifest Verify(byte[] envelope, byte[] spki, int currentCode, string currentVersion)
    {
        try
        {
            // Envelope must be 1 byte to 32 KiB, current code at least 1, and current version
            // canonical.
            if (envelope.Length is 0 || envelope.Length > ManifestLimit || currentCode < 1 || !CanonicalVersion(currentVersion, out var current)) throw new();
            using var document = JsonDocument.Parse(envelope, new JsonDocumentOptions { MaxDepth = 4 });
            var outer = Fields(document.RootElement, "payload", "signature"); var payload = CanonicalBase64(outer["payload"]); var signature = CanonicalBase64(outer["signature"]);
            // A DER-encoded P-256 signature is at most 72 bytes.
            if (payload.Length is 0 || payload.Length > ManifestLimit || signature.Length is < 8 or > 72) throw new();
            using var key = ECDsa.Create(); key.ImportSubjectPublicKeyInfo(spki, out var read);
            // The key blob must be consumed completely and must be a 256-bit key on the P-256
            // curve. The signature covers the raw payload bytes.
            if (read != spki.Length || key.KeySize != 256 || key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7" || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) throw new();
            using var manifest = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 4 });
            var f = Fields(manifest.RootElement, "schema", "product", "channel", "architecture", "version", "version_code", "min_os_build", "download_path", "size_bytes", "sha256", "release_notes");
            if (Number(f["schema"]) != 1 || String(f["product"]) != "lanvitia-windows" || String(f["channel"]) != "preview" || String(f["architecture"]) != "x64") throw new();
            var version = String(f["version"]); var path = String(f["download_path"]); var sha = String(f["sha256"]); var notes = String(f["release_notes"]); var code = Number(f["version_code"]); var min = Number(f["min_os_build"]); var size = Number(f["size_bytes"]);
            // Code and version must move in the same direction. From 5/1.2.0, 6/1.3.0 passes but
            // 6/1.1.0 fails, and an equal code requires an equal version. The path must follow
            // from the version. Notes must be non-blank, at most 4000 runes and 16000 bytes, with
            // no control characters other than newline and tab, and no DEL.
            if (!CanonicalVersion(version, out var next) || code is < 1 or > int.MaxValue || min is < 19041 or > int.MaxValue || path != "/downloads/LanviTia-Windows-" + version + "-preview-x64.zip" || code == currentCode && next != current || code != currentCode && Math.Sign(code - currentCode) != Math.Sign(next.CompareTo(current)) || size is < 1 or > ArchiveLimit || !Regex.IsMatch(sha, "^[0-9a-f]{64}$") || notes.EnumerateRunes().Count() > 4000 || Encoding.UTF8.GetByteCount(notes) > 16000 || string.IsNullOrWhiteSpace(notes) || notes.Any(c => c < ' ' && c is not '\n' and not '\t' || c == 127)) throw new();
            // Raised only after full validation; the filter lets it escape while every other
            // failure becomes invalid_update_manifest.
            if (code < currentCode) throw new ServiceException("stale_update_catalog");
            return new WindowsUpdateManifest(version, (int)code, (int)min, path, size, sha, notes);
        }
        catch (ServiceException exception) when (exception.Code == "stale_update_catalog") { throw; }
        catch { throw new ServiceException("invalid_update_manifest"); }
    }
    private static bool CanonicalVersion(string text, out Version version)
    {
        version = new Version(0, 0, 0);
        // Three parts, each 0 or 1–999 with no leading zeros, so text and Version comparison
        // agree.
        if (!Regex.IsMatch(text, @"^(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})$")) return false;
        return System.Version.TryParse(text, out version!);
    }
    private static Dictionary<string, JsonElement> Fields(JsonElement obj, params string[] names)
    {
        if (obj.ValueKind != JsonValueKind.Object) throw new();
        var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Unknown names and repeated keys fail. The count check then rejects missing names.
        foreach (var p in obj.EnumerateObject()) if (!names.Contains(p.Name, StringComparer.Ordinal) || !result.TryAdd(p.Name, p.Value)) throw new();
        if (result.Count != names.Length) throw new(); return result;
    }
    private static string String(JsonElement value) { if (value.ValueKind != JsonValueKind.String) throw new(); return value.GetString()!; }
    private static long Number(JsonElement value) { if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result)) throw new(); return result; }
    /// <summary>
    /// The round trip rejects text that still decodes but is not exactly canonical, such as text
    /// with embedded whitespace.
    /// </summary>
    private static byte[] CanonicalBase64(JsonElement value) { var text = String(value); var bytes = Convert.FromBase64String(text); if (Convert.ToBase64String(bytes) != text) throw new(); return bytes; }
}
