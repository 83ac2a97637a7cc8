/*
 * Tests the Windows update handoff: the handoff checks must all pass on Windows,
 * WindowsUpdateCommand.Parse must accept well-formed stage and worker arguments and throw
 * ArgumentException on malformed ones, and Program.Main must return non-zero for an unknown mode.
 */
using LanviTia.Desktop;

namespace LanviTia.Tests;

public class UpdateHandoffTests
{
    /// <summary>Runs only on Windows; elsewhere it is reported as skipped.</summary>
    public sealed class OnWindowsFactAttribute : FactAttribute
    {
        /// <summary>
        /// Setting Skip in the constructor makes xUnit report the test as skipped instead of
        /// running it.
        /// </summary>
        public OnWindowsFactAttribute() { if (!OperatingSystem.IsWindows()) Skip = "needs Windows ACLs"; }
    }

    /// <summary>
    /// Well-formed 32- and 64-character lowercase hex values, so each refused case breaks just one
    /// field.
    /// </summary>
    static readonly string Id = new('a', 32), Hash = new('b', 64);

    [OnWindowsFact]
    public void HandoffChecksPass()
    {
        var failed = new List<string>();
        // Run reports each check's outcome with its name, and only failures are kept, so one
        // assertion shows every failing check at once.
        UpdateHandoffChecks.Run((ok, name) => { if (!ok) failed.Add(name); });
        Assert.Empty(failed);
    }

    [Fact]
    public void ParseAcceptsEachMode()
    {
        // Stage mode takes no parent, so the expected command carries 0.
        Assert.Equal(new WindowsUpdateCommand("--stage-update", Id, Hash, 0),
            WindowsUpdateCommand.Parse(["--stage-update", Id, Hash]));
        Assert.Equal(new WindowsUpdateCommand("--apply-update-worker", Id, Hash, 42),
            WindowsUpdateCommand.Parse(["--apply-update-worker", Id, Hash, "42"]));
    }

    public static TheoryData<string[]> Refused => new()
    {
        new[] { "--stage-update", Id.ToUpperInvariant(), Hash },      // id not lowercase hex
        new[] { "--apply-update-worker", Id, Hash + "\n", "42" },     // hash with a trailing newline
        new[] { "--apply-update-worker", Id, Hash, "0" },             // parent not positive
        new[] { "--apply-update-worker", Id, Hash, "+42" },           // parent with a sign
        new[] { "--apply-update-worker", Id, Hash },                  // parent missing
        new[] { "--stage-update", Id, Hash, "42" },                   // stage takes no parent
        new[] { "--tunnel-broker", Id, Hash, "42" },                  // not an update mode
    };

    [Theory, MemberData(nameof(Refused))]
    public void ParseRefusesBadIdHashOrParent(string[] args) =>
        Assert.Throws<ArgumentException>(() => WindowsUpdateCommand.Parse(args));

    [Fact]
    public async Task UnknownModeExitsNonZero() =>
        Assert.NotEqual(0, await Program.Main(["--no-such-mode"]));
}
