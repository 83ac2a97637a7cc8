/*
 * Sends JSON requests over HTTPS to one service origin and turns each reply into a typed record
 * only after strict shape checks. The requests cover credentials, account, nodes, device slots,
 * enrollment and the VLook binding. Every public call goes through Call, which builds the request,
 * caps the reply size, applies a deadline, maps an unexpected status to an error code and returns
 * a JsonDocument already limited by Parse and Check. Per-endpoint readers then use Exact to demand
 * the exact property set, and String, Long, Bool and Time to read fields, calling Bad on any
 * deviation. Request bodies and response buffers are zeroed in finally blocks, and the HttpClient
 * and origin are the only shared state.
 */
using System.Buffers;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace LanviTia.Core;

public sealed partial class ServiceClient : IDisposable, IEnrollmentApi
{
    /// <summary>
    /// Reply cap of one mebibyte; Call allocates one byte more so it can tell a body of exactly
    /// this size from a longer one that would otherwise be silently truncated.
    /// </summary>
    private const int MaxResponse = 1024 * 1024;
    /// <summary>
    /// Created with disposeHandler true, so Dispose also releases the handler, whether it was
    /// supplied by the caller or built in the constructor.
    /// </summary>
    private readonly HttpClient client;
    /// <summary>
    /// Holds scheme, host and port only, as returned by ValidateOrigin; every request path is
    /// resolved against it, and Call compares the final request URI with it.
    /// </summary>
    private readonly Uri origin;

    /// <summary>
    /// The origin is validated before any handler is created, so a bad origin throws without
    /// allocating a client. The default handler refuses redirects and proxies and limits connect
    /// time; a caller-supplied handler is used as given.
    /// </summary>
    public ServiceClient(string origin, HttpMessageHandler? handler = null)
    {
        this.origin = ValidateOrigin(origin);
        handler ??= new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(10) };
        client = new HttpClient(handler, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(25) };
    }

    /// <summary>
    /// Accepts only a bare https origin, optionally with a port and one trailing slash, already
    /// trimmed and at most 512 characters. A path, user info, query, fragment or backslash throws
    /// invalid_origin. The result is rebuilt from scheme, host and port alone.
    /// </summary>
    public static Uri ValidateOrigin(string? value)
    {
        Uri? u;
        // The || chain short-circuits left to right, so u is read only after TryCreate has
        // succeeded; the regex and the parsed-Uri tests must both pass.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512 || value != value.Trim() || !Regex.IsMatch(value, "^https://[^/?#]+/?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase) || !Uri.TryCreate(value, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(u.Host) || !string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment) || u.AbsolutePath != "/" || u.Port is < 1 or > 65535 || value.Contains('?') || value.Contains('#') || value.Contains('\\')) { throw new ServiceException("invalid_origin"); }
        return new Uri(u.GetLeftPart(UriPartial.Authority));
    }

    /// <summary>
    /// Both methods share Credentials; the bool selects the endpoint and the reply shape, so the
    /// flag and the cast must agree or an InvalidCastException follows.
    /// </summary>
    public async Task<ServiceAccount> RegisterAsync(string email, char[] password, CancellationToken cancellation = default) => (ServiceAccount)await Credentials(email, password, false, cancellation).ConfigureAwait(false);
    public async Task<ServiceSession> LoginAsync(string email, char[] password, CancellationToken cancellation = default) => (ServiceSession)await Credentials(email, password, true, cancellation).ConfigureAwait(false);

    /// <summary>
    /// Same request as registration plus the trial code and device claim, which Credentials
    /// validates and writes only when trialCode is non-null.
    /// </summary>
    public async Task<ServiceAccount> RegisterWithTrialAsync(string email, char[] password, string trialCode, string deviceClaim, CancellationToken cancellation = default)
        => (ServiceAccount)await Credentials(email, password, false, cancellation, trialCode, deviceClaim).ConfigureAwait(false);

    /// <summary>
    /// Validates the email and password, writes the password straight from the char array into a
    /// UTF-8 JSON body without creating a string, posts it and reads the reply. Registration
    /// expects 201 and an account; login expects 200 and a token, expiry and account. The finally
    /// block clears the caller's password array and zeroes the body even when validation throws, so
    /// the array is unusable after any call.
    /// </summary>
    private async Task<object> Credentials(string email, char[] password, bool login, CancellationToken ct, string? trialCode = null, string? deviceClaim = null)
    {
        ArgumentNullException.ThrowIfNull(password);
        byte[]? body = null;
        try
        {
            // The password is checked in chars here (1 to 256) and in UTF-8 bytes below (8 to
            // 256); five two-byte characters make 10 bytes and pass both checks.
            if (string.IsNullOrWhiteSpace(email) || email.Length > 254 || email.Any(c => c < ' ') || password.Length is < 1 or > 256) { throw new ServiceException("invalid_credentials"); }
            // A trial code must be 3 to 32 letters, digits or hyphens and comes with a device
            // claim of 64 lowercase hex characters; a claim passed without a code is ignored.
            if (trialCode is not null && (!Regex.IsMatch(trialCode, @"\A[A-Za-z0-9-]{3,32}\z", RegexOptions.CultureInvariant) || deviceClaim is null || !Key.IsMatch(deviceClaim))) { throw new ServiceException("trial_invalid"); }
            // The throwing encoder rejects lone surrogates, reporting them as invalid_credentials
            // rather than encoding replacement characters.
            int n; try { n = new UTF8Encoding(false, true).GetByteCount(password); } catch (EncoderFallbackException) { throw new ServiceException("invalid_credentials"); }
            if (n is < 8 or > 256) { throw new ServiceException("invalid_credentials"); }
            // ArrayBufferWriter.Clear in the finally wipes the password bytes left in its buffer
            // once they have been copied into body.
            var writer = new ArrayBufferWriter<byte>();
            try
            {
                // Disposing the Utf8JsonWriter flushes it, so WrittenSpan is complete only after
                // this using block.
                using (var json = new Utf8JsonWriter(writer)) { json.WriteStartObject(); json.WriteString("email", email); json.WriteString("password", password.AsSpan()); if (trialCode is not null) { json.WriteString("trial_code", trialCode); json.WriteString("device_claim", deviceClaim); } json.WriteEndObject(); }
                body = writer.WrittenSpan.ToArray();
            }
            finally { writer.Clear(); }
            if (body.Length > 8192) { throw new ServiceException("invalid_credentials"); }
            using var doc = await Call(HttpMethod.Post, login ? "/v1/auth/login" : "/v1/auth/register", null, body, login ? 200 : 201, ct).ConfigureAwait(false);
            if (!login) { return Account(doc.RootElement); }
            // A login reply must hold exactly these three properties; the token must be 43
            // characters that ValidToken decodes to 32 bytes.
            var root = doc.RootElement; Exact(root, "token", "expires_at", "account");
            var token = String(root, "token", 43, 43); if (!ValidToken(token)) { Bad(); }
            return new ServiceSession(token, Time(String(root, "expires_at", 20, 40)), Account(root.GetProperty("account")));
        }
        finally { Array.Clear(password); if (body is not null) { CryptographicOperations.ZeroMemory(body); } }
    }

    /// <summary>
    /// Logout expects 204, for which Call returns an empty object that is disposed unused.
    /// </summary>
    public async Task<ServiceAccount> MeAsync(string token, CancellationToken cancellation = default) { using var doc = await Call(HttpMethod.Get, "/v1/me", token, null, 200, cancellation).ConfigureAwait(false); return Account(doc.RootElement); }
    public async Task LogoutAsync(string token, CancellationToken cancellation = default) { using var doc = await Call(HttpMethod.Post, "/v1/auth/logout", token, null, 204, cancellation).ConfigureAwait(false); }
    /// <summary>
    /// A reply with a repeated node id rejects the whole list rather than dropping the duplicate;
    /// each entry must also pass Node, so one bad node fails the call.
    /// </summary>
    public async Task<IReadOnlyList<ServiceNode>> NodesAsync(string token, CancellationToken cancellation = default)
    {
        using var doc = await Call(HttpMethod.Get, "/v1/nodes", token, null, 200, cancellation).ConfigureAwait(false);
        var root = doc.RootElement; Exact(root, "nodes"); var values = root.GetProperty("nodes");
        if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() > 1000) { Bad(); }
        var result = new List<ServiceNode>(); var ids = new HashSet<string>();
        foreach (var value in values.EnumerateArray()) { var node = Node(value); if (!ids.Add(node.Id)) { Bad(); } result.Add(node); }
        return result;
    }

    /// <summary>
    /// Sends one request and returns a parsed object when the status equals status or
    /// alternateStatus; the default -1 disables the alternate. The token is validated before
    /// sending, the final URI is compared with origin and path, and the declared length is checked.
    /// The body is read in full before the status is examined, so error bodies obey the same cap.
    /// Caller cancellation propagates; the internal deadline and transport failures become
    /// network_error, and the buffer is zeroed on every exit.
    /// </summary>
    private async Task<JsonDocument> Call(HttpMethod method, string path, string? token, byte[]? body, int status, CancellationToken ct, int alternateStatus = -1)
    {
        if (token is not null && !ValidToken(token)) { throw new ServiceException("unauthorized"); }
        using var req = new HttpRequestMessage(method, new Uri(origin, path)); req.Headers.Accept.ParseAdd("application/json"); req.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        if (token is not null) { req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token); }
        if (body is not null) { req.Content = new ByteArrayContent(body); req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json"); }
        // The linked source fires on caller cancellation or after 25 seconds; the catch filter
        // below tests only ct, so a deadline expiry falls through to network_error.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(25)); var requestToken = deadline.Token;
        var data = new byte[MaxResponse + 1];
        try
        {
            using var response = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, requestToken).ConfigureAwait(false);
            // The final URI must keep the same scheme, host, port and path. Callers put only Id
            // characters into paths, which need no percent-escaping, so AbsolutePath can match
            // path exactly.
            var final = response.RequestMessage?.RequestUri; if (final is not null && (final.Scheme != origin.Scheme || final.Host != origin.Host || final.Port != origin.Port || final.AbsolutePath != path)) { throw new ServiceException("invalid_response"); }
            if (response.Content.Headers.ContentLength > MaxResponse) { throw new ServiceException("invalid_response"); }
            await using var stream = await response.Content.ReadAsStreamAsync(requestToken).ConfigureAwait(false);
            int n = 0;
            // Reads until end of stream or until the MaxResponse + 1 byte buffer is full; a body
            // sent without Content-Length that fills it is caught by the next check.
            while (n < data.Length) { int r = await stream.ReadAsync(data.AsMemory(n), requestToken).ConfigureAwait(false); if (r == 0) { break; } n += r; }
            if (n > MaxResponse) { throw new ServiceException("invalid_response"); }
            if ((int)response.StatusCode != status && (int)response.StatusCode != alternateStatus)
            {
                string error = "service_error";
                // An error body counts only if it is exactly one "error" string; a code in Errors
                // is passed through, while any other code or a parse failure leaves service_error,
                // with the HTTP status attached either way.
                try { using var doc = Parse(data.AsMemory(0, n)); Exact(doc.RootElement, "error"); var code = String(doc.RootElement, "error", 1, 64); if (Errors.Contains(code)) { error = code; } } catch (ServiceException) { }
                throw new ServiceException(error, (int)response.StatusCode);
            }
            // A 204 reply must have an empty body; a fresh empty object keeps the callers' using
            // pattern uniform.
            if (status == 204) { if (n != 0) { Bad(); } return JsonDocument.Parse("{}"); }
            return Parse(data.AsMemory(0, n));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (ServiceException) { throw; }
        catch (Exception) { throw new ServiceException("network_error"); }
        finally { CryptographicOperations.ZeroMemory(data); }
    }

    /// <summary>
    /// Parses a single JSON value with a depth limit of 9. Any token after it either makes Read
    /// return true or throws, and both end in invalid_response. Check then runs, and the root must
    /// be an object. The document is disposed if any step after its creation fails.
    /// </summary>
    private static JsonDocument Parse(ReadOnlyMemory<byte> data)
    {
        try
        {
            var reader = new Utf8JsonReader(data.Span, new JsonReaderOptions { MaxDepth = 9 });
            var doc = JsonDocument.ParseValue(ref reader); try { if (reader.Read()) { Bad(); } Check(doc.RootElement, 0); if (doc.RootElement.ValueKind != JsonValueKind.Object) { Bad(); } return doc; } catch { doc.Dispose(); throw; }
        }
        catch (ServiceException) { throw; }
        catch (Exception) { throw new ServiceException("invalid_response"); }
    }

    /// <summary>
    /// Walks the whole tree and enforces limits: at most 8 levels below the root, property names of
    /// at most 80 characters, unique within their object and at most 128 per object, at most 1000
    /// array items and strings of at most 8192 characters. Numbers such as 1.0 or 1e3 fail the
    /// regex, and 9999999999999999999 matches it but fails TryGetInt64.
    /// </summary>
    private static void Check(JsonElement e, int depth)
    {
        if (depth > 8) { Bad(); }
        if (e.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(); foreach (var p in e.EnumerateObject()) { if (p.Name.Length > 80 || !names.Add(p.Name) || names.Count > 128) { Bad(); } Check(p.Value, depth + 1); }
        }
        else if (e.ValueKind == JsonValueKind.Array) { if (e.GetArrayLength() > 1000) { Bad(); } foreach (var v in e.EnumerateArray()) { Check(v, depth + 1); } }
        else if (e.ValueKind == JsonValueKind.String) { if (e.GetString()!.Length > 8192) { Bad(); } }
        else if (e.ValueKind == JsonValueKind.Number)
        {
            // Integer-only contract: fail at the query site, not in lazily used properties.
            if (!Regex.IsMatch(e.GetRawText(), "^-?(0|[1-9][0-9]{0,18})$") || !e.TryGetInt64(out _)) { Bad(); }
        }
    }

    /// <summary>
    /// The property must exist and be a string of min to max characters inclusive with no control
    /// characters or DEL; a min of 0 lets empty strings through, as VLook and device slots need.
    /// </summary>
    private static string String(JsonElement e, string key, int min, int max)
    {
        if (!e.TryGetProperty(key, out var p) || p.ValueKind != JsonValueKind.String) { Bad(); }
        var v = p.GetString()!; if (v.Length < min || v.Length > max || v.Any(c => c < 32 || c == 127)) { Bad(); } return v;
    }

    /// <summary>
    /// The element must be an object holding exactly these property names; Check already refused
    /// repeated names, so the counts can be compared.
    /// </summary>
    private static void Exact(JsonElement e, params string[] names) { if (e.ValueKind != JsonValueKind.Object || e.EnumerateObject().Count() != names.Length || e.EnumerateObject().Any(p => !names.Contains(p.Name, StringComparer.Ordinal))) { Bad(); } }
    /// <summary>
    /// Relies on Exact having run first, since GetProperty throws KeyNotFoundException for a
    /// missing key instead of invalid_response; only JSON true or false is accepted.
    /// </summary>
    private static bool Bool(JsonElement e, string key) { var p = e.GetProperty(key); if (p.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) { Bad(); } return p.GetBoolean(); }
    /// <summary>
    /// Accepts only non-negative Int64 values, so every caller receives a number of 0 or more;
    /// GetProperty needs the key to be present, as Exact ensures.
    /// </summary>
    private static long Long(JsonElement e, string key) { var p = e.GetProperty(key); long v = 0; if (p.ValueKind != JsonValueKind.Number || !p.TryGetInt64(out v) || v < 0) { Bad(); } return v; }
    /// <summary>
    /// Accepts a date-time with seconds, an optional 1 to 9 digit fraction, and Z or a ±hh:mm
    /// offset. Fractions longer than seven digits are cut to seven, the tick precision, so a
    /// fraction of 123456789 becomes 1234567. The result is converted to UTC.
    /// </summary>
    private static DateTimeOffset Time(string s) { var match = Regex.Match(s, @"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.(?<fraction>[0-9]{1,9}))?(?:Z|[+-][0-9]{2}:[0-9]{2})\z", RegexOptions.CultureInvariant); if (!match.Success) { Bad(); } var fraction = match.Groups["fraction"]; if (fraction.Length > 7) { s = s.Remove(fraction.Index + 7, fraction.Length - 7); } if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) { Bad(); } return d.ToUniversalTime(); }
    /// <summary>
    /// JSON null yields null; any other value must be a string of 1 to 40 characters in Time's
    /// format.
    /// </summary>
    private static DateTimeOffset? NullableTime(JsonElement e, string key) { return e.GetProperty(key).ValueKind == JsonValueKind.Null ? null : Time(String(e, key, 1, 40)); }

    /// <summary>
    /// Requires exactly these six properties: an id matching Id, a status of one of four words, a
    /// device_limit of 1 to 5, and expires_at as null or a timestamp.
    /// </summary>
    private static ServiceAccount Account(JsonElement e)
    {
        Exact(e, "id", "email", "admin", "status", "device_limit", "expires_at");
        var id = String(e, "id", 1, 128); var status = String(e, "status", 1, 16); var limit = Long(e, "device_limit");
        if (!Id.IsMatch(id) || status is not ("pending" or "approved" or "rejected" or "revoked") || limit is < 1 or > 5) { Bad(); }
        return new ServiceAccount(id, String(e, "email", 3, 254), Bool(e, "admin"), status, (int)limit, NullableTime(e, "expires_at"));
    }

    /// <summary>
    /// Requires exactly nine properties. The node, and with it the whole list, is refused unless it
    /// is published and available with a positive revision, a valid key and a public endpoint. A
    /// last_ack_at equal to DateTimeOffset.MinValue is reported as absent.
    /// </summary>
    private static ServiceNode Node(JsonElement e)
    {
        Exact(e, "id", "country", "name", "endpoint", "server_public_key", "status", "revision", "available", "last_ack_at");
        var id = String(e, "id", 1, 128); var country = String(e, "country", 2, 2); var name = String(e, "name", 1, 256); var endpoint = String(e, "endpoint", 1, 64); var key = String(e, "server_public_key", 64, 64); var status = String(e, "status", 1, 16); var revision = Long(e, "revision"); var available = Bool(e, "available");
        // The name is counted in runes, so 64 characters outside the Basic Multilingual Plane (128
        // UTF-16 units) pass; format-category runes such as zero-width or direction controls are
        // refused.
        if (!Id.IsMatch(id) || !Regex.IsMatch(country, "^[A-Z]{2}$") || name.EnumerateRunes().Count() > 64 || name.EnumerateRunes().Any(r => Rune.GetUnicodeCategory(r) == UnicodeCategory.Format) || !Key.IsMatch(key) || key.All(c => c == '0') || status != "published" || !available || revision <= 0 || !ValidEndpoint(endpoint)) { Bad(); }
        var lastAck = NullableTime(e, "last_ack_at"); if (lastAck == DateTimeOffset.MinValue) { lastAck = null; }
        return new ServiceNode(id, country, name, endpoint, key, status, revision, available, lastAck);
    }

    /// <summary>
    /// Requires dotted IPv4 and a port from 1 to 65535, joined by exactly one colon, with octets
    /// written without leading zeros. Addresses whose first octet is 0, 10, 127 or 224 and above
    /// are refused, as are 169.254/16, 172.16/12 and 192.168/16.
    /// </summary>
    private static bool ValidEndpoint(string s)
    {
        var p = s.Split(':'); if (p.Length != 2 || !Regex.IsMatch(p[1], @"^[0-9]{1,5}$") || !int.TryParse(p[1], out int port) || port is < 1 or > 65535) { return false; }
        var o = p[0].Split('.'); if (o.Length != 4 || o.Any(x => !Regex.IsMatch(x, @"^(0|[1-9][0-9]{0,2})$") || !int.TryParse(x, out int n) || n > 255)) { return false; }
        var v = o.Select(int.Parse).ToArray(); if (v[0] == 0 || v[0] >= 224 || v[0] == 10 || v[0] == 127 || (v[0] == 169 && v[1] == 254) || (v[0] == 172 && v[1] is >= 16 and <= 31) || (v[0] == 192 && v[1] == 168)) { return false; }
        return true;
    }

    /// <summary>
    /// Forty-three base64url characters carry 258 bits, of which 32 bytes use 256. Adding one "="
    /// makes valid standard base64, and re-encoding must reproduce the token, which rejects a last
    /// character with nonzero spare bits. The decoded bytes are zeroed.
    /// </summary>
    private static bool ValidToken(string token) { if (!Regex.IsMatch(token, "^[A-Za-z0-9_-]{43}$")) { return false; } try { var raw = Convert.FromBase64String(token.Replace('-', '+').Replace('_', '/') + "="); try { return raw.Length == 32 && Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_') == token; } finally { CryptographicOperations.ZeroMemory(raw); } } catch (FormatException) { return false; } }
    /// <summary>
    /// Every reply shape or value check ends here, so callers see the single code invalid_response
    /// for any malformed reply.
    /// </summary>
    private static void Bad() => throw new ServiceException("invalid_response");
    /// <summary>
    /// Disposes the client and its handler; the instance is unusable afterwards.
    /// </summary>
    public void Dispose() => client.Dispose();

    /// <summary>
    /// Get uses GET with no body; begin, poll and check POST an empty object, and VLookCall parses
    /// every reply the same way.
    /// </summary>
    public Task<VLookBinding> VLookGetAsync(string token, CancellationToken ct = default) => VLookCall(token, "", null, ct);
    public Task<VLookBinding> VLookBeginAsync(string token, CancellationToken ct = default) => VLookCall(token, "/begin", "{}", ct);
    public Task<VLookBinding> VLookPollAsync(string token, CancellationToken ct = default) => VLookCall(token, "/poll", "{}", ct);
    public Task<VLookBinding> VLookCheckAsync(string token, CancellationToken ct = default) => VLookCall(token, "/check", "{}", ct);
    /// <summary>
    /// The generation must match Id before it is serialized as the single "generation" property of
    /// the body.
    /// </summary>
    public Task<VLookBinding> VLookUnlinkAsync(string token, string generation, CancellationToken ct = default)
    {
        if (!Id.IsMatch(generation)) { throw new ServiceException("invalid_request"); }
        return VLookCall(token, "/unlink", JsonSerializer.Serialize(new { generation }), ct);
    }

    /// <summary>
    /// Requires all ten properties; price_minor, days, devices and currency must equal fixed
    /// values. States must be consistent: unlinked has every field empty or null, and pending or
    /// expired need a generation and expiry but no username or eligibility. Linked needs a
    /// generation and username but no code or expiry, and expired carries no code.
    /// </summary>
    private async Task<VLookBinding> VLookCall(string token, string action, string? body, CancellationToken ct)
    {
        using var doc = await Call(body is null ? HttpMethod.Get : HttpMethod.Post, "/v1/vlook" + action, token, body is null ? null : Encoding.UTF8.GetBytes(body), 200, ct).ConfigureAwait(false);
        var root = doc.RootElement;
        Exact(root, "state", "username", "generation", "code", "expires_at", "eligible", "price_minor", "devices", "days", "currency");
        var state = String(root, "state", 1, 16);
        var username = String(root, "username", 0, 255);
        var generation = String(root, "generation", 0, 128);
        var code = String(root, "code", 0, 8);
        var expiresAt = NullableTime(root, "expires_at");
        var eligibleProperty = root.GetProperty("eligible");
        // Eligibility may be JSON null; Bool is called only for a non-null value, which it still
        // requires to be true or false.
        bool? eligible = eligibleProperty.ValueKind == JsonValueKind.Null ? null : Bool(root, "eligible");
        // A non-empty code must be eight characters from A–Z and 2–7, and only /begin may return
        // one, so a pending reply from /poll must carry an empty code.
        if (!(state is "unlinked" or "pending" or "expired" or "linked") || Long(root, "price_minor") != 9900 || Long(root, "days") != 30 || Long(root, "devices") != 1 || String(root, "currency", 3, 3) != "RUB" ||
            (generation.Length > 0 && !Id.IsMatch(generation)) || (code.Length > 0 && !Regex.IsMatch(code, @"\A[A-Z2-7]{8}\z")) ||
            (state == "unlinked" && (generation.Length != 0 || username.Length != 0 || code.Length != 0 || expiresAt is not null || eligible is not null)) ||
            (state is "pending" or "expired" && (generation.Length == 0 || username.Length != 0 || expiresAt is null || eligible is not null)) ||
            (state == "linked" && (generation.Length == 0 || username.Length == 0 || code.Length != 0 || expiresAt is not null)) ||
            (state == "expired" && code.Length != 0) || (action != "/begin" && code.Length != 0)) { Bad(); }
        return new VLookBinding(state, username, generation, code, expiresAt, eligible);
    }

    /// <summary>
    /// Reads the Pascal-case device reply: Status 0 to 3, DeviceLimit 1 to 5 and exactly five
    /// slots. A slot counts as filled only when Used is true and both id and key are present. Each
    /// filled slot needs a valid, unique id and key. A slot with only one of them, or with either
    /// while Used is false, is refused.
    /// </summary>
    public async Task<ServiceDevices> DevicesAsync(string token, CancellationToken cancellation = default)
    {
        using var doc = await Call(HttpMethod.Get, "/v1/devices", token, null, 200, cancellation).ConfigureAwait(false);
        var root = doc.RootElement; Exact(root, "Revision", "Entitlement", "Slots", "NextReplacementAt", "LastMutationAt");
        var entitlement = root.GetProperty("Entitlement"); Exact(entitlement, "Status", "DeviceLimit", "ExpiresAt");
        var status = Long(entitlement, "Status"); var limit = Long(entitlement, "DeviceLimit");
        if (status > 3 || limit is < 1 or > 5) { Bad(); }
        var slots = root.GetProperty("Slots"); if (slots.ValueKind != JsonValueKind.Array || slots.GetArrayLength() != 5) { Bad(); }
        var devices = new List<ServiceDeviceSlot>(); var ids = new HashSet<string>(); var keys = new HashSet<string>();
        // The count is checked before Add, so with a limit of 2 the third filled slot sees Count 2
        // and the reply is refused.
        foreach (var e in slots.EnumerateArray()) { Exact(e, "Used", "DeviceID", "PublicKey"); var used = Bool(e, "Used"); var id = String(e, "DeviceID", 0, 128); var key = String(e, "PublicKey", 0, 64); if (used && id.Length > 0 && key.Length > 0) { if (!Id.IsMatch(id) || !ValidKey(key) || ids.Count >= limit || !ids.Add(id) || !keys.Add(key)) { Bad(); } } else if (id.Length > 0 || key.Length > 0) { Bad(); } devices.Add(new ServiceDeviceSlot(used, id, key)); }
        return new ServiceDevices(Long(root, "Revision"), (int)status, (int)limit, GoTime(entitlement, "ExpiresAt"), devices, GoTime(root, "NextReplacementAt"), GoTime(root, "LastMutationAt"));
    }
    /// <summary>
    /// A timestamp equal to DateTimeOffset.MinValue is reported as null, the same as a JSON null.
    /// </summary>
    private static DateTimeOffset? GoTime(JsonElement e, string key) { var t = NullableTime(e, key); return t == DateTimeOffset.MinValue ? null : t; }
    /// <summary>
    /// A key is 64 lowercase hex characters that are not all zero.
    /// </summary>
    private static bool ValidKey(string key) => Key.IsMatch(key) && key.Any(c => c != '0');
    /// <summary>
    /// Throws invalid_request before any request is sent when the value is null or fails Id.
    /// </summary>
    private static void RequestId(string? value) { if (value is null || !Id.IsMatch(value)) { throw new ServiceException("invalid_request"); } }

    public async Task<ServiceDeviceReceipt> BindDeviceAsync(string token, string operationId, int slot, string deviceId, string publicKey, CancellationToken cancellation = default)
    {
        // The slot index 0 to 4 addresses one of the five slots that DevicesAsync reads.
        RequestId(operationId); RequestId(deviceId); if (slot is < 0 or > 4 || publicKey is null || !ValidKey(publicKey)) { throw new ServiceException("invalid_request"); }
        var body = JsonSerializer.SerializeToUtf8Bytes(new { operation_id = operationId, kind = "bind", slot, device_id = deviceId, public_key = publicKey });
        // The receipt must hold exactly Revision and a DeviceID matching Id; the body is zeroed
        // after the call whether it succeeds or throws.
        try { using var doc = await Call(HttpMethod.Post, "/v1/devices/commands", token, body, 200, cancellation).ConfigureAwait(false); var root = doc.RootElement; Exact(root, "Revision", "DeviceID"); var id = String(root, "DeviceID", 1, 128); if (!Id.IsMatch(id)) { Bad(); } return new ServiceDeviceReceipt(Long(root, "Revision"), id); }
        finally { CryptographicOperations.ZeroMemory(body); }
    }

    /// <summary>
    /// Both 200 and 202 are accepted, and each reply is read by Enrollment, whose status field
    /// decides whether a profile is present.
    /// </summary>
    public async Task<ServiceEnrollment> RequestEnrollmentAsync(string token, string operationId, string nodeId, string deviceId, CancellationToken cancellation = default)
    {
        RequestId(operationId); RequestId(nodeId); RequestId(deviceId);
        var body = JsonSerializer.SerializeToUtf8Bytes(new { operation_id = operationId, node_id = nodeId, device_id = deviceId });
        try { using var doc = await Call(HttpMethod.Post, "/v1/enrollments", token, body, 200, cancellation, 202).ConfigureAwait(false); return Enrollment(doc.RootElement); }
        finally { CryptographicOperations.ZeroMemory(body); }
    }

    /// <summary>
    /// The id is escaped, but Id allows no characters that need escaping, so the path still matches
    /// Call's final-URI check.
    /// </summary>
    public async Task<ServiceEnrollment> EnrollmentAsync(string token, string id, CancellationToken cancellation = default)
    {
        RequestId(id);
        using var doc = await Call(HttpMethod.Get, "/v1/enrollments/" + Uri.EscapeDataString(id), token, null, 200, cancellation).ConfigureAwait(false);
        return Enrollment(doc.RootElement);
    }

    /// <summary>
    /// The id and status are read before Exact because the status decides the required shape.
    /// Pending and revoked replies must hold exactly id and status. A ready reply must add a
    /// profile whose twelve fields are each checked.
    /// </summary>
    private static ServiceEnrollment Enrollment(JsonElement e)
    {
        var id = String(e, "id", 1, 128); var status = String(e, "status", 1, 16);
        if (!Id.IsMatch(id) || status is not ("pending" or "ready" or "revoked")) { Bad(); }
        if (status != "ready") { Exact(e, "id", "status"); return new ServiceEnrollment(id, status, null); }
        Exact(e, "id", "status", "profile");
        var p = e.GetProperty("profile");
        Exact(p, "protocol", "endpoint", "server_public_key", "device_public_key", "address", "dns", "allowed_ips", "ipv6", "mtu", "header_protection_key", "obfuscation", "expires_at");
        var protocol = String(p, "protocol", 1, 32); var endpoint = String(p, "endpoint", 1, 64); var serverKey = String(p, "server_public_key", 64, 64); var deviceKey = String(p, "device_public_key", 64, 64); var headerKey = String(p, "header_protection_key", 64, 64); var address = String(p, "address", 1, 18); var ipv6 = String(p, "ipv6", 1, 16);
        // The protocol, ipv6 and mtu must equal fixed values, all three keys must pass ValidKey,
        // and the address must be a private /32.
        if (protocol != "amneziawg31" || !ValidEndpoint(endpoint) || !ValidKey(serverKey) || !ValidKey(deviceKey) || !ValidKey(headerKey) || !PrivateAddress(address) || ipv6 != "block" || Long(p, "mtu") != 1372) { Bad(); }
        // One to three DNS entries are allowed, each a unicast IPv4 address as Unicast defines it.
        var dns = Strings(p, "dns", 1, 3); if (dns.Any(x => !Unicast(x))) { Bad(); }
        // Exactly one allowed-IPs entry, the IPv4 default route.
        var allowed = Strings(p, "allowed_ips", 1, 1); if (allowed[0] != "0.0.0.0/0") { Bad(); }
        var o = p.GetProperty("obfuscation"); Exact(o, "s1", "s2", "s3", "s4", "h1", "h2", "h3", "h4", "random_trailers", "jc", "jmin", "jmax", "content_padding_addition", "rekey_after_time", "rekey_timeout", "reject_after_time", "keepalive_timeout", "max_handshake_attempts", "disable_cookies");
        if (Long(o, "s1") != 16 || Long(o, "s2") != 16 || Long(o, "s3") != 16 || Long(o, "s4") != 16 || Long(o, "h1") != 1 || Long(o, "h2") != 2 || Long(o, "h3") != 3 || Long(o, "h4") != 4 || !Bool(o, "random_trailers") || Long(o, "jc") != 5 || Long(o, "jmin") != 10 || Long(o, "jmax") != 50 || String(o, "content_padding_addition", 1, 20) != "10-100" || String(o, "rekey_after_time", 1, 20) != "100-120" || String(o, "rekey_timeout", 1, 20) != "3-7" || String(o, "reject_after_time", 1, 20) != "150-180" || String(o, "keepalive_timeout", 1, 20) != "5-15" || String(o, "max_handshake_attempts", 1, 20) != "15-20" || Bool(o, "disable_cookies")) { Bad(); }
        return new ServiceEnrollment(id, status, new ServiceConnectionProfile(protocol, endpoint, serverKey, deviceKey, address, dns, allowed, ipv6, 1372, headerKey, Time(String(p, "expires_at", 20, 40))));
    }
    /// <summary>
    /// The array must hold min to max strings, each 1 to 64 characters with no control characters
    /// or DEL.
    /// </summary>
    private static List<string> Strings(JsonElement e, string key, int min, int max) { var a = e.GetProperty(key); if (a.ValueKind != JsonValueKind.Array || a.GetArrayLength() < min || a.GetArrayLength() > max) { Bad(); } var result = new List<string>(); foreach (var v in a.EnumerateArray()) { if (v.ValueKind != JsonValueKind.String) { Bad(); } var s = v.GetString()!; if (s.Length is < 1 or > 64 || s.Any(c => c < 32 || c == 127)) { Bad(); } result.Add(s); } return result; }
    /// <summary>
    /// Requires dotted IPv4 without leading zeros and a first octet from 1 to 223. 127/8 and
    /// 169.254/16 are excluded, but private ranges pass, unlike in ValidEndpoint.
    /// </summary>
    private static bool Unicast(string value) { var p = value.Split('.'); if (p.Length != 4 || p.Any(x => !Regex.IsMatch(x, @"^(0|[1-9][0-9]{0,2})$") || !int.TryParse(x, out int n) || n > 255)) { return false; } var v = p.Select(int.Parse).ToArray(); return v[0] is > 0 and < 224 && v[0] != 127 && !(v[0] == 169 && v[1] == 254); }
    /// <summary>
    /// The value must end in "/32", and the address must pass Unicast and lie in 10/8, 172.16/12 or
    /// 192.168/16; any other prefix length fails.
    /// </summary>
    private static bool PrivateAddress(string value) { if (!value.EndsWith("/32", StringComparison.Ordinal)) { return false; } var ip = value[..^3]; if (!Unicast(ip)) { return false; } var v = ip.Split('.').Select(int.Parse).ToArray(); return v[0] == 10 || (v[0] == 172 && v[1] is >= 16 and <= 31) || (v[0] == 192 && v[1] == 168); }

    /// <summary>
    /// Pattern for ids, generations and request ids: 1 to 128 ASCII letters, digits, underscores or
    /// hyphens.
    /// </summary>
    private static readonly Regex Id = new(@"^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Pattern for keys and device claims: exactly 64 lowercase hex characters.
    /// </summary>
    private static readonly Regex Key = new(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Error codes passed through from an error reply; any other code is reported as service_error.
    /// </summary>
    private static readonly HashSet<string> Errors = new() { "internal_error", "unauthorized", "forbidden", "not_found", "conflict", "device_limit_reached", "replacement_cooldown", "invalid_request", "request_cancelled", "rate_limited", "busy", "service_error", "local_access_only", "json_required", "provisioning_unavailable", "pairing_expired", "pairing_cancelled", "pairing_acknowledged", "device_claim_conflict", "trial_invalid", "trial_wrong_kind", "trial_requires_registration", "discount_requires_checkout", "vlook_unavailable" };
}
