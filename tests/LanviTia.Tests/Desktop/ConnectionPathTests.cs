/*
 * Runs the connection path's built-in self-checks through one theory, each case collecting failure
 * texts through a check callback. Direct cases cover the service protocol, per-stage diagnostics,
 * bounded line reads and the split-tunnel application list.
 */
using System.Text;
using LanviTia.Core;
using LanviTia.Desktop;
using LanviTia.WindowsService;

namespace LanviTia.Tests;

public class ConnectionPathTests
{
    /// <summary>The first commit's self-checks of the connection path; each failure by its name.</summary>
    [Theory]
    [InlineData("ConnectionFailure"), InlineData("NetworkAccess"), InlineData("BrokerStartup")]
    [InlineData("TunnelMonitor"), InlineData("VpnPreparation"), InlineData("UpgradePolicy")]
    public async Task SelfChecksPass(string name)
    {
        // Each self-check reports every condition through the callback, and any false one records
        // its text, so a failure names what went wrong.
        var failed = new List<string>();
        Action<bool, string> check = (ok, text) => { if (!ok) failed.Add(text); };
        switch (name)
        {
            case "ConnectionFailure": ConnectionFailure.Check(check); break;
            case "NetworkAccess": NetworkAccessChecks.Run(check); break;
            case "BrokerStartup": await BrokerStartupChecks.RunAsync(check); break;
            case "TunnelMonitor": await TunnelMonitorChecks.RunAsync(check); break;
            case "VpnPreparation": WindowsVpnPreparationChecks.Run(check); break;
            case "UpgradePolicy": WindowsBrokerUpgrade.CheckUpgradePolicy(check); break;
        }
        Assert.Empty(failed);
    }

    [Fact]
    public void ServiceProtocolStartAndLaunchRoundTrip()
    {
        // Prefix plus 32 lowercase hex characters is the pipe name Start accepts.
        var pipe = ServiceProtocol.Prefix + new string('c', 32);
        var line = ServiceProtocol.Start(pipe);
        Assert.Equal("LANVITIA/1 START " + new string('c', 32), line);
        Assert.Equal(pipe, ServiceProtocol.ParseStart(line));
        var launch = ServiceProtocol.ParseLaunch("LANVITIA/1 OK 42 133000000000000000");
        Assert.Equal((42, 133000000000000000L), (launch.Pid, launch.Created));
        // Forms that parse but do not rebuild the same line, and ids that are not 32 lowercase hex.
        foreach (var bad in new[] { "LANVITIA/1 OK 042 7", "LANVITIA/1 OK 42 7 ", "LANVITIA/1 OK 0 7" })
            Assert.Throws<InvalidDataException>(() => ServiceProtocol.ParseLaunch(bad));
        // An uppercased line, a 33rd id character and an empty id are refused.
        foreach (var bad in new[] { line.ToUpperInvariant(), line + "0", "LANVITIA/1 START " })
            Assert.Throws<InvalidDataException>(() => ServiceProtocol.ParseStart(bad));
    }

    [Fact]
    public void EveryPreparationStageHasItsOwnDiagnostic()
    {
        // Every enum value must map to its own stage text, and none to the generic "prepare".
        var stages = Enum.GetValues<ServicePreparationStage>().Select(ConnectionFailure.Stage).ToList();
        Assert.DoesNotContain("prepare", stages);
        Assert.Equal(stages.Count, stages.Distinct().Count());
    }

    [Fact]
    public async Task ReadLineTakesNothingAfterTheNewline()
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes("{\"a\":\"é\"}\nnext\n"));
        Assert.Equal("{\"a\":\"é\"}", await PipeIdentity.ReadLineAsync(stream, 16, default));
        // é is two UTF-8 bytes, so the first line is 10 bytes and position 11 is just past its
        // newline; ReadLineAsync stops there and leaves "next" unread.
        Assert.Equal(11, stream.Position);
        // A limit of 4 fits "next" exactly; at end of stream the read returns null instead of
        // throwing.
        Assert.Equal("next", await PipeIdentity.ReadLineAsync(stream, 4, default));
        Assert.Null(await PipeIdentity.ReadLineAsync(stream, 4, default));
    }

    [Fact]
    public void SplitTunnelListAcceptsOnlyDistinctLocalExecutables()
    {
        // Drive-letter paths ending in .exe pass in any case and come back in the order given.
        string[] apps = [@"C:\Program Files\Browser\browser.exe", @"D:\Tools\game.EXE"];
        Assert.Equal(apps, WindowsSplitTunnelStore.Validate(apps));
        Assert.Empty(WindowsSplitTunnelStore.Validate([]));
        // 21 paths, one more than the 20 that still pass.
        var tooMany = Enumerable.Range(0, 21).Select(i => $@"C:\Apps\app{i}.exe");
        Assert.Equal(20, WindowsSplitTunnelStore.Validate(tooMany.Take(20)).Length);
        // Refusals: over 20 entries, null, a bare file name, a UNC share, a non-exe, a .. segment,
        // a trailing dot, forward slashes, and two entries that differ only in case.
        foreach (var bad in new IEnumerable<string?>[] {
            tooMany, [null], [@"browser.exe"], [@"\\server\share\app.exe"], [@"C:\Apps\app.dll"],
            [@"C:\Apps\..\app.exe"], [@"C:\Apps\app.exe."], [@"C:/Apps/app.exe"], [@"C:\Apps\a.exe", @"c:\apps\A.EXE"] })
            Assert.Equal("split_invalid_policy", Assert.Throws<ServiceException>(() => WindowsSplitTunnelStore.Validate(bad)).Code);
    }
}
