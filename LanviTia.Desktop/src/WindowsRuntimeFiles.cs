/*
 * Verifies and pins the desktop's native runtime files and checks that installed directories match
 * the expected layout. OpenVerified refuses reparse points on a file and on its ancestors, then
 * compares the SHA-256 of the read-locked stream with a pinned hash. Acquire and
 * AcquireSplitTunnelFiles keep those streams open so the files stay unchanged while a process or
 * driver uses them. KeygenAsync runs the pinned helper with a deadline and bounded output. The
 * Require* methods check directories and files through the shared InstalledPaths rules and turn
 * failures into ServiceException codes.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using LanviTia.Core;
using LanviTia.WindowsService;

namespace LanviTia.Desktop;

public sealed class WindowsRuntimeFiles {
  private readonly string helperHash;
  private readonly string wintunHash;

  public WindowsRuntimeFiles(string helperSha256, string wintunSha256) {
    // A null or malformed hash fails construction, so every later OpenVerified call has 64 hex
    // digits to decode.
    helperHash = ValidateHash(helperSha256);
    wintunHash = ValidateHash(wintunSha256);
  }

  /// <summary>
  /// Both paths sit next to the running assembly, so the directory the app runs from decides which
  /// files get checked.
  /// </summary>
  public string HelperPath => Path.Combine(AppContext.BaseDirectory, "lanvitia-tunnel.exe");
  public string WintunPath => Path.Combine(AppContext.BaseDirectory, "wintun.dll");

  private static string ValidateHash(string? hash) {
    if (hash is null || !Regex.IsMatch(hash, "^[0-9a-fA-F]{64}$"))
      throw new ServiceException("runtime_integrity_error");
    return hash.ToLowerInvariant();
  }

  public void Verify() {
    // Opens and hashes all three files, then releases them at once; only success or the thrown
    // error matters.
    using (Acquire()) { }
  }

  // Keep CreateProcess on the exact inode whose hash was verified.
  public IDisposable Acquire() {
    FileStream? helper = null; FileStream? wintun = null; FileStream? service = null;
    try {
      helper = OpenVerified(HelperPath, helperHash);
      wintun = OpenVerified(WintunPath, wintunHash);
      service = OpenVerified(Path.Combine(AppContext.BaseDirectory, "LanviTia.Service.exe"),
        WindowsServiceIdentity.Sha256);
      return new HeldFiles(helper, wintun, service);
    } catch {
      helper?.Dispose();
      wintun?.Dispose();
      service?.Dispose();
      throw new ServiceException("runtime_integrity_error");
    }
  }

  private static FileStream OpenVerified(string path, string expected) {
    // Walks from the file's directory up to the volume root. A junction or symlink at any level
    // could redirect the path, so any reparse point aborts.
    for (DirectoryInfo? directory = new(Path.GetDirectoryName(path)!); directory is not null; directory = directory.Parent)
      if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new Exception();
    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new Exception();
    var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    try {
      // Hash through the exact read-locked inode; no pathname/TOCTOU gap remains.
      if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expected), SHA256.HashData(stream))) throw new Exception();
      return stream; // Hold FILE_SHARE_READ so no write/replace of this inode can begin.
    } catch {
      stream.Dispose(); throw;
    }
  }

  public async Task<(string Private, string Public)> KeygenAsync(CancellationToken ct = default) {
    using IDisposable pinned = Acquire();
    using var process = new Process { StartInfo = new(HelperPath, "--keygen") {
      UseShellExecute = false, CreateNoWindow = true,
      RedirectStandardOutput = true, RedirectStandardError = true,
      WorkingDirectory = AppContext.BaseDirectory
    }};
    try {
      if (!process.Start()) throw new Exception();
      // The ten-second deadline is linked to ct. If only the deadline fires, the cancellation
      // falls to the general catch and becomes key_generation_failed, while a caller cancellation
      // is rethrown unchanged.
      using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
      deadline.CancelAfter(TimeSpan.FromSeconds(10));
      // Both pipes are read while the exit wait runs. Each read is capped at 1024 characters, and
      // the stderr text is thrown away.
      Task<string> stdout = ReadBoundedAsync(process.StandardOutput, 1024, deadline.Token);
      Task<string> stderr = ReadBoundedAsync(process.StandardError, 1024, deadline.Token);
      await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
      string output = await stdout.ConfigureAwait(false);
      await stderr.ConfigureAwait(false);
      if (process.ExitCode != 0) throw new Exception();
      using var json = JsonDocument.Parse(output);
      var document = json.RootElement;
      // The output must be an object with exactly two members, private_key and public_key, and
      // both must be strings. An extra member, or a number in either place, fails.
      if (document.ValueKind != JsonValueKind.Object || document.EnumerateObject().Count() != 2
          || !document.TryGetProperty("private_key", out JsonElement priv)
          || !document.TryGetProperty("public_key", out JsonElement pub)
          || priv.ValueKind != JsonValueKind.String || pub.ValueKind != JsonValueKind.String) throw new Exception();
      string privateKey = priv.GetString()!; string publicKey = pub.GetString()!;
      if (!Key(privateKey) || !Key(publicKey)) throw new Exception();
      return (privateKey, publicKey);
    } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
      try { process.Kill(entireProcessTree: true); } catch {}
      throw;
    } catch {
      try { process.Kill(entireProcessTree: true); } catch {}
      throw new ServiceException("key_generation_failed");
    }
  }

  /// <summary>
  /// Accepts exactly 64 lowercase hex digits with at least one digit other than 0; uppercase hex
  /// fails here.
  /// </summary>
  internal static bool Key(string? s) =>
    s is not null && Regex.IsMatch(s, "^[0-9a-f]{64}$") && s.Any(c => c != '0');

  internal static async Task<string> ReadBoundedAsync(StreamReader reader, int max, CancellationToken ct) {
    // The one slot beyond max is how overflow is detected. With max 1024 the loop reads up to 1025
    // characters: a count of 1025 throws runtime_protocol_error, and 1024 or fewer returns the
    // text read before end of stream.
    char[] buffer = new char[max + 1];
    int count = 0;
    while (count < buffer.Length) {
      int read = await reader.ReadAsync(buffer.AsMemory(count, buffer.Length - count), ct).ConfigureAwait(false);
      if (read == 0) break;
      count += read;
    }
    if (count > max) throw new ServiceException("runtime_protocol_error");
    return new string(buffer, 0, count);
  }

  public void RequireTrustedInstall() {
    try {
    // Require the ordinary Program Files\LanviTia\App layout. A loose directory must
    // never inherit bootstrap authority from an installation root above it.
    if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)),
        InstalledPaths.App, StringComparison.OrdinalIgnoreCase)) throw new Exception();
    // The same tree walk as the service's start: the three roots, then everything below App.
    InstalledPaths.CheckTree(default);
    // Runs only after the path and tree checks pass. An exception from any of the three steps,
    // including Verify, is replaced by untrusted_install.
    Verify();
    } catch { throw new ServiceException("untrusted_install"); }
  }

  // The entry and link checks are the service's own (InstalledPaths), shared with the desktop.
  private static void CheckEntry(FileSystemInfo entry) => InstalledPaths.CheckEntry(entry);

  private static void CheckNoHardlinks(string path) => InstalledPaths.CheckNoHardlinks(path);

  // Protected by the already-trusted, non-traversable updater object. No
  // per-split launch can create or move this global lock after an admin swap.
  internal FileStream OpenNetworkLock(string path) {
    CheckEntry(new FileInfo(path));
    // FileShare.None gives this stream sole use of the lock file, so a second opener fails while
    // it is held.
    var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
    try {
      // Checked on the open handle rather than on the path: the file must have exactly one link,
      // and 0x400 is the reparse-point attribute bit.
      if (!GetFileInformationByHandle(stream.SafeFileHandle, out FileInformation info)
          || info.NumberOfLinks != 1 || (info.Attributes & 0x400) != 0)
        throw new ServiceException("untrusted_install");
      return stream;
    } catch { stream.Dispose(); throw; }
  }

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation info);
  /// <summary>
  /// Accepts only a directory below Program Files\LanviTia. It checks every entry from that
  /// directory up to and including Program Files, then checks the service binary and its link
  /// count.
  /// </summary>
  internal void RequireSafeServiceInstaller(string directory) {
    string trusted = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LanviTia");
    string full = Path.GetFullPath(directory);
    // Appending the separator keeps a sibling such as "LanviTia-x" from matching the prefix.
    if (!full.StartsWith(trusted + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
      throw new ServiceException("untrusted_install");
    for (DirectoryInfo? i = new(full); i is not null; i = i.Parent) {
      CheckEntry(i);
      // The break comes after CheckEntry. For Program Files\LanviTia\x the loop checks x, then
      // LanviTia, then Program Files, and stops there.
      if (string.Equals(i.FullName, Path.GetDirectoryName(trusted), StringComparison.OrdinalIgnoreCase)) break;
    }
    string binary = Path.Combine(full, "LanviTia.Service.exe");
    CheckEntry(new FileInfo(binary));
    CheckNoHardlinks(binary);
  }
  // Do not let a disposable runtime asset or directory screen advertise a
  // client mode that the service rejects. No kernel boundary is proven yet.
  public static bool SplitTunnelReady() => false;

  // Must ultimately remain verified while CreateFileW opens \\.\Global\MullvadSplitTunnel.
  internal static readonly (string Name, string SHA256)[] SplitDriverPins = {
    ("mullvad-split-tunnel.sys", "4056b22d08115c1a83bc2cafa17de0bb17db3705eac382de77fd7935eeff7edb"),
    ("mullvad-split-tunnel.cat", "9bbd10b95a2cf2226b266a52077300c280f7782def69ebbeb892bb60505d9a5f"),
    ("mullvad-split-tunnel.inf", "4ec3c2bdefc2a1df9e4e19cd4301b5774624ea07e61add588067b16f8925f5d7")
  };
  /// <summary>
  /// Opens the three pinned driver files in list order. If one fails, the streams already opened
  /// are disposed and the original exception is rethrown; unlike Acquire, it is not mapped to a
  /// service code.
  /// </summary>
  internal static IDisposable AcquireSplitTunnelFiles() {
    // Hold FILE_SHARE_READ on every inf/sys/cat until the driver has been
    // loaded and SYSTEM has added its own persistent device-stack reference.
    var files = new List<FileStream>();
    string directory = Path.Combine(AppContext.BaseDirectory, "drivers", "split-tunnel");
    try {
      foreach ((string name, string expected) in SplitDriverPins)
        files.Add(OpenVerified(Path.Combine(directory, name), expected));
      return new SplitDriverFiles(files);
    } catch {
      foreach (FileStream stream in files) stream.Dispose();
      throw;
    }
  }

  /// <summary>
  /// Owns the three streams from Acquire, and disposing it releases their read locks.
  /// </summary>
  private sealed class HeldFiles : IDisposable {
    private readonly FileStream helper;
    private readonly FileStream wintun;
    private readonly FileStream service;
    public HeldFiles(FileStream helper, FileStream wintun, FileStream service) {
      this.helper = helper;
      this.wintun = wintun;
      this.service = service;
    }
    public void Dispose() { helper.Dispose(); wintun.Dispose(); service.Dispose(); }
  }

  private sealed class SplitDriverFiles : IDisposable {
    private readonly List<FileStream> files;
    public SplitDriverFiles(List<FileStream> files) => this.files = files;
    public void Dispose() { foreach (FileStream stream in files) stream.Dispose(); }
  }

  /// <summary>
  /// Field order must follow the Win32 BY_HANDLE_FILE_INFORMATION layout, because the values are
  /// filled in by position. Only Attributes and NumberOfLinks are read.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct FileInformation {
    public uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, Volume, SizeHigh, SizeLow, NumberOfLinks, IndexHigh, IndexLow;
  }

  /// <summary>
  /// Checks the roots, the ancestors, the whole subtree, and finally the helper and wintun hashes
  /// inside the directory. The hash streams close on return, so nothing stays pinned afterwards.
  /// </summary>
  internal void RequireTrustedTree(string directory) {
    // Root and ancestors: every entry is local and not user-writable.
    var programFiles = new DirectoryInfo(Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)));
    var appRoot = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LanviTia"));
    CheckEntry(programFiles); CheckEntry(appRoot);
    // Every ancestor between the directory and the app root too; outside the root this reaches the
    // volume root, so a user-writable ancestor fails either way.
    for (DirectoryInfo? i = new DirectoryInfo(Path.GetFullPath(directory)).Parent; i is not null
        && !string.Equals(i.FullName, appRoot.FullName, StringComparison.OrdinalIgnoreCase); i = i.Parent) CheckEntry(i);
    // Depth-first walk that starts from the directory itself. Every enumerated entry counts toward
    // a limit of 4096, and anything that is neither a file nor a directory aborts the walk.
    var pending = new Stack<DirectoryInfo>(); pending.Push(new DirectoryInfo(directory));
    int seen = 0;
    while (pending.Count > 0) {
      DirectoryInfo current = pending.Pop();
      CheckEntry(current);
      foreach (FileSystemInfo item in current.EnumerateFileSystemInfos()) {
        if (++seen > 4096) throw new Exception();
        CheckEntry(item);
        if (item is DirectoryInfo child) pending.Push(child);
        else if (item is FileInfo file) CheckNoHardlinks(file.FullName);
        else throw new Exception();
      }
    }
    using FileStream _ = OpenVerified(Path.Combine(directory, "lanvitia-tunnel.exe"), helperHash);
    using FileStream __ = OpenVerified(Path.Combine(directory, "wintun.dll"), wintunHash);
  }

  /// <summary>
  /// Applies the same entry and link checks as RequireSafeUpdateLock to a single file.
  /// </summary>
  internal void RequireTrustedResult(string file) {
    CheckEntry(new FileInfo(file)); CheckNoHardlinks(file);
  }

  internal void RequireSafeUpdateLock(string path) {
    CheckEntry(new FileInfo(path)); CheckNoHardlinks(path);
  }
}
