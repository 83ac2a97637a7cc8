/*
 * Runs a broker that relays line-delimited JSON requests between a caller on a named pipe and a
 * helper child process started with "--stdio", and checks the shape of each request it relays.
 * TryRunAsync validates its arguments and the parent process, then connects the pipe. A background
 * reader pushes each received line into a one-slot channel. The main path takes the first line as
 * a config request, prepares network access, starts the helper, and forwards each later line to it
 * one exchange at a time. Parent exit, service stop, pipe end or reader failure all cancel one
 * shared token, which ends the relay and shuts the helper down.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LanviTia.Core;
using LanviTia.WindowsService;

namespace LanviTia.Desktop;

public static class WindowsTunnelBroker
{
    /// <summary>
    /// Returns false only when the first argument is neither broker flag, so the caller can try
    /// other modes. Every other outcome, including bad arguments and any failure inside the broker,
    /// returns true once the broker is done. "--service-broker" needs five arguments and
    /// "--tunnel-broker" needs three. In tunnel mode the pipe name must be "LanviTia-" followed by
    /// exactly 32 lowercase hex digits, and the parent id must be a positive integer.
    /// </summary>
    public static async Task<bool> TryRunAsync(string[] args, WindowsRuntimeFiles runtime)
    {
        if (args.Length == 0 || args[0] is not ("--tunnel-broker" or "--service-broker")) return false;
        var fromService = args[0] == "--service-broker";
        if (args.Length != (fromService ? 5 : 3)
            || (fromService ? !ServiceProtocol.DataPipe(args[1]) : !Regex.IsMatch(args[1], @"\ALanviTia-[0-9a-f]{32}\z"))
            || !int.TryParse(args[2], out var parentId) || parentId <= 0) return true;
        long created = 0;
        // Service mode also requires the process to run as the SYSTEM account, a positive creation
        // value in the fourth argument, and a fifth argument that ServiceProtocol.Id accepts.
        if (fromService && (!WindowsIdentity.GetCurrent().IsSystem || !long.TryParse(args[3], out created) || created <= 0 || !ServiceProtocol.Id(args[4]))) return true;

        try
        {
            PipeIdentity.CheckExecutable(parentId);
            using var identity = fromService ? new ProcessIdentity(parentId, InstalledPaths.Desktop, false, null) : null;
            // The creation value passed in must match the one ProcessIdentity reports for the
            // parent id. A different process that reuses the same id therefore ends the broker
            // here, and the check is repeated after the pipe connects.
            if (fromService && (identity!.Created != created || identity.Exited)) return true;
            using var parent = Process.GetProcessById(parentId);
            using var cancellation = new CancellationTokenSource();
            // Cancel can race with disposal of the source at the end of its using scope, so
            // ObjectDisposedException is absorbed there.
            EventHandler exited = (_, _) => { try { cancellation.Cancel(); } catch (ObjectDisposedException) { } };
            parent.EnableRaisingEvents = true;
            parent.Exited += exited;
            // HasExited is checked only after the Exited handler is attached, so a parent that
            // exited just before the subscription still stops the broker.
            if (parent.HasExited) return true;
            using var serviceCancel = fromService ? new ServiceStopRegistration(args[4], cancellation) : null;
            using var connectDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
            // The 15 second connect deadline is linked to the shared token, so a parent exit or
            // service stop also aborts a pending connect.
            connectDeadline.CancelAfter(15000);
            var pipe = fromService
                ? await NativePipe.ConnectAsync(args[1], connectDeadline.Token).ConfigureAwait(false)
                : new NamedPipeClientStream(".", args[1], PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            // Takes ownership of whichever stream either branch created, so it is disposed on
            // every exit path.
            using var _ = pipe;
            if (!fromService) await pipe.ConnectAsync(15000, connectDeadline.Token).ConfigureAwait(false);
            // After connecting, the server end of the pipe must match the parent id, and the
            // parent's executable is checked a second time.
            PipeIdentity.CheckServer(pipe, parentId); PipeIdentity.CheckExecutable(parentId);
            if (fromService && (identity!.Exited || identity.Created != created)) return true;
            // Capacity 1 with Wait mode makes the reader block until the main loop has taken the
            // previous line. At most one request is buffered ahead of the helper exchange.
            var queue = Channel.CreateBounded<string>(new BoundedChannelOptions(1)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = true
            });
            var reader = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var line = await PipeIdentity.ReadLineAsync(pipe, 16384, cancellation.Token).ConfigureAwait(false);
                        if (line == null) break;
                        await queue.Writer.WriteAsync(line, cancellation.Token).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Completing the writer ends the ReadAllAsync loop, and cancelling stops the
                    // main path. The end of the pipe or any reader error therefore tears down the
                    // whole session.
                    queue.Writer.TryComplete();
                    cancellation.Cancel();
                }
            });
            try
            {
                // The first line is handed to BrokerStartupReply.RunAsync. Inside the callback,
                // FirstConfig requires it to be a config request.
                var first = await queue.Reader.ReadAsync(cancellation.Token).ConfigureAwait(false);
                await BrokerStartupReply.RunAsync(pipe, first, async reply =>
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    runtime.RequireTrustedInstall();
                    // The helper gate stays held for the whole session. Because of using-scope
                    // order, the helper is disposed first, then the transport, then the gate.
                    using var helperGate = runtime.Acquire();
                    // Network preparation happens before the helper starts. It re-checks the lease
                    // after the side effect, so an expired or cancelled start leaves nothing
                    // prepared.
                    using var transport = PrepareTransport(first,
                        endpoint => WindowsNetworkAccess.Prepare(runtime, endpoint, cancellation.Token), cancellation.Token);
                    cancellation.Token.ThrowIfCancellationRequested();
                    // If the parent exited during preparation, the callback returns without
                    // starting the helper.
                    if (parent.HasExited) return;
                    // Standard input uses UTF-8 without a byte-order mark and throws on invalid
                    // characters rather than replacing them.
                    using var helper = new Process { StartInfo = new ProcessStartInfo(runtime.HelperPath, "--stdio")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardInput = true,
                        StandardInputEncoding = new UTF8Encoding(false, true),
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        WorkingDirectory = AppContext.BaseDirectory
                    } };
                    // Any start failure becomes the fixed code runtime_start_failed. A
                    // ServiceException that was already thrown passes through unchanged.
                    try { if (!helper.Start()) throw new ServiceException("runtime_start_failed"); }
                    catch (ServiceException) { throw; }
                    catch { throw new ServiceException("runtime_start_failed"); }
                    Task? stderr = null;
                    try
                    {
                        // Standard error is read in the background with a bound of 4096 while the
                        // request exchanges run.
                        stderr = WindowsRuntimeFiles.ReadBoundedAsync(helper.StandardError, 4096, cancellation.Token);
                        // The response to the first config goes back through reply.SendAsync.
                        // Responses to later requests are written straight to the pipe.
                        await reply.SendAsync(await ExchangeAsync(helper.StandardInput.BaseStream, helper.StandardOutput.BaseStream,
                            first, cancellation.Token).ConfigureAwait(false)).ConfigureAwait(false);
                        await foreach (var line in queue.Reader.ReadAllAsync(cancellation.Token).ConfigureAwait(false))
                        {
                            ValidateRequest(line);
                            using var validated = JsonDocument.Parse(line);
                            var operation = validated.RootElement.GetProperty("op").GetString();
                            // A second config after startup is rejected, and the exception ends
                            // the session.
                            if (operation == "config")
                                throw new ServiceException("runtime_protocol_error");
                            // Each request gets exactly one response line before the next request
                            // is read, so requests and responses stay in strict order.
                            var response = await ExchangeAsync(helper.StandardInput.BaseStream, helper.StandardOutput.BaseStream,
                                line, cancellation.Token).ConfigureAwait(false);
                            await PipeIdentity.SendAsync(pipe, Encoding.UTF8.GetBytes(response), cancellation.Token).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // Closing standard input comes first. If the helper does not exit within
                        // TunnelTimeouts.HelperExit, its whole process tree is killed with a
                        // further 10 second wait, and the stderr reader gets one second. All
                        // errors here are swallowed so that cleanup cannot replace the exception
                        // that ended the session.
                        try { helper.StandardInput.Close(); } catch { }
                        try { using var stop = new CancellationTokenSource(TunnelTimeouts.HelperExit); await helper.WaitForExitAsync(stop.Token).ConfigureAwait(false); }
                        catch { try { helper.Kill(entireProcessTree: true); using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10)); await helper.WaitForExitAsync(stop.Token).ConfigureAwait(false); } catch { } }
                        if (stderr != null) { try { await stderr.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); } catch { } }
                    }
                }, cancellation.Token).ConfigureAwait(false);
            }
            finally { cancellation.Cancel(); try { await reader.ConfigureAwait(false); } catch { } }
        }
        catch { }
        return true;
    }
    /// <summary>
    /// Writes one line to the helper and reads one reply of at most 4096. A null reply means the
    /// helper closed its output and becomes runtime_exited. An IOException becomes
    /// runtime_channel_closed, and cancellation propagates as it is.
    /// </summary>
    internal static async Task<string> ExchangeAsync(Stream helperInput, Stream helperOutput, string line, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            await PipeIdentity.SendAsync(helperInput, Encoding.UTF8.GetBytes(line), ct).ConfigureAwait(false);
            var response = await PipeIdentity.ReadLineAsync(helperOutput, 4096, ct).ConfigureAwait(false);
            return response ?? throw new ServiceException("runtime_exited");
        }
        catch (IOException) { throw new ServiceException("runtime_channel_closed"); }
    }

    /// <summary>Extracts only the caller-generated command id without exposing one malformed protocol value through callers.</summary>
    internal static string? ExtractRequestId(string line)
    {
        // Input over 16384 UTF-8 bytes returns null before any parsing.
        if (Encoding.UTF8.GetByteCount(line) > 16384) return null;
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // A duplicate property name at any depth makes the whole line yield no id.
            if (root.ValueKind != JsonValueKind.Object || !NoDuplicateProperties(root)) return null;
            // For example "cmd-1" is returned, while a 65-character id, an empty string, or a
            // numeric id all give null.
            return root.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                && id.GetString() is { } value && Regex.IsMatch(value, @"\A[A-Za-z0-9._-]{1,64}\z") ? value : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Recurses through objects and arrays and compares names by ordinal, so "id" and "ID" are
    /// distinct. For example {"a":{"b":1,"b":2}} returns false, and scalars return true.
    /// </summary>
    private static bool NoDuplicateProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
                if (!names.Add(property.Name) || !NoDuplicateProperties(property.Value)) return false;
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var element in value.EnumerateArray())
                if (!NoDuplicateProperties(element)) return false;
        return true;
    }

    /// <summary>Maps an internal fault to a fixed user-actionable code without retaining arbitrary exception text.</summary>
    internal static string SafeBrokerError(Exception error) => error is ServiceException { Code: "lease_expired" or "invalid_config"
        or "runtime_exited" or "untrusted_install" or "runtime_integrity_error" or "runtime_start_failed" or "runtime_channel_closed" } service ? service.Code
        : error is ServiceException network && WindowsNetworkAccess.IsFailure(network.Code) ? network.Code : "runtime_protocol_error";

    /// <summary>
    /// Runs the full request validation, then requires op "config". expires_at is parsed with the
    /// invariant culture and must be later than now and no more than 24 hours ahead, otherwise
    /// lease_expired is thrown. For example, an expiry 25 hours ahead fails, as does one a second
    /// in the past.
    /// </summary>
    internal static (string Id, string Endpoint) FirstConfig(string line)
    {
        ValidateRequest(line);
        using var document = JsonDocument.Parse(line);
        var root = document.RootElement;
        if (root.GetProperty("op").GetString() != "config") throw new ServiceException("runtime_protocol_error");
        var config = root.GetProperty("config");
        if (!DateTimeOffset.TryParse(config.GetProperty("expires_at").GetString(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var expires) || expires <= DateTimeOffset.UtcNow
            || expires > DateTimeOffset.UtcNow.AddHours(24)) throw new ServiceException("lease_expired");
        return (root.GetProperty("id").GetString()!, config.GetProperty("endpoint").GetString()!);
    }

    /// <summary>Prepares transport routing and revalidates lease expiry before the one privileged connect side effect.</summary>
    internal static IDisposable PrepareTransport(string line, Func<string, IDisposable> prepare, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var (_, endpoint) = FirstConfig(line);
        var prepared = prepare(endpoint);
        // FirstConfig runs again after prepare, so a lease that expired during preparation, or a
        // cancellation, disposes the prepared object and rethrows. The caller never receives it in
        // that case.
        try { ct.ThrowIfCancellationRequested(); FirstConfig(line); return prepared; }
        catch { prepared.Dispose(); throw; }
    }

    internal static void ValidateRequest(string line)
    {
        using var document = JsonDocument.Parse(line);
        var root = document.RootElement;
        // Top-level duplicate names are found by comparing the distinct name count with the total.
        // The id must be 1 to 64 characters drawn from letters, digits, dot, underscore and
        // hyphen.
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Select(x => x.Name).Distinct().Count() != root.EnumerateObject().Count()
            || !Regex.IsMatch(root.GetProperty("id").GetString() ?? "", @"\A[A-Za-z0-9._-]{1,64}\z")) throw new ServiceException("runtime_protocol_error");
        var operation = root.GetProperty("op").GetString();
        var names = root.EnumerateObject().Select(x => x.Name).ToHashSet();
        // status, stop and probe must carry exactly id and op. renew must also carry a string
        // expires_at, whose value is not checked here.
        if (operation is "status" or "stop" or "probe")
        {
            if (!names.SetEquals(new[] { "id", "op" })) throw new ServiceException("runtime_protocol_error");
            return;
        }
        if (operation == "renew")
        {
            if (!names.SetEquals(new[] { "id", "op", "expires_at" }) || root.GetProperty("expires_at").ValueKind != JsonValueKind.String)
                throw new ServiceException("runtime_protocol_error");
            return;
        }
        // Any other op must be "config" with exactly id, op and config.
        if (operation != "config" || !names.SetEquals(new[] { "id", "op", "config" })) throw new ServiceException("runtime_protocol_error");
        var config = root.GetProperty("config");
        if (config.ValueKind != JsonValueKind.Object || config.EnumerateObject().Select(x => x.Name).Distinct().Count() != config.EnumerateObject().Count())
            throw new ServiceException("runtime_protocol_error");
        var configNames = config.EnumerateObject().Select(x => x.Name).ToHashSet();
        var hasExcluded = config.TryGetProperty("excluded_applications", out var excluded);
        // excluded_applications is optional, so it is removed before comparing with the eight
        // required keys. Any other missing or extra key is rejected.
        if (hasExcluded) configNames.Remove("excluded_applications");
        if (!configNames.SetEquals(new[] { "private_key", "public_key", "header_protection_key", "address", "endpoint", "dns", "mtu", "expires_at" }))
            throw new ServiceException("runtime_protocol_error");
        // At most 20 entries, all strings. WindowsSplitTunnelStore.Validate then checks them, and
        // any failure there becomes runtime_protocol_error.
        if (hasExcluded && (excluded.ValueKind != JsonValueKind.Array || excluded.GetArrayLength() > 20
            || excluded.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String)))
            throw new ServiceException("runtime_protocol_error");
        if (hasExcluded) { try { WindowsSplitTunnelStore.Validate(excluded.EnumerateArray().Select(x => x.GetString())); } catch { throw new ServiceException("runtime_protocol_error"); } }
        // Each of the three key fields must be a string that WindowsRuntimeFiles.Key accepts.
        foreach (var name in new[] { "private_key", "public_key", "header_protection_key" })
            if (config.GetProperty(name).ValueKind != JsonValueKind.String || !WindowsRuntimeFiles.Key(config.GetProperty(name).GetString()!))
                throw new ServiceException("runtime_protocol_error");
        // mtu must be exactly 1372. A non-numeric mtu makes GetInt32 throw.
        if (config.GetProperty("address").ValueKind != JsonValueKind.String || config.GetProperty("endpoint").ValueKind != JsonValueKind.String
            || config.GetProperty("expires_at").ValueKind != JsonValueKind.String || config.GetProperty("mtu").GetInt32() != 1372
            || config.GetProperty("dns").ValueKind != JsonValueKind.Array) throw new ServiceException("runtime_protocol_error");
        // dns must hold 1 to 3 strings, whose contents are not checked here.
        var count = config.GetProperty("dns").GetArrayLength();
        if (count < 1 || count > 3 || config.GetProperty("dns").EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String))
            throw new ServiceException("runtime_protocol_error");
    }
}

/// <summary>Validates the complete update command.</summary>
internal sealed record WindowsUpdateCommand(string Mode, string Id, string ManifestHash, int ParentPid)
{
    /// <summary>
    /// The first argument selects one of three modes, the second must be 32 lowercase hex digits,
    /// and the third 64. Any mismatch throws ArgumentException.
    /// </summary>
    internal static WindowsUpdateCommand Parse(string[] args)
    {
        if (args.Length < 3 || args[0] is not ("--update-launcher" or "--stage-update" or "--apply-update-worker")
            || !Regex.IsMatch(args[1], @"\A[0-9a-f]{32}\z") || !Regex.IsMatch(args[2], @"\A[0-9a-f]{64}\z")) throw new ArgumentException("Invalid update command");
        // Stays 0 for "--stage-update", which takes exactly three arguments.
        var parent = 0;
        if (args[0] == "--stage-update")
        {
            if (args.Length != 3) throw new ArgumentException("Invalid update command");
        }
        else if (args.Length != 4 || !int.TryParse(args[3], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out parent) || parent <= 0) throw new ArgumentException("Invalid update command");
        return new WindowsUpdateCommand(args[0], args[1], args[2], parent);
    }
}
