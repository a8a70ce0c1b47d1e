/*
 * Exercises the licence service against a per-test SQLite database in a temp folder and an ECDSA
 * P-256 key the test generates. Two token formats are covered. ixdabex1 tokens are signed with
 * LicenseTokenCodec. urn1 tokens carry a base64 JSON answer and a base64 signature packed by
 * JalvitixLicensing.Pack. Network calls go through the Reply handler, so Server can sign answers
 * that echo or deliberately change the request's key, email and nonce. Each test instance gets its
 * own directory, which Dispose deletes only after clearing SQLite's connection pools.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Licensing;

namespace IXDABEX.DriverAI.Tests.Licensing;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own directory and
    /// database.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ixdabex-lic-").FullName;
    private readonly IxdabexDatabase _db;
    // The test's own signing key: the product carries no private key and no licensing-public.pem.
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow;
    /// <summary>
    /// Device hash handed to Evaluate; a token signed for any other value must come back
    /// WrongDevice.
    /// </summary>
    private const string Device = "0f1e2d3c4b5a69788796a5b4c3d2e1f00f1e2d3c4b5a69788796a5b4c3d2e1f0";

    public LicensingTests()
    {
        _db = IxdabexDatabase.ForFile(Path.Combine(_dir, "t.db"));
        _db.Migrate();
    }

    public void Dispose()
    {
        _key.Dispose();
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before the directory is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Every service trusts the test key for ixdabex1 tokens. Without productJalvitixKey it also
    /// gets the test key and a test URL for urn1 answers; with it the shorter constructor is used
    /// and the product's own urn1 key stays in place. The clock is frozen at _now, and by default
    /// every HTTP call answers 503.
    /// </summary>
    private LicenseService Service(HttpMessageHandler? handler = null, string? publicPem = null, bool productJalvitixKey = false)
    {
        var pem = _key.ExportSubjectPublicKeyInfoPem();
        var http = new HttpClient(handler ?? new Reply(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)));
        return productJalvitixKey
            ? new LicenseService(_db, publicPem ?? pem, http, () => "", () => _now)
            : new LicenseService(_db, publicPem ?? pem, http, () => "", () => _now, pem, "https://licencias.test");
    }

    /// <summary>
    /// Signs a payload issued ten days before _now and expiring expiresInDays after it, Pro by
    /// default; each parameter lets a case break exactly one property.
    /// </summary>
    private string Token(string device = Device, double expiresInDays = 300, ECDsa? key = null, PlanCode plan = PlanCode.Pro)
        => LicenseTokenCodec.Sign(new LicensePayload
        {
            LicenseId = "lic-1", Plan = plan, DeviceHash = device,
            IssuedAt = _now.AddDays(-10), ExpiresAt = _now.AddDays(expiresInDays),
        }, key ?? _key);

    [Theory]
    [InlineData("active", LicenseState.Active)]
    [InlineData("wrong-device", LicenseState.WrongDevice)]
    [InlineData("expired", LicenseState.Expired)]
    [InlineData("offline-grace-passed", LicenseState.OfflineGraceExceeded)]
    [InlineData("never-validated", LicenseState.OfflineGraceExceeded)]
    [InlineData("bad-signature", LicenseState.InvalidSignature)]
    [InlineData("malformed", LicenseState.InvalidSignature)]
    [InlineData("no-token", LicenseState.Free)]
    public void Evaluate_signed_tokens(string rule, LicenseState expected)
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The default last online validation is one day ago.
        DateTimeOffset? validated = _now.AddDays(-1);
        var token = rule switch
        {
            "wrong-device" => Token(device: new string('1', 64)),
            "expired" => Token(expiresInDays: -1),
            "bad-signature" => Token(key: other),
            "malformed" => "ixdabex1.abc",
            "no-token" => null,
            _ => Token(),
        };
        // A validation 15 days old counts as past the grace period, and no validation date at all
        // is treated the same way.
        if (rule == "offline-grace-passed") validated = _now.AddDays(-15);
        if (rule == "never-validated") validated = null;

        var s = Service().Evaluate(token, validated, Device);
        Assert.Equal(expected, s.State);
        // Only the Active state grants Pro, MultiUpdate and the PRO display name; every other
        // state falls back to Free, which still has BasicScan.
        var active = expected == LicenseState.Active;
        Assert.Equal(active ? PlanCode.Pro : PlanCode.Free, s.Plan.Code);
        Assert.Equal(active, s.Has(Feature.MultiUpdate));
        Assert.True(s.Has(Feature.BasicScan));
        Assert.Equal(active ? "IXDABEX DRIVER PRO" : "IXDABEX DRIVER FREE", s.DisplayName);
    }

    [Fact]
    public void Licence_checks_stay_in_force_without_the_matching_public_keys()
    {
        // No ixdabex1. key configured (the product ships none): a well-signed token is still refused.
        Assert.Equal(LicenseState.InvalidSignature, Service(publicPem: "").Evaluate(Token(), _now, Device).State);
        // The product's own urn1. key does not accept a token signed by anyone else.
        Assert.Equal(LicenseState.InvalidSignature, Service(productJalvitixKey: true).Evaluate(Urn1(), _now, Device).State);
    }

    [Fact]
    public void ActivateToken_stores_only_an_active_licence_and_GetCurrent_reads_it_back()
    {
        // ActivateToken checks against LicenseService.DeviceHash(), not the Device constant, so a
        // token for Device is refused as WrongDevice and nothing is stored.
        var svc = Service();
        Assert.Equal(LicenseState.Free, svc.GetCurrent().State);
        Assert.Equal(LicenseState.WrongDevice, svc.ActivateToken(Token()).State);
        Assert.Equal(LicenseState.Free, svc.GetCurrent().State);

        // Surrounding spaces and the trailing newline are trimmed before verification. The Family
        // plan grants MultiPc and Reports together but not TechnicianTools.
        var s = svc.ActivateToken("  " + Token(device: LicenseService.DeviceHash(), plan: PlanCode.Family) + "\n");
        Assert.Equal(LicenseState.Active, s.State);
        var current = svc.GetCurrent();
        Assert.Equal(LicenseState.Active, current.State);
        Assert.True(current.Has(Feature.MultiPc | Feature.Reports));
        Assert.False(current.Has(Feature.TechnicianTools));
    }

    /// <summary>
    /// Builds a urn1 token the way the server answers. The device value travels in the email field,
    /// and ts is Unix milliseconds tsDaysAgo days before _now. The default expiry is far in the
    /// future.
    /// </summary>
    private string Urn1(string device = Device, string expires = "2099-12-31", double tsDaysAgo = 1, string program = "urudriver",
        bool ok = true, string nonce = "n", string key = "PRO-ABCD-EFGH-1234", ECDsa? signer = null)
    {
        var (t, s) = Signed(new JsonObject
        {
            ["ok"] = ok, ["plan"] = "IXDABEX DRIVER PRO", ["expires"] = expires, ["program"] = program, ["key"] = key,
            ["email"] = device, ["nonce"] = nonce, ["act"] = "verify", ["ts"] = _now.AddDays(-tsDaysAgo).ToUnixTimeMilliseconds(),
        }, signer);
        return JalvitixLicensing.Pack(t, s);
    }

    /// <summary>
    /// Signs the exact UTF-8 bytes of the JSON text with ECDSA over SHA-256, and returns the bytes
    /// and the signature as base64.
    /// </summary>
    private (string Token, string Sig) Signed(JsonObject answer, ECDsa? signer = null)
    {
        var raw = Encoding.UTF8.GetBytes(answer.ToJsonString());
        return (Convert.ToBase64String(raw), Convert.ToBase64String((signer ?? _key).SignData(raw, HashAlgorithmName.SHA256)));
    }

    [Theory]
    [InlineData("active", LicenseState.Active)]
    [InlineData("one-time-purchase", LicenseState.Active)]
    [InlineData("recently-validated-locally", LicenseState.Active)]
    [InlineData("expired", LicenseState.Expired)]
    [InlineData("offline-grace-passed", LicenseState.OfflineGraceExceeded)]
    [InlineData("wrong-device", LicenseState.WrongDevice)]
    [InlineData("other-program", LicenseState.InvalidSignature)]
    [InlineData("not-ok", LicenseState.InvalidSignature)]
    [InlineData("bad-signature", LicenseState.InvalidSignature)]
    [InlineData("bad-envelope", LicenseState.InvalidSignature)]
    public void Evaluate_urn1_tokens(string rule, LicenseState expected)
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // With no local validation, freshness rests on the signed ts alone: one day old passes and
        // 15 days old exceeds grace. A ts 20 days old passes only because a local validation from
        // one day ago is supplied below.
        DateTimeOffset? validated = null;
        // An empty expires value is a one-time purchase with no expiry date. A wrong program
        // field, ok=false and an unparsable envelope are all reported as InvalidSignature rather
        // than as separate states.
        var token = rule switch
        {
            "one-time-purchase" => Urn1(expires: ""),
            "recently-validated-locally" => Urn1(tsDaysAgo: 20),
            "expired" => Urn1(expires: _now.AddDays(-2).ToString("yyyy-MM-dd")),
            "offline-grace-passed" => Urn1(tsDaysAgo: 15),
            "wrong-device" => Urn1(device: new string('2', 64)),
            "other-program" => Urn1(program: "otherapp"),
            "not-ok" => Urn1(ok: false),
            "bad-signature" => Urn1(signer: other),
            "bad-envelope" => "urn1.abc.def.ghi",
            _ => Urn1(),
        };
        if (rule == "recently-validated-locally") validated = _now.AddDays(-1);

        var s = Service().Evaluate(token, validated, Device);
        Assert.Equal(expected, s.State);
        Assert.Equal(expected == LicenseState.Active ? PlanCode.Pro : PlanCode.Free, s.Plan.Code);
        if (rule == "one-time-purchase") Assert.Null(s.ExpiresAt);
    }

    /// <summary>Licence server on the test's own handler: signs an answer that echoes the request.</summary>
    private Reply Server(bool ok = true, bool echoNonce = true, HttpStatusCode status = HttpStatusCode.OK) => new(req =>
    {
        // A non-OK status comes back with no body, which exercises the HTTP error messages.
        if (status != HttpStatusCode.OK) return new HttpResponseMessage(status);
        // Key, email and nonce are copied from the request so the client's matching checks pass,
        // unless echoNonce swaps the nonce. act is the last URL path segment, and error is set
        // only on a refusal.
        var body = JsonNode.Parse(req.Content!.ReadAsStringAsync().Result)!;
        var (t, s) = Signed(new JsonObject
        {
            ["ok"] = ok, ["plan"] = "Family", ["expires"] = "2099-12-31", ["program"] = "urudriver",
            ["key"] = (string?)body["key"], ["email"] = (string?)body["email"],
            ["nonce"] = echoNonce ? (string?)body["nonce"] : "replayed", ["act"] = req.RequestUri!.Segments[^1],
            ["ts"] = _now.ToUnixTimeMilliseconds(), ["error"] = ok ? null : "Licencia reembolsada.",
        });
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new { token = t, sig = s }) };
    });

    [Fact]
    public async Task Redeem_then_refresh_follows_the_signed_server_answer()
    {
        // The key is sent in lower case with spaces, so redemption trims it first; the Family plan
        // comes from the signed answer's plan field.
        var s = await Service(Server()).ActivateJalvitixAsync(" pro-abcd-efgh-1234 ", CancellationToken.None);
        Assert.Equal(LicenseState.Active, s.State);
        Assert.Equal(PlanCode.Family, s.Plan.Code);

        // A replayed answer (another nonce) is ignored and the cached licence stands.
        Assert.Equal(LicenseState.Active, (await Service(Server(echoNonce: false)).RefreshAsync(CancellationToken.None, force: true)).State);
        // Within 12 h no request is made at all, even to a server that would refuse.
        Assert.Equal(LicenseState.Active, (await Service(Server(ok: false)).RefreshAsync(CancellationToken.None)).State);
        // A verified refusal drops the stored licence back to Free.
        var refused = await Service(Server(ok: false)).RefreshAsync(CancellationToken.None, force: true);
        // Every Service() call shares one database, so the refusal saved here is what a fresh
        // service's GetCurrent reads.
        Assert.Equal(LicenseState.Free, refused.State);
        Assert.StartsWith("Licencia reembolsada.", refused.Message);
        Assert.Equal(LicenseState.Free, Service().GetCurrent().State);
    }

    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, true, "Demasiados intentos")]
    [InlineData(HttpStatusCode.Forbidden, true, "rechazó la solicitud (403)")]
    [InlineData(HttpStatusCode.OK, false, "no superó la verificación")]
    public async Task Redeem_failures_leave_the_free_plan(HttpStatusCode status, bool echoNonce, string message)
    {
        // 429 and 403 each get their own message. An OK answer whose nonce does not match the
        // request fails verification. None of the three stores a licence.
        var s = await Service(Server(echoNonce: echoNonce, status: status)).ActivateJalvitixAsync("PRO-ABCD-EFGH-1234", CancellationToken.None);
        Assert.Equal(LicenseState.Free, s.State);
        Assert.Contains(message, s.Message);
        Assert.Equal(LicenseState.Free, Service().GetCurrent().State);
    }

    [Theory]
    [InlineData("IXDABEX DRIVER TECHNICIAN FAMILY", PlanCode.Technician)]
    [InlineData("Plan Familiar", PlanCode.Family)]
    [InlineData("", PlanCode.Pro)]
    public void Catalog_plan_names_map_to_paid_plans(string name, PlanCode code) => Assert.Equal(code, JalvitixLicensing.MapPlan(name));

    [Fact]
    public void Keys_expiry_dates_and_cheapest_plans()
    {
        // Keys are accepted in any case with surrounding spaces, but three dash-separated groups
        // are too few.
        Assert.True(JalvitixLicensing.LooksLikeKey(" pro-abcd-efgh-1234 "));
        Assert.False(JalvitixLicensing.LooksLikeKey("PRO-ABCD-EFGH"));
        // A yyyy-MM-dd expiry is read as the last second of that day in UTC; any other format
        // gives null.
        Assert.Equal(new DateTimeOffset(2025, 3, 1, 23, 59, 59, TimeSpan.Zero), JalvitixLicensing.ParseExpires("2025-03-01"));
        Assert.Null(JalvitixLicensing.ParseExpires("01/03/2025"));
        // An envelope with too few dot-separated parts unpacks to null.
        Assert.Null(JalvitixLicensing.Unpack("urn1.only-one-part"));
        // CheapestWith returns the lowest plan holding the feature: Free for BasicScan, Family for
        // MultiPc, Technician for TechnicianTools.
        Assert.Equal(PlanCode.Free, Plans.CheapestWith(Feature.BasicScan).Code);
        Assert.Equal(PlanCode.Family, Plans.CheapestWith(Feature.MultiPc).Code);
        Assert.Equal(PlanCode.Technician, Plans.CheapestWith(Feature.TechnicianTools).Code);
    }

    /// <summary>
    /// Answers each request synchronously through the supplied function, so no request leaves the
    /// process.
    /// </summary>
    private sealed class Reply(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(respond(request));
    }

    [Fact]
    public void Desktop_feature_names_follow_the_plans()
    {
        // Statuses built directly, with no token, show that Has reads the plan's features: Pro has
        // AdvancedDiagnostics and Free lacks it, and GamingAi first appears at Pro.
        var free = new LicenseStatus(LicenseState.Free, Plans.Get(PlanCode.Free), null, "");
        var pro = new LicenseStatus(LicenseState.Active, Plans.Get(PlanCode.Pro), null, "");
        Assert.False(free.Has(Feature.AdvancedDiagnostics));
        Assert.True(pro.Has(Feature.AdvancedDiagnostics));
        Assert.False(pro.Has(Feature.TechnicianTools));
        Assert.Equal("PRO", Plans.CheapestWith(Feature.GamingAi).Name.Replace("IXDABEX DRIVER ", ""));
    }
}
