using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using LanviTia.Core;
using LanviTia.WindowsService;

namespace LanviTia.Desktop;

/// <summary>
/// Line framing for the broker pipe and the helper's stdio, and the process checks on both ends of
/// the pipe.
/// </summary>
internal static class PipeIdentity
{
    private static readonly UTF8Encoding Strict = new(false, true);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafeHandle pipe, out uint pid);

    /// <summary>
    /// One write of the bytes and '\n'. A failed or partial write is never repeated, so the peer
    /// sees at most one frame.
    /// </summary>
    internal static async Task SendAsync(Stream stream, byte[] data, CancellationToken ct)
    {
        var frame = new byte[data.Length + 1];
        data.CopyTo(frame, 0);
        frame[^1] = (byte)'\n';
        await stream.WriteAsync(frame.AsMemory(), ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one byte at a time, so nothing after the '\n' is consumed. Null only for an end of
    /// stream before any byte. A cut line, a control byte (CR included), invalid UTF-8 or more
    /// than max bytes throws InvalidDataException, which is not an IOException.
    /// </summary>
    internal static async Task<string?> ReadLineAsync(Stream stream, int max, CancellationToken ct)
    {
        var line = new MemoryStream();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one.AsMemory(), ct).ConfigureAwait(false) == 0)
            {
                if (line.Length == 0) return null;
                throw new InvalidDataException();
            }
            if (one[0] == '\n') break;
            if (one[0] < 0x20 || one[0] == 0x7f || line.Length >= max) throw new InvalidDataException();
            line.WriteByte(one[0]);
        }
        try { return Strict.GetString(line.GetBuffer(), 0, (int)line.Length); }
        catch (DecoderFallbackException) { throw new InvalidDataException(); }
    }

    /// <summary>
    /// The process must run the installed desktop executable. Only the image is read, which a user
    /// may do for the SYSTEM broker as well.
    /// </summary>
    internal static void CheckExecutable(int pid)
    {
        try { using var _ = new ProcessIdentity(pid, InstalledPaths.Desktop, false, null, false); }
        catch { throw new ServiceException("broker_identity_error"); }
    }

    /// <summary>The process at the server end of the pipe must be pid.</summary>
    internal static void CheckServer(NamedPipeClientStream pipe, int pid)
    {
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var server)) throw new Win32Exception();
        if (server != (uint)pid) throw new ServiceException("service_identity_error");
    }
}
