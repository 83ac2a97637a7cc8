/*
 * Checks the Windows service's line protocol through ServiceProtocol and ServiceReply. It covers
 * building and parsing START lines, parsing OK launch replies, reading and writing one line on a
 * stream, and a one-shot reply that waits for an ACK. Each case pairs an accepted form with
 * near-misses that must throw InvalidDataException, so the parsers accept only what the writers
 * would produce.
 */
using System.Text;
using LanviTia.WindowsService;

namespace LanviTia.Service.Tests;

public class ServiceProtocolTests
{
    /// <summary>
    /// Thirty-two lowercase hex characters, the only id form Start and ParseStart accept; the
    /// uppercase copy below is refused.
    /// </summary>
    const string Hex = "0123456789abcdef0123456789abcdef";

    static MemoryStream Input(string text) => new(Encoding.ASCII.GetBytes(text));

    [Fact]
    public void StartAndParseStartRoundTripOnlyTheServiceDataPipe()
    {
        // Start keeps only the id after the Service prefix, so "LanviTia-Service-" plus Hex
        // becomes "LANVITIA/1 START " plus Hex.
        string line = ServiceProtocol.Start("LanviTia-Service-" + Hex);
        Assert.Equal("LANVITIA/1 START " + Hex, line);
        Assert.Equal("LanviTia-Service-" + Hex, ServiceProtocol.ParseStart(line));
        // Refused pipe names: the prefix without Service, an uppercase id, and a trailing newline.
        foreach (var name in new[] { "LanviTia-" + Hex, "LanviTia-Service-" + Hex.ToUpperInvariant(), "LanviTia-Service-" + Hex + "\n" })
            Assert.Throws<InvalidDataException>(() => ServiceProtocol.Start(name));
        // Refused lines: null, a 31-character id, a trailing newline, a doubled space and protocol
        // version 2.
        foreach (var bad in new[] { null, "LANVITIA/1 START " + Hex[1..], "LANVITIA/1 START " + Hex + "\n", "LANVITIA/1 START  " + Hex, "LANVITIA/2 START " + Hex })
            Assert.Throws<InvalidDataException>(() => ServiceProtocol.ParseStart(bad));
    }

    [Fact]
    public void ParseLaunchAcceptsOnlyTheFormItWouldWriteBack()
    {
        var launch = ServiceProtocol.ParseLaunch("LANVITIA/1 OK 4321 133877123456789012");
        Assert.Equal((4321, 133877123456789012L), (launch.Pid, launch.Created));
        // Each refusal would not rebuild the same text: leading zeros, a plus sign, zero for
        // either number, extra spaces or fields, a pid one past int.MaxValue, a negative pid, an
        // ERROR reply and null.
        foreach (var bad in new[] { "LANVITIA/1 OK 007 5", "LANVITIA/1 OK 7 05", "LANVITIA/1 OK +7 5", "LANVITIA/1 OK 0 5", "LANVITIA/1 OK 7 0",
            "LANVITIA/1 OK 7  5", "LANVITIA/1 OK 7 5 1", "LANVITIA/1 OK 2147483648 5", "LANVITIA/1 OK -7 5", "LANVITIA/1 ERROR service_busy", null })
            Assert.Throws<InvalidDataException>(() => ServiceProtocol.ParseLaunch(bad));
    }

    [Fact]
    public async Task ReadAsyncTakesOneLineOfAtMost256PrintableBytes()
    {
        var stream = Input("LANVITIA/1 PING\nLANVITIA/1 ACK\n");
        Assert.Equal("LANVITIA/1 PING", await ServiceProtocol.ReadAsync(stream, default));
        // Position 16 is the 15 bytes of the PING line plus its newline, so ReadAsync consumes
        // nothing past the newline and the ACK line stays unread.
        Assert.Equal(16, stream.Position);
        // Exactly 256 bytes before the newline is the largest line that still passes.
        Assert.Equal(new string('a', 256), await ServiceProtocol.ReadAsync(Input(new string('a', 256) + "\n"), default));
        // Refused: 257 bytes, an empty line, a carriage return, a tab, and é, which UTF-8 encodes
        // as two bytes outside ASCII.
        foreach (var bad in new[] { new string('a', 257) + "\n", "\n", "LANVITIA/1 PING\r\n", "a\tb\n", "caf\u00e9\n" })
            await Assert.ThrowsAsync<InvalidDataException>(() => ServiceProtocol.ReadAsync(new MemoryStream(Encoding.UTF8.GetBytes(bad)), default));
        // Input that ends before any newline is EndOfStreamException, not InvalidDataException.
        await Assert.ThrowsAsync<EndOfStreamException>(() => ServiceProtocol.ReadAsync(Input("LANVITIA/1 PING"), default));
    }

    [Fact]
    public async Task SendAsyncWritesOneLineAndRefusesWhatReadAsyncWouldRefuse()
    {
        var stream = new MemoryStream();
        // SendAsync appends the newline itself.
        await ServiceProtocol.SendAsync(stream, new string('a', 256), default);
        Assert.Equal(new string('a', 256) + "\n", Encoding.ASCII.GetString(stream.ToArray()));
        foreach (var bad in new[] { null, "", new string('a', 257), "a\nb", "caf\u00e9" })
        {
            var untouched = new MemoryStream();
            await Assert.ThrowsAsync<InvalidDataException>(() => ServiceProtocol.SendAsync(untouched, bad, default));
            // A refused line leaves the stream empty, so validation finishes before any byte is
            // written.
            Assert.Equal(0, untouched.Length);
        }
    }

    // The reply overwrites its placeholder bytes, after which the peer's answer is read.
    static MemoryStream Peer(string reply, string answer) =>
        new(Encoding.ASCII.GetBytes(new string(' ', reply.Length + 1) + answer));

    [Fact]
    public async Task ServiceReplyIsConfirmedOnlyByAckAndIsSentOnce()
    {
        // The stream starts with 17 spaces, for the 16-character READY line plus its newline, so
        // the write lands over them and the following read finds the ACK.
        var stream = Peer("LANVITIA/1 READY", "LANVITIA/1 ACK\n");
        var reply = new ServiceReply(stream);
        await reply.SendAndConfirmAsync("LANVITIA/1 READY", default);
        Assert.StartsWith("LANVITIA/1 READY\nLANVITIA/1 ACK\n", Encoding.ASCII.GetString(stream.ToArray()));
        // After a confirmed send the reply is spent, and a second SendAsync throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => reply.SendAsync("LANVITIA/1 READY", default));
        // Only the exact ACK line confirms; lowercase, a trailing space or OK are
        // InvalidDataException.
        foreach (var answer in new[] { "LANVITIA/1 ack\n", "LANVITIA/1 ACK \n", "LANVITIA/1 OK\n" })
            await Assert.ThrowsAsync<InvalidDataException>(() => new ServiceReply(Peer("LANVITIA/1 READY", answer)).SendAndConfirmAsync("LANVITIA/1 READY", default));
        // A send that fails still counts as the one reply.
        var failed = new ServiceReply(new MemoryStream());
        await Assert.ThrowsAsync<InvalidDataException>(() => failed.SendAsync("bad\nline", default));
        Assert.True(failed.Attempted);
        // Even a well-formed ERROR line can no longer go out on this reply.
        await Assert.ThrowsAsync<InvalidOperationException>(() => failed.SendAsync("LANVITIA/1 ERROR service_unavailable", default));
    }
}
