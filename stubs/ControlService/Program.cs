// Stand-in for LanviTia's control and update service, for running the client here. Not the
// product's service: it speaks the same wire protocol over HTTPS on loopback, keeps its state in
// memory, and sells no subscription. Every account stays pending, a trial code is refused, a
// V-LOOK link never completes, and what lies behind approval answers forbidden.
//
// Settings (command line --Name value, or configuration): --urls (default https://127.0.0.1:8443),
// Certificate (PEM written at start, default out/localhost.crt), SigningKey (update-signing-key.pem),
// Nodes (nodes.json), Package (a folder with app/ and the install files; without it the update
// routes answer not_found), UpdateVersion (1.0.1), UpdateVersionCode (2). Relative defaults lie
// beside ControlService.csproj.
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var home = typeof(Account).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "StubDirectory")?.Value ?? AppContext.BaseDirectory;
string Setting(string name, string fallback) => config[name] is { Length: > 0 } value ? Path.GetFullPath(value) : Path.Combine(home, fallback);

// A fresh self-signed certificate for localhost and 127.0.0.1 each start, written out as PEM so
// that a client trusts it through SSL_CERT_FILE.
var certificatePath = Setting("Certificate", "out/localhost.crt");
var certificate = SelfSigned();
Directory.CreateDirectory(Path.GetDirectoryName(certificatePath)!);
File.WriteAllText(certificatePath, certificate.ExportCertificatePem() + "\n");
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
if (string.IsNullOrEmpty(config["urls"])) { builder.WebHost.UseUrls("https://127.0.0.1:8443"); }
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var nodes = JsonDocument.Parse(File.ReadAllBytes(Setting("Nodes", "nodes.json"))).RootElement.GetProperty("nodes").Clone();
var update = Update();

var json = new JsonSerializerOptions();
var gate = new object();
var accounts = new Dictionary<string, Account>(StringComparer.Ordinal);
var sessions = new Dictionary<string, (Account Account, DateTimeOffset Expires)>(StringComparer.Ordinal);

var app = builder.Build();
app.Use(async (context, next) => { context.Response.Headers.CacheControl = "no-store"; await next(); });

app.MapPost("/v1/auth/register", async (HttpRequest request) =>
{
    if (await Body(request) is not { } body) { return Error(415, "json_required"); }
    var email = Text(body, "email"); var password = Text(body, "password");
    if (!ValidEmail(email) || !ValidPassword(password)) { return Error(400, "invalid_request"); }
    // No trial is on offer here, so any registration that carries one is refused and creates nothing.
    if (body.TryGetProperty("trial_code", out _) || body.TryGetProperty("device_claim", out _)) { return Error(400, "trial_invalid"); }
    lock (gate)
    {
        var key = email!.ToLowerInvariant();
        if (accounts.ContainsKey(key)) { return Error(409, "conflict"); }
        var salt = RandomNumberGenerator.GetBytes(16);
        var account = new Account(Token(12), email, salt, Hash(password!, salt));
        accounts[key] = account;
        return Results.Json(AccountJson(account), json, statusCode: 201);
    }
});

app.MapPost("/v1/auth/login", async (HttpRequest request) =>
{
    if (await Body(request) is not { } body) { return Error(415, "json_required"); }
    var email = Text(body, "email"); var password = Text(body, "password");
    if (email is null || password is null) { return Error(400, "invalid_request"); }
    lock (gate)
    {
        if (!accounts.TryGetValue(email.ToLowerInvariant(), out var account) || !CryptographicOperations.FixedTimeEquals(Hash(password, account.Salt), account.PasswordHash)) { return Error(401, "unauthorized"); }
        var token = Token(32); var expires = DateTimeOffset.UtcNow.AddHours(12);
        sessions[token] = (account, expires);
        return Results.Json(new { token, expires_at = Time(expires), account = AccountJson(account) }, json);
    }
});

app.MapGet("/v1/me", (HttpRequest request) => SignedIn(request) is { } account ? Results.Json(AccountJson(account), json) : Error(401, "unauthorized"));

app.MapPost("/v1/auth/logout", (HttpRequest request) =>
{
    if (SignedIn(request) is null) { return Error(401, "unauthorized"); }
    lock (gate) { sessions.Remove(Bearer(request)!); }
    return Results.StatusCode(204);
});

app.MapGet("/v1/nodes", (HttpRequest request) => SignedIn(request) is null ? Error(401, "unauthorized") : Results.Json(new { nodes }, json));

// Devices, binding and enrollments lie behind approval, which no account here ever has.
IResult Approved(HttpRequest request) => SignedIn(request) is null ? Error(401, "unauthorized") : Error(403, "forbidden");
app.MapGet("/v1/devices", Approved);
app.MapPost("/v1/devices/commands", Approved);
app.MapPost("/v1/enrollments", Approved);
app.MapGet("/v1/enrollments/{id}", Approved);

app.MapGet("/v1/vlook", (HttpRequest request) => VLook(request, null));
app.MapPost("/v1/vlook/{action}", async (HttpRequest request, string action) =>
{
    if (action is not ("begin" or "poll" or "check" or "unlink")) { return Error(404, "not_found"); }
    if (SignedIn(request) is null) { return Error(401, "unauthorized"); }
    if (await Body(request) is not { } body) { return Error(415, "json_required"); }
    if (body.ValueKind != JsonValueKind.Object) { return Error(400, "invalid_request"); }
    return VLook(request, action, Text(body, "generation"));
});

app.MapGet("/v1/app-updates/windows", () => update is null ? Error(404, "not_found") : Results.Json(update.Value.Envelope, json));
app.MapGet("/downloads/{name}", (string name) => update is { } u && name == u.FileName ? Results.Bytes(u.Package, "application/zip") : Error(404, "not_found"));
app.MapFallback(() => Error(404, "not_found"));

Console.WriteLine($"Stand-in of the control and update service. Certificate: {certificatePath}");
Console.WriteLine(update is { } offered ? $"Offering update {offered.FileName} ({offered.Package.Length} bytes)" : "No Package folder given: the update routes answer not_found.");
app.Run();

// V-LOOK: begin opens a pending link whose code only that reply carries; poll and check report
// pending until the expiry, then expired; unlink of the current generation goes back to unlinked.
// Nothing here completes a link.
IResult VLook(HttpRequest request, string? action, string? generation = null)
{
    if (SignedIn(request) is not { } account) { return Error(401, "unauthorized"); }
    lock (gate)
    {
        var now = DateTimeOffset.UtcNow; var code = "";
        if (account.LinkState == "pending" && now >= account.LinkExpires) { account.LinkState = "expired"; }
        if (action == "begin")
        {
            account.LinkState = "pending"; account.Generation = Token(16); account.LinkExpires = now.AddMinutes(10);
            code = new string(RandomNumberGenerator.GetItems("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".AsSpan(), 8));
        }
        else if (action == "unlink")
        {
            if (generation is null || generation.Length == 0) { return Error(400, "invalid_request"); }
            if (account.LinkState == "unlinked" || generation != account.Generation) { return Error(409, "conflict"); }
            account.LinkState = "unlinked"; account.Generation = ""; account.LinkExpires = null;
        }
        return Results.Json(new { state = account.LinkState, username = "", generation = account.Generation, code, expires_at = account.LinkExpires is { } e ? Time(e) : null, eligible = (bool?)null, price_minor = 9900, devices = 1, days = 30, currency = "RUB" }, json);
    }
}

Account? SignedIn(HttpRequest request)
{
    lock (gate)
    {
        if (Bearer(request) is not { } token || !sessions.TryGetValue(token, out var session)) { return null; }
        if (DateTimeOffset.UtcNow >= session.Expires) { sessions.Remove(token); return null; }
        return session.Account;
    }
}

// The manifest is signed once at start with the stand-in's key (ECDSA P-256, SHA-256, DER); the
// package is zipped from the Package folder as given.
(object Envelope, string FileName, byte[] Package)? Update()
{
    if (config["Package"] is not { Length: > 0 } folder) { return null; }
    folder = Path.GetFullPath(folder);
    var version = config["UpdateVersion"] ?? "1.0.1"; var code = int.Parse(config["UpdateVersionCode"] ?? "2");
    using var buffer = new MemoryStream();
    using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
    {
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            using var entry = zip.CreateEntry(Path.GetRelativePath(folder, file).Replace('\\', '/')).Open();
            using var source = File.OpenRead(file); source.CopyTo(entry);
        }
    }
    var package = buffer.ToArray(); var fileName = $"LanviTia-Windows-{version}-preview-x64.zip";
    var payload = JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, product = "lanvitia-windows", channel = "preview", architecture = "x64", version, version_code = code, min_os_build = 19041, download_path = "/downloads/" + fileName, size_bytes = package.LongLength, sha256 = Convert.ToHexStringLower(SHA256.HashData(package)), release_notes = $"Stand-in package {version}, zipped from {Path.GetFileName(folder)} when the stand-in started." });
    using var key = ECDsa.Create(); key.ImportFromPem(File.ReadAllText(Setting("SigningKey", "update-signing-key.pem")));
    var signature = key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    return (new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }, fileName, package);
}

static X509Certificate2 SelfSigned()
{
    var request = new CertificateRequest("CN=localhost", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder(); names.AddDnsName("localhost"); names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    var now = DateTimeOffset.UtcNow;
    return request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(30));
}

// The body must be a JSON object sent as application/json: null when it is not JSON at all
// (json_required), an undefined element when it does not parse (ValueKind check below).
static async Task<JsonElement?> Body(HttpRequest request)
{
    if (request.ContentType is not { } type || !type.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) { return null; }
    if (request.ContentLength > 16384) { return default(JsonElement); }
    try { using var document = await JsonDocument.ParseAsync(request.Body); return document.RootElement.Clone(); }
    catch (JsonException) { return default(JsonElement); }
}

static string? Text(JsonElement body, string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
static bool ValidEmail(string? email) => email is { Length: >= 3 and <= 254 } && email.IndexOf('@') > 0 && email.IndexOf('@') < email.Length - 1 && !email.Any(char.IsControl) && email == email.Trim();
static bool ValidPassword(string? password) { try { return password is not null && new UTF8Encoding(false, true).GetByteCount(password) is >= 8 and <= 256; } catch (EncoderFallbackException) { return false; } }
static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100_000, HashAlgorithmName.SHA256, 32);
static string Token(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
static string? Bearer(HttpRequest request) => request.Headers.Authorization.ToString() is { } value && value.StartsWith("Bearer ", StringComparison.Ordinal) ? value[7..] : null;
static string Time(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);
static object AccountJson(Account a) => new { id = a.Id, email = a.Email, admin = false, status = a.Status, device_limit = 1, expires_at = (string?)null };

// Stand-in for LanviTia's control and update service: one account. Status is pending for good;
// nothing here sets another.
sealed class Account(string id, string email, byte[] salt, byte[] passwordHash)
{
    public string Id { get; } = id; public string Email { get; } = email; public byte[] Salt { get; } = salt; public byte[] PasswordHash { get; } = passwordHash;
    public string Status => "pending";
    public string LinkState { get; set; } = "unlinked"; public string Generation { get; set; } = ""; public DateTimeOffset? LinkExpires { get; set; }
}
