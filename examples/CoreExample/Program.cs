// Example of the LanviTia.Core library, run against the stand-in of the control and update service
// (stubs/ControlService). Settings: LANVITIA_ORIGIN (or the first argument), the control service's
// origin such as https://localhost:8443; LANVITIA_UPDATE_KEY, the update signing key that the
// desktop pins (SubjectPublicKeyInfo, base64). Each step prints its result or its error code.
using System.Net;
using System.Net.Sockets;
using LanviTia.Core;

var origin = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("LANVITIA_ORIGIN");
Uri service = null!;
if (!await Step("origin", () => Task.FromResult((service = ServiceClient.ValidateOrigin(origin)).ToString()))) { return 2; }
using var client = new ServiceClient(origin!);
var email = $"example-{Guid.NewGuid():N}"[..20] + "@example.org";
char[] Password() => "example password".ToCharArray();

await Step("register", async () => $"account {(await client.RegisterAsync(email, Password())).Status}");
await Step("register with trial code", async () =>
{
    // On Windows the installation id is the machine's; here a fresh one stands for it.
    var claim = TrialDeviceClaim.Create(() => Guid.NewGuid().ToString());
    return $"account {(await client.RegisterWithTrialAsync("trial-" + email, Password(), "TRIAL-2025", claim)).Status}";
});
ServiceSession? session = null;
if (await Step("login", async () => { session = await client.LoginAsync(email, Password()); return $"session until {session.ExpiresAt:u}, account {session.Account.Status}"; }))
{
    var token = session!.Token;
    await Step("me and summary", async () =>
    {
        var me = await client.MeAsync(token);
        ServiceDevices? devices = null;
        await Step("devices", async () => { devices = await client.DevicesAsync(token); return $"{devices.Slots.Count} slots"; });
        var summary = SubscriptionSummary.Create(me, devices, DateTimeOffset.UtcNow, TimeZoneInfo.Local);
        return $"{me.Email}: {summary.Status}; устройства: {summary.Devices}; срок: {summary.Expiry}";
    });
    await Step("vlook begin", async () => { var b = await client.VLookBeginAsync(token); return $"{b.State}, code {b.Code}, until {b.ExpiresAt:u}"; });
    await Step("vlook poll", async () => { var b = await client.VLookPollAsync(token); return $"{b.State}, until {b.ExpiresAt:u}"; });
    await Step("logout", async () => { await client.LogoutAsync(token); return "done"; });
}

// The update client asks for its own fixed URI; this handler only carries the connection to the
// stand-in's port. SocketsHttpHandler takes the TLS host name from a Host header, so Loopback sets
// that to the origin's host and the stand-in's certificate is checked for it; the URI stays as is.
var key = Environment.GetEnvironmentVariable("LANVITIA_UPDATE_KEY");
if (string.IsNullOrEmpty(key)) { Console.WriteLine("update: LANVITIA_UPDATE_KEY is not set"); return 1; }
var handler = new Loopback(service.Host, new SocketsHttpHandler
{
    AllowAutoRedirect = false, UseProxy = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None,
    ConnectCallback = async (_, ct) =>
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try { await socket.ConnectAsync(service.Host, service.Port, ct); return new NetworkStream(socket, ownsSocket: true); }
        catch { socket.Dispose(); throw; }
    },
});
using var updates = new WindowsUpdateClient(Convert.FromBase64String(key), 1, "1.0.0", handler);
WindowsUpdateManifest? manifest = null;
using var package = new MemoryStream();
if (await Step("update check", async () => { manifest = (await updates.CheckAsync()).Manifest; return $"found {manifest.Version} (code {manifest.VersionCode}), signature verified"; })
    && await Step("update download", async () => { await updates.DownloadAsync(manifest!, package); return $"{package.Length} bytes, SHA-256 matches"; }))
{
    var folder = Path.Combine(Path.GetTempPath(), "lanvitia-example-" + Guid.NewGuid().ToString("N"));
    await Step("update extract", () =>
    {
        package.Position = 0;
        WindowsUpdateArchive.Extract(package, folder);
        return Task.FromResult("app/ → " + string.Join(", ", Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).Order()));
    });
    if (Directory.Exists(folder)) { Directory.Delete(folder, true); }
}
return 0;

static async Task<bool> Step(string name, Func<Task<string>> run)
{
    try { Console.WriteLine($"{name}: {await run()}"); return true; }
    catch (ServiceException e) { Console.WriteLine($"{name}: {e.Code}{(e.HttpStatus is { } status ? $" (HTTP {status})" : "")}"); return false; }
    // The update client passes transport failures on as they come.
    catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException) { Console.WriteLine($"{name}: {e.GetType().Name}: {e.Message}"); return false; }
}

sealed class Loopback(string host, HttpMessageHandler inner) : DelegatingHandler(inner)
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) { request.Headers.Host = host; return base.SendAsync(request, ct); }
}
