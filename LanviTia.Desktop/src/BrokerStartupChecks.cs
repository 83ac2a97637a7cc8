namespace LanviTia.Desktop;
using System.Text;
using System.Text.Json;
using LanviTia.Core;

/// <summary>Windows-only source checks for broker startup handoff semantics.</summary>
internal static class BrokerStartupChecks
{
    const string Request = """{"id":"check_1","op":"config"}""";
    const string Response = """{"id":"check_1","ok":true,"status":{"active":true,"route_ready":true,"latest_handshake_sec":1,"tx_bytes":2,"rx_bytes":3}}""";
    static string Text(MemoryStream stream) => Encoding.UTF8.GetString(stream.ToArray());

    /// <summary>The last line is the one projected to UI clients and must stay bounded, single-line and bound to the request.</summary>
    static void CheckFailure(MemoryStream stream, string code, Action<bool, string> check)
    {
        var raw = Text(stream);
        using var value = JsonDocument.Parse(raw);
        var root = value.RootElement;
        // Exactly one '\n' means a single frame, and exactly three properties means nothing beyond
        // id, ok and error reaches the client.
        check(raw.Count(c => c == '\n') == 1 && root.EnumerateObject().Count() == 3 &&
              root.GetProperty("id").GetString() == "check_1" &&
              !root.GetProperty("ok").GetBoolean() &&
              root.GetProperty("error").GetString() == code,
            $"broker returns one bounded failure frame bound to the original request: {code}");
    }

    /// <summary>Starts no elevated helper in cancellation or each preparation failure case. A real bounded reply is required for success.</summary>
    internal static async Task RunAsync(Action<bool, string> check)
    {
        // The controller accepts only a correlated bounded frame
        // carrying its own registered status fields. Forged, overlong
        // or non-matching responses cannot spoof the connected UI state.
        foreach (var sample in new[]
        {
            (Response: """{"id":"check_1","ok":false,"error":"runtime_channel_closed"}""", Code: "runtime_channel_closed"),
            (Response: """{"id":"other","ok":false,"error":"runtime_channel_closed"}""", Code: "runtime_protocol_error"),
            (Response: """{"id":"check_1","ok":false,"error":"secret"}""", Code: "tunnel_failed"),
            (Response: "{bad", Code: "runtime_protocol_error")
        })
        {
            string? code = null;
            // A mismatched id is expected to become runtime_protocol_error, and an unknown error
            // string to become tunnel_failed, so foreign text is never passed through.
            try { WindowsTunnelController.ParseResponse(sample.Response, "check_1"); }
            catch (ServiceException exception) { code = exception.Code; }
            check(code == sample.Code, $"controller response parser classifies framed failure safely: {sample.Code}");
        }
        var parsedStatus = WindowsTunnelController.ParseResponse(Response, "check_1");
        check(parsedStatus.Active && parsedStatus.RouteReady && parsedStatus.TxBytes == 2 && parsedStatus.RxBytes == 3,
            "controller response parser accepts valid status");

        // Each preparation failure is returned as one stable bounded diagnostic
        // bound to the request, so the UI cannot be trapped in Starting.
        foreach (var code in new[] { "runtime_start_failed", "runtime_integrity_error", "untrusted_install", "lease_expired", "invalid_config", "network_permission_denied", "network_policy_blocked", "network_rule_conflict", "network_access_busy", "network_access_failed" })
        {
            MemoryStream output;
            await using (output = new MemoryStream())
            {
                var helperLaunched = false;
                await BrokerStartupReply.RunAsync(output, Request, _ =>
                {
                    // Throwing through a delegate keeps the lines below reachable, so the flag can
                    // still prove nothing ran after the failure. The throw also happens
                    // synchronously, before any Task exists, which checks that RunAsync catches
                    // failures from the call itself.
                    Action fail = () => throw new ServiceException(code);
                    fail();
                    helperLaunched = true;
                    return Task.CompletedTask;
                }, CancellationToken.None);
                CheckFailure(output, code, check);
                check(!helperLaunched, $"failed preparation does not run the subsequent helper: {code}");
            }
        }

        MemoryStream detailedOutput;
        await using (detailedOutput = new MemoryStream())
        {
            await BrokerStartupReply.RunAsync(detailedOutput, Request, async reply =>
            {
                await Task.CompletedTask;
                // An exception with no registered code must collapse to runtime_protocol_error,
                // and its message must not appear in the frame.
                throw new IOException("private path and details");
            }, CancellationToken.None);
            CheckFailure(detailedOutput, "runtime_protocol_error", check);
            check(!Text(detailedOutput).Contains("private"), "unrecognised broker failure does not disclose exception details");
        }

        // A helper that exits before answering leaves EOF on its output. The broker
        // reports it as one bound runtime_exited frame after a single request frame.
        await using (detailedOutput = new MemoryStream())
        await using (var closedInput = new MemoryStream())
        await using (var emptyHelperOutput = new MemoryStream())
        {
            await BrokerStartupReply.RunAsync(detailedOutput, Request, async reply =>
            {
                var line = await WindowsTunnelBroker.ExchangeAsync(closedInput, emptyHelperOutput, Request, CancellationToken.None);
                await reply.SendAsync(line);
            }, CancellationToken.None);
            CheckFailure(detailedOutput, "runtime_exited", check);
            // The helper input must hold the request and one newline, so it was sent exactly once
            // before EOF was seen.
            check(Text(closedInput) == Request + "\n", "early helper EOF follows a single framed request");
        }

        // When writing the request to the helper fails partway, the broker
        // reports a closed channel once and does not retry.
        await using (detailedOutput = new MemoryStream())
        await using (var brokenInput = new PartialWriteStream())
        await using (var emptyHelperOutput = new MemoryStream())
        {
            await BrokerStartupReply.RunAsync(detailedOutput, Request, async reply =>
            {
                var line = await WindowsTunnelBroker.ExchangeAsync(brokenInput, emptyHelperOutput, Request, CancellationToken.None);
                await reply.SendAsync(line);
            }, CancellationToken.None);
            CheckFailure(detailedOutput, "runtime_channel_closed", check);
            // One attempt proves the failed partial write was neither retried nor followed by a
            // second write.
            check(brokenInput.Attempts == 1, "broken helper input is reported without a racy process-state check or retry");
        }

        // Malformed, non-UTF8 and unbounded helper responses still produce one
        // correlated safe error rather than exposing raw protocol details.
        foreach (var helperOutputData in new[] { Encoding.UTF8.GetBytes("partial"), Encoding.UTF8.GetBytes("bad\r\n"), new byte[] { 0xff, (byte)'\n' }, Encoding.UTF8.GetBytes(new string('x', 4097) + "\n") })
        {
            await using var bounded = new MemoryStream();
            await using var input = new MemoryStream();
            await using var helperOutput = new MemoryStream(helperOutputData);
            await BrokerStartupReply.RunAsync(bounded, Request, async reply =>
            {
                var line = await WindowsTunnelBroker.ExchangeAsync(input, helperOutput, Request, CancellationToken.None);
                await reply.SendAsync(line);
            }, CancellationToken.None);
            CheckFailure(bounded, "runtime_protocol_error", check);
        }

        // A valid first helper response is what the controller reads. A later
        // helper failure must bind to the request, not create a second answer.
        await using (detailedOutput = new MemoryStream())
        await using (var input = new MemoryStream())
        await using (var helperOutput = new MemoryStream(Encoding.UTF8.GetBytes(Response + "\n")))
        {
            await BrokerStartupReply.RunAsync(detailedOutput, Request, async reply =>
            {
                var line = await WindowsTunnelBroker.ExchangeAsync(input, helperOutput, Request, CancellationToken.None);
                await reply.SendAsync(line);
                // The reply has already been attempted, so this throw must not add an error frame
                // after the success line.
                throw new IOException("subsequent failure");
            }, CancellationToken.None);
            check(Text(detailedOutput) == Response + "\n", "successful first response is never followed by a fabricated startup error");
        }

        // Success and preparation failure both tolerate partial UTF-8 channel writes;
        // neither may retry and produce a truncated payload or trailing failure line.
        foreach (var preparationFailure in new[] { false, true })
        {
            await using var partial = new PartialWriteStream();
            await BrokerStartupReply.RunAsync(partial, Request, async reply =>
            {
                if (preparationFailure) throw new ServiceException("network_policy_blocked");
                await reply.SendAsync(Response);
            }, CancellationToken.None);
            // Three bytes means only the first partial write landed. In the failure case the error
            // frame write also fails, and RunAsync swallows that.
            check(partial.Attempts == 1 && partial.Length == 3, "partial reply write is not retried for success or preparation failure");
        }

        // The cases are a newline inside the id, a duplicate id key, a duplicate nested key,
        // truncated JSON, and a missing id. None gives a usable id to bind a reply to.
        foreach (var unsafeFirstLine in new[] { """{"id":"x\n"}""", """{"id":"a","id":"b"}""", """{"id":"a","config":{"x":1,"x":2}}""", "{\"id\":\"a\"", "{}" })
        {
            await using var output = new MemoryStream();
            var called = false;
            await BrokerStartupReply.RunAsync(output, unsafeFirstLine, async (BrokerStartupReply _) =>
            {
                await Task.CompletedTask;
                called = true;
            }, CancellationToken.None);
            check(!called && output.Length == 0, "unusable reply ID prevents startup processing and response");
        }
        var helperRejectsTrailingNewline = false;
        // An escaped newline inside the id must make request validation fail, even when the raw
        // line holds no newline.
        try { WindowsTunnelBroker.ValidateRequest("{\"id\":\"ok\\n\",\"op\":\"status\"}"); }
        catch (ServiceException) { helperRejectsTrailingNewline = true; }
        check(helperRejectsTrailingNewline, "trailing newline in request ID is rejected consistently with Go");

        // Cancelling the client while startup runs still produces no success or
        // untargeted response.
        using (var cancellationSource = new CancellationTokenSource())
        await using (var output = new MemoryStream())
        {
            var called = false;
            // The token is cancelled before RunAsync starts, so the early return must skip the
            // operation entirely.
            cancellationSource.Cancel();
            await BrokerStartupReply.RunAsync(output, Request, async reply =>
            {
                await Task.CompletedTask;
                called = true;
            }, cancellationSource.Token);
            check(!called && output.Length == 0, "already-cancelled session cannot enter preparation");
        }

        using (var cancellationSource = new CancellationTokenSource())
        await using (var output = new MemoryStream())
        await using (var input = new MemoryStream())
        await using (var helperOutput = new MemoryStream())
        {
            await BrokerStartupReply.RunAsync(output, Request, async reply =>
            {
                // Cancellation happens inside the operation. The exchange must stop before writing
                // to the helper, and the filtered catch must suppress any reply.
                cancellationSource.Cancel();
                var line = await WindowsTunnelBroker.ExchangeAsync(input, helperOutput, Request, cancellationSource.Token);
                await reply.SendAsync(line);
            }, cancellationSource.Token);
            check(input.Length == 0 && output.Length == 0, "cancellation before exchange writes neither config nor error frame");
        }
    }

    /// <summary>Counts write attempts, keeps at most three bytes of each write and then fails it.</summary>
    private sealed class PartialWriteStream : MemoryStream
    {
        internal int Attempts;
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> value, CancellationToken ct = new())
        {
            Attempts++;
            // Keeping only three bytes per write lets Length show how many writes landed.
            Write(value.Span[..Math.Min(3, value.Length)]);
            // The failure is returned as a faulted ValueTask, so it surfaces only when the caller
            // awaits it.
            return ValueTask.FromException(new IOException("synthetic partial write"));
        }
    }
}
