/*
 * Exercises ServiceClient against CoreControlService, an in-memory HttpMessageHandler that keeps
 * accounts, bearer sessions, five device slots, enrollments and a link generation, and answers
 * each route from that state. Each test shares one handler instance with its client, so earlier
 * calls such as login or bind shape later replies. Tests bend replies through Tamper, which edits
 * the JSON after it is built, through Override, which replaces status and body, or through
 * FinalUri, which changes the URI seen on the response. The assertions then check that the client
 * refuses replies outside its schema as invalid_response and maps error bodies to ServiceException
 * codes and statuses.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using LanviTia.Core;

namespace LanviTia.Tests;

// Answers as the control service does, from state the requests build; tests may bend a reply.
sealed class CoreControlService : HttpMessageHandler
{
    /// <summary>
    /// The one expiry used both for the paid account's expires_at and for the devices reply's
    /// ExpiresAt, so the two agree unless a test tampers one.
    /// </summary>
    public const string Expiry = "2030-01-02T03:04:05Z";
    /// <summary>
    /// Node i gets Endpoints[i], so exactly two nodes exist; tests compare the parsed endpoints
    /// against this array.
    /// </summary>
    public static readonly string[] Endpoints = { "198.51.100.7:51820", "203.0.113.9:51820" };
    /// <summary>
    /// Method and path of every request, in arrival order, including requests that end in an error.
    /// </summary>
    public readonly List<string> Seen = new();
    /// <summary>
    /// Per-route edit applied to the built reply before it is serialized; it also runs on Override
    /// replies, but never when the reply is null.
    /// </summary>
    public readonly Dictionary<string, Action<JsonNode>> Tamper = new();
    /// <summary>
    /// Per-route fixed status and body that skip Answer entirely, so such a request changes no
    /// state.
    /// </summary>
    public readonly Dictionary<string, (int, JsonNode)> Override = new();
    /// <summary>
    /// When set, every response's RequestMessage carries this URI instead of the one sent, so the
    /// client sees a final URI different from the one it asked for.
    /// </summary>
    public Uri? FinalUri;
    /// <summary>
    /// Parsed JSON of the latest request body, or null when the request had no content.
    /// </summary>
    public JsonNode? LastBody;
    sealed record Account(string Id, string Email, string Password, string Status, int Limit, string? Expires);
    /// <summary>
    /// Only the paid account is approved, with a limit of 2; registered accounts start pending with
    /// limit 1 and cannot reach the device routes.
    /// </summary>
    readonly List<Account> accounts = new() { new("acct_paid", "paid@example.test", "paid-password", "approved", 2, Expiry) };
    /// <summary>
    /// Bearer token to account; logout removes the token, and any token not in here gets 401.
    /// </summary>
    readonly Dictionary<string, Account> sessions = new();
    /// <summary>
    /// Five slot positions; null is an empty slot, and binding into a filled one is 409 conflict.
    /// </summary>
    readonly (string Id, string Key)?[] slots = new (string, string)?[5];
    /// <summary>
    /// Enrollment id to the public key of the device it was made for, read back when the enrollment
    /// is fetched.
    /// </summary>
    readonly Dictionary<string, string> enrollments = new();
    /// <summary>
    /// One server key per handler, shared by both nodes and every profile.
    /// </summary>
    readonly string serverKey = Hex();
    /// <summary>
    /// revision starts at 1 and rises by one per successful bind; generation is null while unlinked
    /// and is set by the first begin.
    /// </summary>
    long revision = 1; string? generation;

    /// <summary>
    /// 32 random bytes as 64 lowercase hex characters, used for keys.
    /// </summary>
    public static string Hex() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Dispatch uses only method and path. Override wins over Answer, Tamper then edits whichever
    /// reply came back, and a null reply becomes an empty body with the JSON content type.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var route = request.Method + " " + request.RequestUri!.AbsolutePath; Seen.Add(route);
        var body = LastBody = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
        var (status, reply) = Override.TryGetValue(route, out var o) ? o : Answer(route, request, body);
        if (reply is not null && Tamper.TryGetValue(route, out var edit)) { edit(reply); }
        if (FinalUri is not null) { request.RequestUri = FinalUri; }
        // RequestMessage is set so the client can read the request's final URI, which FinalUri may
        // have replaced.
        return new HttpResponseMessage((HttpStatusCode)status) { RequestMessage = request, Content = new StringContent(reply?.ToJsonString() ?? "", Encoding.UTF8, "application/json") };
    }

    (int, JsonNode?) Answer(string route, HttpRequestMessage request, JsonNode? b)
    {
        // Register needs no token and does not check for duplicate emails; the id uses the count
        // before adding, so the first registration is acct_1.
        if (route == "POST /v1/auth/register") { var a = new Account("acct_" + accounts.Count, (string)b!["email"]!, (string)b["password"]!, "pending", 1, null); accounts.Add(a); return (201, Json(a)); }
        if (route == "POST /v1/auth/login")
        {
            // Email and password must both match exactly, otherwise 401 unauthorized.
            var a = accounts.Find(x => x.Email == (string)b!["email"]! && x.Password == (string)b["password"]!); if (a is null) { return Error(401, "unauthorized"); }
            // Each login mints a new random token, so one account can hold several sessions.
            var t = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)); sessions[t] = a;
            return (200, new JsonObject { ["token"] = t, ["expires_at"] = "2029-06-01T00:00:00Z", ["account"] = Json(a) });
        }
        // Every route below needs a known bearer token; a missing or unknown one is 401.
        if (request.Headers.Authorization?.Parameter is not { } token || !sessions.TryGetValue(token, out var me)) { return Error(401, "unauthorized"); }
        // Routes in this switch are open to pending accounts, since the approval check comes after
        // it.
        switch (route)
        {
            case "GET /v1/me": return (200, Json(me));
            case "POST /v1/auth/logout": sessions.Remove(token); return (204, null);
            case "GET /v1/nodes": return (200, new JsonObject { ["nodes"] = new JsonArray(Node(0, null), Node(1, "2029-05-01T10:00:00Z")) });
            case "GET /v1/vlook": return (200, VLook(null));
            // Begin keeps an existing generation and returns the code only in its own reply; later
            // reads get an empty code.
            case "POST /v1/vlook/begin": generation ??= "gen_1"; return (200, VLook("ABCDEFG2"));
            case "POST /v1/vlook/poll" or "POST /v1/vlook/check": return (200, VLook(null));
            // Unlink matches only when the body's generation equals the current one; a mismatch
            // falls out of the switch to the approval check and then to 404.
            case "POST /v1/vlook/unlink" when (string?)b!["generation"] == generation: generation = null; return (200, VLook(null));
        }
        // Device and enrollment routes need an approved account; pending ones get 403 forbidden.
        if (me.Status != "approved") { return Error(403, "forbidden"); }
        if (route == "GET /v1/devices")
        {
            // All five slots are listed whether used or not, with empty strings for free ones;
            // these fields are PascalCase, unlike the other routes.
            var list = new JsonArray(slots.Select(s => (JsonNode)new JsonObject { ["Used"] = s is not null, ["DeviceID"] = s?.Id ?? "", ["PublicKey"] = s?.Key ?? "" }).ToArray());
            // DeviceLimit and ExpiresAt come from the account, so they match /v1/me unless a test
            // tampers them.
            return (200, new JsonObject { ["Revision"] = revision, ["Entitlement"] = new JsonObject { ["Status"] = 1, ["DeviceLimit"] = me.Limit, ["ExpiresAt"] = me.Expires }, ["Slots"] = list, ["NextReplacementAt"] = "0001-01-01T00:00:00Z", ["LastMutationAt"] = null });
        }
        if (route == "POST /v1/devices/commands")
        {
            // A filled slot answers 409 conflict without raising the revision.
            int slot = (int)b!["slot"]!; if (slots[slot] is not null) { return Error(409, "conflict"); }
            slots[slot] = ((string)b["device_id"]!, (string)b["public_key"]!); revision++;
            return (200, new JsonObject { ["Revision"] = revision, ["DeviceID"] = slots[slot]!.Value.Id });
        }
        // An enrollment is made only for a device id already bound to a slot; any other id falls
        // through to 404.
        if (route == "POST /v1/enrollments" && slots.FirstOrDefault(s => s?.Id == (string)b!["device_id"]!) is { } device)
        {
            // Ids count up per handler from enr_1, so the second enrollment is enr_2, which the
            // console store test tampers by name.
            var id = "enr_" + (enrollments.Count + 1); enrollments[id] = device.Key;
            return (202, new JsonObject { ["id"] = id, ["status"] = "pending" });
        }
        // route[20..] drops the 20 characters of "GET /v1/enrollments/", leaving the enrollment
        // id.
        if (route.StartsWith("GET /v1/enrollments/") && enrollments.TryGetValue(route[20..], out var key))
        {
            var o = new JsonObject { ["random_trailers"] = true, ["jc"] = 5, ["jmin"] = 10, ["jmax"] = 50, ["content_padding_addition"] = "10-100", ["rekey_after_time"] = "100-120", ["rekey_timeout"] = "3-7", ["reject_after_time"] = "150-180", ["keepalive_timeout"] = "5-15", ["max_handshake_attempts"] = "15-20", ["disable_cookies"] = false };
            for (int i = 1; i <= 4; i++) { o["s" + i] = 16; o["h" + i] = i; }
            // The profile carries the key stored at enrollment, so tests can compare it with the
            // key they bound; header_protection_key is new on every fetch.
            var profile = new JsonObject { ["protocol"] = "amneziawg31", ["endpoint"] = Endpoints[0], ["server_public_key"] = serverKey, ["device_public_key"] = key, ["address"] = "10.8.0.2/32", ["dns"] = new JsonArray("10.8.0.1"), ["allowed_ips"] = new JsonArray("0.0.0.0/0"), ["ipv6"] = "block", ["mtu"] = 1372, ["header_protection_key"] = Hex(), ["obfuscation"] = o, ["expires_at"] = "2029-06-02T00:00:00Z" };
            // A known enrollment is ready on its first fetch; there is no pending phase here.
            return (200, new JsonObject { ["id"] = route[20..], ["status"] = "ready", ["profile"] = profile });
        }
        // Every other case ends here as 404, including an unknown enrollment id.
        return Error(404, "not_found");
    }

    /// <summary>
    /// Error bodies carry only an error code string.
    /// </summary>
    static (int, JsonNode?) Error(int status, string code) => (status, new JsonObject { ["error"] = code });
    /// <summary>
    /// expires_at is always present, and is null when the account has no expiry.
    /// </summary>
    static JsonObject Json(Account a) => new() { ["id"] = a.Id, ["email"] = a.Email, ["admin"] = false, ["status"] = a.Status, ["device_limit"] = a.Limit, ["expires_at"] = a.Expires };
    /// <summary>
    /// Node 0 has no last_ack_at and node 1 has one; names are "Node 0" and "Node 1" while ids are
    /// node_1 and node_2.
    /// </summary>
    JsonObject Node(int i, string? ack) => new() { ["id"] = "node_" + (i + 1), ["country"] = "NL", ["name"] = "Node " + i, ["endpoint"] = Endpoints[i], ["server_public_key"] = serverKey, ["status"] = "published", ["revision"] = 3, ["available"] = true, ["last_ack_at"] = ack };
    /// <summary>
    /// state, generation and expires_at all follow whether a generation exists; code is empty
    /// unless one is given.
    /// </summary>
    JsonObject VLook(string? code) => new() { ["state"] = generation is null ? "unlinked" : "pending", ["username"] = "", ["generation"] = generation ?? "", ["code"] = code ?? "", ["expires_at"] = generation is null ? null : "2029-06-01T00:15:00Z", ["eligible"] = null, ["price_minor"] = 9900, ["devices"] = 1, ["days"] = 30, ["currency"] = "RUB" };
}

/// <summary>
/// xUnit builds a new instance for every test, so each test gets a fresh handler and client and no
/// state carries over.
/// </summary>
public class CoreClientTests : IDisposable
{
    const string Origin = "https://control.test";

    readonly CoreControlService service = new();
    readonly ServiceClient client;
    public CoreClientTests() => client = new ServiceClient(Origin, service);
    public void Dispose() => client.Dispose();
    /// <summary>
    /// Logs into the seeded approved account and returns its bearer token.
    /// </summary>
    async Task<string> Paid() => (await client.LoginAsync("paid@example.test", "paid-password".ToCharArray())).Token;
    /// <summary>
    /// Runs a call that must throw ServiceException and returns its code.
    /// </summary>
    static async Task<string> Code(Func<Task> call) => (await Assert.ThrowsAsync<ServiceException>(call)).Code;

    [Fact]
    public async Task AccountJob()
    {
        // A new account starts pending, with limit 1 and no expiry, as the handler builds it.
        var account = await client.RegisterAsync("new@example.test", "new-password".ToCharArray());
        Assert.Equal(("pending", 1, (DateTimeOffset?)null), (account.Status, account.DeviceLimit, account.ExpiresAt));
        var password = "new-password".ToCharArray();
        var session = await client.LoginAsync("new@example.test", password);
        // LoginAsync zeroes the char array it was given, so the password does not stay in the
        // caller's buffer.
        Assert.All(password, c => Assert.Equal('\0', c));
        Assert.Equal(account.Id, session.Account.Id);
        Assert.Equal("new@example.test", (await client.MeAsync(session.Token)).Email);
        await client.LogoutAsync(session.Token);
    }

    [Fact]
    public async Task NodesJob()
    {
        var nodes = await client.NodesAsync(await Paid());
        Assert.Equal(new[] { "node_1", "node_2" }, nodes.Select(n => n.Id));
        Assert.Equal(CoreControlService.Endpoints, nodes.Select(n => n.Endpoint));
        // Node 0 has no acknowledgement, and node 1's timestamp parses at UTC offset zero.
        Assert.Equal(new DateTimeOffset?[] { null, new(2029, 5, 1, 10, 0, 0, TimeSpan.Zero) }, nodes.Select(n => n.LastAckAt));
    }

    [Fact]
    public async Task DevicesAndBindJob()
    {
        var token = await Paid(); var key = CoreControlService.Hex();
        var before = await client.DevicesAsync(token);
        // Status 1, limit 2 and all five slots, none used, before any bind.
        Assert.Equal((1, 2, 5), (before.Status, before.DeviceLimit, before.Slots.Count));
        Assert.DoesNotContain(before.Slots, s => s.Used);
        var receipt = await client.BindDeviceAsync(token, "op_bind_1", 1, "dev_1", key);
        // A bind raises the revision by exactly one and echoes the device id.
        Assert.Equal((before.Revision + 1, "dev_1"), (receipt.Revision, receipt.DeviceId));
        var after = await client.DevicesAsync(token);
        Assert.Equal(new ServiceDeviceSlot(true, "dev_1", key), after.Slots[1]);
        // A limit of 1 caps bound devices, not slot positions: one device in slot 1 still fits.
        service.Tamper["GET /v1/devices"] = body => body["Entitlement"]!["DeviceLimit"] = 1;
        Assert.Equal(1, (await client.DevicesAsync(token)).DeviceLimit);
    }

    [Fact]
    public async Task EnrollmentJob()
    {
        var token = await Paid(); var key = CoreControlService.Hex();
        await client.BindDeviceAsync(token, "op_bind_1", 0, "dev_1", key);
        // Enrollment needs the device bound first; an unknown device id would get 404.
        var pending = await client.RequestEnrollmentAsync(token, "op_enroll_1", "node_1", "dev_1");
        // The request answers pending with no profile; the profile comes only from the separate
        // fetch.
        Assert.Equal("pending", pending.Status); Assert.Null(pending.Profile);
        var ready = await client.EnrollmentAsync(token, pending.Id);
        var p = ready.Profile!;
        Assert.Equal((pending.Id, "ready", "amneziawg31", CoreControlService.Endpoints[0], key, "10.8.0.2/32", "block", 1372), (ready.Id, ready.Status, p.Protocol, p.Endpoint, p.DevicePublicKey, p.Address, p.Ipv6, p.Mtu));
        Assert.Equal(new[] { "0.0.0.0/0" }, p.AllowedIps);
    }

    [Fact]
    public async Task VLookJob()
    {
        var token = await Paid();
        Assert.Equal("unlinked", (await client.VLookGetAsync(token)).State);
        var begun = await client.VLookBeginAsync(token);
        Assert.Equal(("pending", "ABCDEFG2"), (begun.State, begun.Code));
        var later = await client.VLookGetAsync(token);
        // The later read has an empty code but the same generation, which unlink must be given to
        // return to unlinked.
        Assert.Equal(("pending", "", begun.Generation), (later.State, later.Code, later.Generation));
        Assert.Equal("pending", (await client.VLookPollAsync(token)).State);
        Assert.Equal("pending", (await client.VLookCheckAsync(token)).State);
        Assert.Equal("unlinked", (await client.VLookUnlinkAsync(token, begun.Generation!)).State);
    }

    /// <summary>The claim is a hash of the installation id, whatever its spelling; an empty id has no claim.</summary>
    [Fact]
    public async Task TrialRegistrationSendsTheDeviceClaim()
    {
        var claim = TrialDeviceClaim.Create(() => "6f9619ff-8b86-d011-b42d-00cf4fc964ff");
        Assert.Equal(claim, TrialDeviceClaim.Create(() => "{6F9619FF-8B86-D011-B42D-00CF4FC964FF}"));
        Assert.Equal("trial_device_unavailable", Assert.Throws<ServiceException>(() => TrialDeviceClaim.Create(() => Guid.Empty.ToString())).Code);
        // The trial code and claim travel in the register body as trial_code and device_claim.
        var account = await client.RegisterWithTrialAsync("trial@example.test", "trial-password".ToCharArray(), "WINTER-24", claim);
        Assert.Equal("pending", account.Status);
        Assert.Equal(("WINTER-24", claim), ((string?)service.LastBody!["trial_code"], (string?)service.LastBody["device_claim"]));
        // The handler never returns trial_invalid, so the client itself refuses a claim of the
        // wrong form before registering.
        Assert.Equal("trial_invalid", await Code(() => client.RegisterWithTrialAsync("t2@example.test", "trial-password".ToCharArray(), "WINTER-24", "not-a-claim")));
    }

    [Fact]
    public async Task RefusesReplyWithExtraOrMissingField()
    {
        var token = await Paid();
        // One extra field in an otherwise valid reply is enough to refuse it.
        service.Tamper["GET /v1/me"] = body => body["extra"] = 1;
        Assert.Equal("invalid_response", await Code(() => client.MeAsync(token)));
        // A missing last_ack_at on one node refuses the whole list.
        service.Tamper["GET /v1/nodes"] = body => body["nodes"]![1]!.AsObject().Remove("last_ack_at");
        Assert.Equal("invalid_response", await Code(() => client.NodesAsync(token)));
    }

    [Fact]
    public async Task UnknownErrorBecomesServiceErrorWithStatus()
    {
        var token = await Paid();
        // An error code the client does not know becomes service_error but keeps the HTTP status.
        service.Override["GET /v1/devices"] = (418, new JsonObject { ["error"] = "teapot_mode" });
        var unknown = await Assert.ThrowsAsync<ServiceException>(() => client.DevicesAsync(token));
        Assert.Equal(("service_error", (int?)418), (unknown.Code, unknown.HttpStatus));
        service.Override.Clear();
        await client.BindDeviceAsync(token, "op_bind_1", 0, "dev_1", CoreControlService.Hex());
        var known = await Assert.ThrowsAsync<ServiceException>(() => client.BindDeviceAsync(token, "op_bind_2", 0, "dev_2", CoreControlService.Hex()));
        // Binding slot 0 a second time gets the handler's own 409, and that known code is kept.
        Assert.Equal(("conflict", (int?)409), (known.Code, known.HttpStatus));
    }

    [Fact]
    public async Task RefusesFinalUriOnAnotherPath()
    {
        var token = await Paid();
        // Same origin but a different path still refuses, so the final URI is checked beyond its
        // host.
        service.FinalUri = new Uri(Origin + "/v1/elsewhere");
        Assert.Equal("invalid_response", await Code(() => client.MeAsync(token)));
    }

    [Fact]
    public async Task OnePrivateOrLoopbackNodeRefusesTheList()
    {
        var token = await Paid();
        // Replacing one of the two endpoints with a private or loopback address refuses the whole
        // list.
        foreach (var endpoint in new[] { "192.168.1.5:51820", "10.1.2.3:51820", "127.0.0.1:51820" })
        {
            service.Tamper["GET /v1/nodes"] = body => body["nodes"]![1]!["endpoint"] = endpoint;
            Assert.Equal("invalid_response", await Code(() => client.NodesAsync(token)));
        }
    }

    [Fact]
    public void RefusesOriginThatIsNotBareHttps()
    {
        // Refused origins: plain http, a path, user info, a query, leading whitespace and a
        // fragment; the constructor throws.
        foreach (var origin in new[] { "http://control.test", "https://control.test/v1", "https://user@control.test", "https://control.test?x=1", " https://control.test", "https://control.test#top" })
            Assert.Equal("invalid_origin", Assert.Throws<ServiceException>(() => new ServiceClient(origin, service)).Code);
    }

    [Fact]
    public async Task RefusesPasswordUnderEightUtf8BytesBeforeAnyRequest()
    {
        // Seven ASCII characters are seven bytes, one short, and no request is sent.
        Assert.Equal("invalid_credentials", await Code(() => client.RegisterAsync("short@example.test", "1234567".ToCharArray())));
        Assert.Empty(service.Seen);
        // Four letters, eight UTF-8 bytes.
        await client.RegisterAsync("short@example.test", "ключ".ToCharArray());
        Assert.Equal(new[] { "POST /v1/auth/register" }, service.Seen);
    }

    [Fact]
    public async Task SubscriptionSummaryCountsDevicesOnlyWhenTheyAgree()
    {
        // now is fixed so the summary does not depend on the clock.
        var token = await Paid(); var now = new DateTimeOffset(2029, 6, 1, 0, 0, 0, TimeSpan.Zero);
        await client.BindDeviceAsync(token, "op_bind_1", 0, "dev_1", CoreControlService.Hex());
        var me = await client.MeAsync(token);
        // With /v1/me and the devices reply agreeing, the summary shows used devices out of the
        // limit, and the expiry in the given zone, UTC here.
        var agree = SubscriptionSummary.Create(me, await client.DevicesAsync(token), now, TimeZoneInfo.Utc);
        Assert.Equal(new SubscriptionSummary("Подписка активна", "1 из 2", "2 января 2030, 03:04 (местное время)"), agree);
        // Moving only the devices reply's expiry makes the two sources disagree, so the device
        // line falls back to showing only the limit of 2.
        service.Tamper["GET /v1/devices"] = body => body["Entitlement"]!["ExpiresAt"] = "2031-01-01T00:00:00Z";
        var differ = SubscriptionSummary.Create(me, await client.DevicesAsync(token), now, TimeZoneInfo.Utc);
        Assert.Equal("Не удалось проверить · лимит 2", differ.Devices);
    }
}
