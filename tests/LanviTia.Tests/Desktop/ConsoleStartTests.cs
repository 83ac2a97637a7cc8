/*
 * Runs the desktop's enrollment and console flows against CoreControlService, with
 * DesktopDeviceStore writing into a fresh temporary folder for each test. The runtime files are
 * pinned by hash, and the pinned helper is absent here, so key generation fails; tests either
 * write a device first or expect runtime_integrity_error. DesktopConsole.RunAsync reads its
 * answers one per line from a string and returns its exit code with everything it printed.
 */
using System.Text.Json.Nodes;
using LanviTia.Core;
using LanviTia.Desktop;

namespace LanviTia.Tests;

public class ConsoleStartTests : IDisposable
{
    const string Origin = "https://control.test";
    readonly string folder = Directory.CreateTempSubdirectory("lanvitia-store-").FullName;
    readonly WindowsRuntimeFiles runtime = new(WindowsRuntimeIdentity.HelperHash, WindowsRuntimeIdentity.WintunHash);
    readonly CoreControlService service = new();
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Prepare through the desktop's store: the first binds and enrolls, the second reuses the stored device.</summary>
    [Fact]
    public async Task PrepareBindsOnceAndReusesTheStoredDevice()
    {
        var store = new DesktopDeviceStore(runtime, folder);
        using var client = new ServiceClient(Origin, service);
        var session = await client.LoginAsync("paid@example.test", "paid-password".ToCharArray());
        var node = (await client.NodesAsync(session.Token))[0];
        var (privateKey, publicKey) = (CoreControlService.Hex(), CoreControlService.Hex());
        // Key generation needs the pinned helper, which is absent here, so the device is written first.
        await store.SaveAsync(Origin + "/", session.Account.Id, new DeviceState("dev_known", privateKey, publicKey), default);
        // Both enrollment replies get an expiry eight hours after this fixed now.
        var now = new DateTimeOffset(2029, 5, 31, 12, 0, 0, TimeSpan.Zero);
        foreach (var id in new[] { "enr_1", "enr_2" })
            service.Tamper["GET /v1/enrollments/" + id] = reply => reply["profile"]!["expires_at"] = "2029-05-31T20:00:00Z";
        // A 1 ms poll interval keeps any wait between enrollment fetches short.
        var manager = new ServiceEnrollmentManager(Origin, client, store, () => now, poll: TimeSpan.FromMilliseconds(1));
        var first = await manager.PrepareAsync(session, node);
        var second = await manager.PrepareAsync(session, node);
        // The stored keys come back unchanged, and the profile's device key is the stored public
        // key.
        Assert.Equal((privateKey, publicKey), (first.Initial.PrivateKeyHex, first.Initial.Profile.DevicePublicKey));
        Assert.Equal(publicKey, second.Initial.Profile.DevicePublicKey);
        // One bind across both calls: the second PrepareAsync reuses the bound device yet still
        // requests a new enrollment.
        Assert.Single(service.Seen, "POST /v1/devices/commands");
        Assert.Equal(2, service.Seen.Count(route => route == "POST /v1/enrollments"));
    }

    [Fact]
    public async Task UnreadableStoreFileIsDeviceStorageError()
    {
        var store = new DesktopDeviceStore(runtime, folder);
        // PathFor names the file LoadOrCreateAsync reads, so broken JSON there must surface as
        // device_storage_error.
        await File.WriteAllTextAsync(store.PathFor(Origin, "acct_paid"), "{not json");
        var error = await Assert.ThrowsAsync<ServiceException>(() => store.LoadOrCreateAsync(Origin, "acct_paid", default));
        Assert.Equal("device_storage_error", error.Code);
    }

    static async Task<(int, string)> Run(WindowsRuntimeFiles runtime, HttpMessageHandler handler, string input, IDeviceStateStore? store = null)
    {
        var output = new StringWriter();
        // The handler is passed through, so every request the console makes goes to the in-memory
        // service.
        var code = await DesktopConsole.RunAsync(runtime, Origin, new StringReader(input), output, handler, store);
        return (code, output.ToString());
    }

    /// <summary>
    /// A wrong or empty number asks again; the flow then stops honestly at key generation, since
    /// the pinned helper is absent here, and logs out.
    /// </summary>
    [Fact]
    public async Task WrongServerNumberAsksAgainThenStopsAtTheRuntimePin()
    {
        // Server numbers start at 1: 0, x, an empty line and 9 are refused, and 2 picks the second
        // node, named Node 1.
        var (code, text) = await Run(runtime, service, "paid@example.test\npaid-password\n0\nx\n\n9\n2\n", new DesktopDeviceStore(runtime, folder));
        Assert.Equal(1, code);
        // Splitting on the prompt gives six pieces, so the prompt appeared five times: four
        // refusals plus the accepted answer.
        Assert.Equal(5, text.Split("Номер сервера: ").Length - 1);
        Assert.Contains("Подписка активна", text);
        Assert.Contains("2. Нидерланды · Node 1", text);
        Assert.Contains("VL/device-store/runtime_integrity_error", text);
        // Logout is still the last request after the failure.
        Assert.Equal("POST /v1/auth/logout", service.Seen[^1]);
    }

    [Fact]
    public async Task RefusedLoginPrintsItsCode()
    {
        var (code, text) = await Run(runtime, service, "paid@example.test\nwrong-password\n");
        Assert.Equal(1, code);
        Assert.Contains("VL/access/unauthorized", text);
        // A refused login never had a session, so no logout is sent.
        Assert.DoesNotContain("POST /v1/auth/logout", service.Seen);
    }

    /// <summary>A cancelled Windows consent arrives wrapped in an OperationCanceledException; the console shows its own code.</summary>
    [Fact]
    public async Task CancelledConsentIsPermissionCancelled()
    {
        // The store throws as soon as it loads, so only the first server choice is needed.
        var (code, text) = await Run(runtime, service, "paid@example.test\npaid-password\n1\n", new ConsentCancelledStore());
        Assert.Equal(1, code);
        Assert.Contains("VL/device-store/permission_cancelled", text);
    }

    sealed class ConsentCancelledStore : IDeviceStateStore
    {
        public Task<DeviceState> LoadOrCreateAsync(string origin, string accountId, CancellationToken cancellationToken) =>
            throw new OperationCanceledException("Windows permission cancelled", new System.ComponentModel.Win32Exception(1223));
        public Task SaveAsync(string origin, string accountId, DeviceState state, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>The ping label's bands: under 100 ms good, up to 200 middling, above slow, none without a reply.</summary>
    [Fact]
    public void NodeRowPingLabels()
    {
        // The unrecognized country code ZZ is shown as given in the title.
        var row = new NodeRow(new ServiceNode("n", "ZZ", "Test", "198.51.100.7:51820", CoreControlService.Hex(), "published", 1, true, null));
        Assert.Equal("ZZ · Test", row.Title);
        // The same row is reused, so each SetPing replaces the previous label and brush; 99 is
        // good, 100 and 200 middling, 201 slow, and null gives the hollow no-reply mark.
        var labels = new long?[] { 99, 100, 200, 201, null }.Select(ms => { row.SetPing(ms); return (row.PingLabel, row.PingBrush); });
        Assert.Equal(new[] { ("●  99 мс · хорошо", "#55D99B"), ("●  100 мс · средне", "#F2AD56"), ("●  200 мс · средне", "#F2AD56"), ("●  201 мс · медленно", "#EF727C"), ("○  Нет ответа", "#EF727C") }, labels);
    }
}
