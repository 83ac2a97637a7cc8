/*
 * Builds zip packages and signed manifest envelopes in memory, serves them through UpdateServer,
 * and runs check, download and extract with a client pinned to Signer's public key. Refused
 * updates are checked by their ServiceException code and by the staging folder never appearing.
 * Each test instance works in its own temporary folder, which is deleted on dispose.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using LanviTia.Core;

namespace LanviTia.Tests;

/// <summary>
/// The update jobs of Core through WindowsUpdateClient with a handler that answers as the update
/// server does, and the folder swap of WindowsUpdateTransaction. The signing key is made here.
/// </summary>
public sealed class CoreUpdateTests : IDisposable
{
    /// <summary>
    /// A P-256 key shared by all tests; the client is built with its public half, so an envelope
    /// signed by any other key fails.
    /// </summary>
    static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Files every package carries; only entries under app/ reach the destination, and the root
    /// scripts and INSTALL.txt are left out.
    /// </summary>
    static readonly string[] Layout = ["app/LanviTia.Desktop.exe", "install-lanvitia-windows.ps1", "install-lanvitia-shortcut.ps1", "INSTALL.txt"];
    readonly string root = Directory.CreateTempSubdirectory("lanvitia-update-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Each entry's text is "content of " plus its name, so an extracted file can be traced back to
    /// its entry.
    /// </summary>
    static byte[] Zip(IEnumerable<string> names)
    {
        using var buffer = new MemoryStream();
        // leaveOpen is true so the archive can be disposed, writing its central directory, before
        // the buffer is read.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            foreach (var name in names) { using var entry = new StreamWriter(zip.CreateEntry(name).Open()); entry.Write("content of " + name); }
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Signs the exact serialized payload bytes as a DER SHA-256 signature and base64-encodes both.
    /// size_bytes and sha256 describe the package given here, which may differ from what is served.
    /// </summary>
    static byte[] Envelope(ECDsa key, string version, int code, byte[] package)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, product = "lanvitia-windows", channel = "preview", architecture = "x64", version, version_code = code, min_os_build = 19041, download_path = $"/downloads/LanviTia-Windows-{version}-preview-x64.zip", size_bytes = package.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(package)), release_notes = "Fixes." });
        var signature = key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
    }

    /// <summary>
    /// Serves the envelope only at the client's exact ManifestUri and the package at any path under
    /// /downloads/; everything else is 404.
    /// </summary>
    sealed class UpdateServer(byte[] envelope, byte[] package) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var body = request.RequestUri == WindowsUpdateClient.ManifestUri ? envelope : request.RequestUri!.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal) ? package : null;
            return Task.FromResult(new HttpResponseMessage(body is null ? HttpStatusCode.NotFound : HttpStatusCode.OK) { RequestMessage = request, Content = new ByteArrayContent(body ?? []) });
        }
    }

    // The installed client is 1.0.1, code 2: check, download, extract.
    static async Task<string> Update(byte[] envelope, byte[] served, string destination)
    {
        // Installed version code 2 means an envelope with code 3 is newer and one with code 1 is
        // stale.
        using var client = new WindowsUpdateClient(Signer.ExportSubjectPublicKeyInfo(), 2, "1.0.1", new UpdateServer(envelope, served));
        var (manifest, _) = await client.CheckAsync();
        using var package = new MemoryStream();
        await client.DownloadAsync(manifest, package);
        package.Position = 0;
        WindowsUpdateArchive.Extract(package, destination);
        return manifest.Version;
    }

    [Fact]
    public async Task NewerSignedUpdateVerifiesDownloadsAndExtracts()
    {
        // The extra nested file checks that subfolders under app/ keep their relative path.
        var package = Zip([.. Layout, "app/lib/core.dll"]);
        var destination = Path.Combine(root, "staged");
        Assert.Equal("1.0.2", await Update(Envelope(Signer, "1.0.2", 3, package), package, destination));
        // Separators are normalized and the list ordered, so the comparison depends on neither
        // platform nor enumeration order.
        Assert.Equal(["LanviTia.Desktop.exe", "lib/core.dll"], Directory.EnumerateFiles(destination, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(destination, f).Replace('\\', '/')).Order());
        Assert.Equal("content of app/lib/core.dll", File.ReadAllText(Path.Combine(destination, "lib", "core.dll")));
    }

    [Theory]
    [InlineData("other_key", "invalid_update_manifest")]
    [InlineData("changed_byte", "invalid_update_archive")]
    [InlineData("stale_catalog", "stale_update_catalog")]
    [InlineData("outside_app", "invalid_update_archive")]
    public async Task RefusedUpdatesKeepTheirOwnCodes(string fault, string code)
    {
        // outside_app adds a file beside app/ rather than in it, which is refused rather than left
        // out.
        var package = Zip(fault == "outside_app" ? [.. Layout, "tools/run.exe"] : Layout);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // stale_catalog signs a version below the installed one; other_key signs a valid newer
        // manifest with a key the client does not hold.
        var envelope = fault == "stale_catalog" ? Envelope(Signer, "1.0.0", 1, package) : Envelope(fault == "other_key" ? other : Signer, "1.0.2", 3, package);
        var served = (byte[])package.Clone();
        // Flipping one bit in the middle keeps the served size but breaks the hash.
        if (fault == "changed_byte") { served[served.Length / 2] ^= 1; }
        var destination = Path.Combine(root, "staged");
        var error = await Assert.ThrowsAsync<ServiceException>(() => Update(envelope, served, destination));
        Assert.Equal(code, error.Code);
        // No refusal leaves a staging folder behind.
        Assert.False(Directory.Exists(destination));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TransactionSwapsFoldersAndPutsBothBackWhenRegistrationThrows(bool registrationThrows)
    {
        // Current app, staged new app, backup, and a journal file that must be gone once Apply
        // returns.
        string app = Path.Combine(root, "App"), staged = Path.Combine(root, "Stage", "App"), backup = Path.Combine(root, "App.previous"), journal = Path.Combine(root, "update.journal");
        Directory.CreateDirectory(app); File.WriteAllText(Path.Combine(app, "old.txt"), "old");
        Directory.CreateDirectory(staged); File.WriteAllText(Path.Combine(staged, "new.txt"), "new");
        var rolledBack = false;
        // The last callback sets rolledBack; the final assertion expects it to run exactly when
        // registration throws.
        void Apply() => WindowsUpdateTransaction.Apply(app, staged, backup, journal, () => { if (registrationThrows) { throw new IOException("registration failed"); } }, () => rolledBack = true);
        if (registrationThrows)
        {
            // The registration's own exception reaches the caller, with both folders back where
            // they started.
            Assert.Equal("registration failed", Assert.Throws<IOException>(Apply).Message);
            Assert.True(File.Exists(Path.Combine(app, "old.txt")));
            Assert.True(File.Exists(Path.Combine(staged, "new.txt")));
            Assert.False(Directory.Exists(backup));
        }
        else
        {
            Apply();
            // On success the staged folder becomes the app, the old app becomes the backup, and
            // the stage path is gone.
            Assert.True(File.Exists(Path.Combine(app, "new.txt")));
            Assert.True(File.Exists(Path.Combine(backup, "old.txt")));
            Assert.False(Directory.Exists(staged));
        }
        Assert.Equal(registrationThrows, rolledBack);
        // Either way the journal is removed.
        Assert.False(File.Exists(journal));
    }
}
