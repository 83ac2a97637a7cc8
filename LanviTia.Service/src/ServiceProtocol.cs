/*
 * Implements a line-based control protocol over a stream. ServiceProtocol builds and checks the
 * ASCII lines exchanged: START naming a data pipe by a 32-character hex id, OK carrying a positive
 * pid and created value, and a fixed set of error codes. It also reads or writes one
 * newline-terminated line at a time, at most Limit bytes. ServiceReply wraps a stream so each
 * instance sends at most one line, optionally waiting for an ACK line afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace LanviTia.WindowsService {
internal static class ServiceProtocol {
 internal const string Name = "LanviTiaTunnelService";
 internal const string Pipe = "LanviTia.Service.Control.v1";
 internal const string Prefix = "LanviTia-Service-";
 internal const int Version = 1;
 internal const int Limit = 256;
 internal sealed class LaunchIdentity { internal int Pid; internal long Created; }
 /// <summary>
 /// Only lowercase hex is accepted, and \A and \z anchor the whole string, so a trailing newline
 /// fails where $ would have let it pass.
 /// </summary>
 internal static bool Id(string value) { return value != null && Regex.IsMatch(value, "\\A[0-9a-f]{32}\\z"); }
 internal static bool DataPipe(string value) {
  return value != null && value.StartsWith(Prefix, StringComparison.Ordinal) && Id(value.Substring(Prefix.Length));
 }
 /// <summary>
 /// Inverse of Start: a valid id yields Prefix + id, so ParseStart(Start(name)) returns name for
 /// any name DataPipe accepts.
 /// </summary>
 internal static string ParseStart(string line) {
  if (line == null || !line.StartsWith("LANVITIA/1 START ", StringComparison.Ordinal) ||
   !Id(line.Substring("LANVITIA/1 START ".Length))) throw new InvalidDataException();
  return Prefix + line.Substring("LANVITIA/1 START ".Length);
 }
 internal static string Start(string name) {
  if (!DataPipe(name)) throw new InvalidDataException();
  return "LANVITIA/1 START " + name.Substring(Prefix.Length);
 }
 internal static LaunchIdentity ParseLaunch(string line) {
  if (line == null || !line.StartsWith("LANVITIA/1 OK ", StringComparison.Ordinal)) throw new InvalidDataException();
  string[] p = line.Substring("LANVITIA/1 OK ".Length).Split(' ');
  int pid; long created;
  // The round-trip comparison rejects forms that TryParse accepts but would not be written back,
  // such as leading zeros: "LANVITIA/1 OK 007 5" parses as pid 7 but rebuilds as "LANVITIA/1 OK 7 5" and
  // fails.
  if (p.Length != 2 || !int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out pid) ||
   pid <= 0 || !long.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out created) ||
   created <= 0 || line != "LANVITIA/1 OK " + pid.ToString(CultureInfo.InvariantCulture) + " " +
   created.ToString(CultureInfo.InvariantCulture)) throw new InvalidDataException();
  return new LaunchIdentity { Pid = pid, Created = created };
 }
 internal static bool KnownError(string code) {
  return code == "service_busy" || code == "service_unavailable" ||
   code == "service_identity_error" || code == "service_update_pending";
 }
 internal static async Task<string> ReadAsync(Stream stream, CancellationToken ct) {
  byte[] value = new byte[Limit];
  byte[] one = new byte[1];
  int used = 0;
  using(var cancel = new PipeIoCancellation(stream, ct)) try {
   while (true) {
    // Reading a single byte at a time means nothing after the newline is taken from the stream,
    // leaving later bytes for the next read.
    int n = await stream.ReadAsync(one, 0, 1, ct).ConfigureAwait(false);
    if (n == 0) throw new EndOfStreamException();
    if (one[0] == 10) {
     if (used == 0) throw new InvalidDataException();
     return Encoding.ASCII.GetString(value, 0, used);
    }
    // The length check runs before storing, so 256 printable bytes followed by a newline are
    // accepted, while a 257th non-newline byte throws.
    if (one[0] < 32 || one[0] > 126 || used >= Limit) throw new InvalidDataException();
    value[used++] = one[0];
   }
  } finally { Array.Clear(value, 0, value.Length); Array.Clear(one, 0, 1); }
 }
 internal static async Task SendAsync(Stream stream, string line, CancellationToken ct) {
  // The limit counts characters without the newline, matching ReadAsync, so any line sent here
  // fits what the reader accepts.
  if (line == null || line.Length == 0 || line.Length > Limit) throw new InvalidDataException();
  foreach (char c in line) if (c < 32 || c > 126) throw new InvalidDataException();
  var value = Encoding.ASCII.GetBytes(line + "\n");
  using(var cancel = new PipeIoCancellation(stream, ct)) try {
   await stream.WriteAsync(value, 0, value.Length, ct).ConfigureAwait(false);
   await stream.FlushAsync(ct).ConfigureAwait(false);
  } finally { Array.Clear(value, 0, value.Length); }
 }
}
internal sealed class ServiceReply {
 private readonly Stream stream;
 /// <summary>
 /// Set before the write starts, so it stays true even if the send fails or is cancelled, and any
 /// second send throws InvalidOperationException.
 /// </summary>
 internal bool Attempted { get; private set; }
 internal ServiceReply(Stream stream) { this.stream = stream; }
 internal async Task SendAndConfirmAsync(string value, CancellationToken ct) {
  await SendAsync(value, ct).ConfigureAwait(false);
  // The reply must match exactly; any other line, including an error code, throws
  // InvalidDataException.
  if (await ServiceProtocol.ReadAsync(stream, ct).ConfigureAwait(false) != "LANVITIA/1 ACK")
   throw new InvalidDataException();
 }
 internal Task SendAsync(string value, CancellationToken ct) {
  if (Attempted) throw new InvalidOperationException();
  Attempted = true;
  return ServiceProtocol.SendAsync(stream, value, ct);
 }
}
}
