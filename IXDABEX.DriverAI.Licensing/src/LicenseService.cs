/*
 * Keeps one license token in the Licenses table and turns it into a LicenseStatus offline, using
 * an ECDSA public key, this machine's device hash and an injectable clock. It uses the network
 * only to activate, refresh or deactivate a license. Tokens come in two formats. "ixdabex1."
 * tokens are verified by LicenseTokenCodec with the constructor's key. "urn1." envelopes from the
 * sales server are decoded by JalvitixLicensing with a second key. Each activation and refresh
 * path sends the token through Evaluate and stores it only when the result is Active, and
 * GetCurrent re-evaluates whatever LoadStored returns.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using IXDABEX.DriverAI.Core.Data;

namespace IXDABEX.DriverAI.Licensing;

/// <summary>
/// Estado de licencia local (100% offline una vez activada). La red se usa solo para
/// activar y, opcionalmente, para revalidar al abrir la aplicación.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Each database method opens and disposes its own connection from this object, so no
    /// connection is held between calls.
    /// </summary>
    private readonly IxdabexDatabase _db;
    // Clave pública de licencias (tokens ixdabex1.).
    private readonly ECDsa? _publicKey;
    private readonly HttpClient _http;
    /// <summary>
    /// Stored as a function and read on each call, so a changed backend URL takes effect without
    /// rebuilding the service.
    /// </summary>
    private readonly Func<string> _backend;
    /// <summary>
    /// Every expiry, grace and freshness check reads time through this, so tests can pin the clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Null when the PEM argument is blank; urn1. tokens then evaluate as InvalidSignature and
    /// RefreshAsync makes no server call.
    /// </summary>
    private readonly ECDsa? _jalvitixKey;
    private readonly string _jalvitixBase;

    /// <summary>
    /// ImportFromPem throws on a malformed PEM, so a bad key fails here at construction rather than
    /// at the first evaluation.
    /// </summary>
    public LicenseService(IxdabexDatabase db, string publicKeyPem, HttpClient http, Func<string> backendUrl,
        Func<DateTimeOffset>? now = null,
        // Clave pública de licencias del servidor de ventas (respuestas firmadas).
        string jalvitixPublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqLj5Pi4pg6WpGZ2FIgUwlPc4x+1E\nlCOPnfByx6TrsQH5rahrz9x32UEAEcLghFHcECcV0/KxD6+OOvcPAycCUw==\n-----END PUBLIC KEY-----",
        string jalvitixBaseUrl = "https://licencias.example")
    {
        _db = db;
        _http = http;
        _backend = backendUrl;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _jalvitixBase = jalvitixBaseUrl;
        if (!string.IsNullOrWhiteSpace(publicKeyPem))
        {
            _publicKey = ECDsa.Create();
            _publicKey.ImportFromPem(publicKeyPem.AsSpan());
        }
        if (!string.IsNullOrWhiteSpace(jalvitixPublicKeyPem))
        {
            _jalvitixKey = ECDsa.Create();
            _jalvitixKey.ImportFromPem(jalvitixPublicKeyPem.AsSpan());
        }
    }

    /// <summary>Identificador estable del equipo, anónimo e irreversible (hash).</summary>
    public static string DeviceHash()
    {
        // Fallback when not on Windows or the registry value is missing: then only the processor
        // count is hashed.
        string machine = Environment.ProcessorCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (OperatingSystem.IsWindows())
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machine = key?.GetValue("MachineGuid") as string ?? machine;
        }
        // The fixed prefix is hashed with the machine value; the result is 64 lowercase hex
        // characters and is the same for the same input on every call.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("IXDABEX-DEVICE-v1|" + machine)));
    }

    /// <summary>Evalúa el token guardado y la fecha de la última validación.</summary>
    public LicenseStatus Evaluate(string? token, DateTimeOffset? lastValidated, string deviceHash)
    {
        // Every non-Active result carries the Free plan, so callers can read status.Plan without
        // checking the state first.
        var free = Plans.Get(PlanCode.Free);
        if (string.IsNullOrWhiteSpace(token))
            return new LicenseStatus(LicenseState.Free, free, null, "Sin licencia: plan IXDABEX DRIVER FREE.");
        // urn1. tokens are routed before the public key check, so they still evaluate when no
        // ixdabex1. key is configured.
        if (token.StartsWith("urn1.", StringComparison.Ordinal)) return EvaluateJalvitix(token, lastValidated, deviceHash);
        if (_publicKey is null)
            return new LicenseStatus(LicenseState.InvalidSignature, free, null, "No hay clave pública de licencias configurada en esta compilación.");

        var (payload, err) = LicenseTokenCodec.Verify(token, _publicKey);
        if (payload is null)
            return new LicenseStatus(LicenseState.InvalidSignature, free, null, err ?? "Licencia no válida.");

        if (!string.Equals(payload.DeviceHash, deviceHash, StringComparison.OrdinalIgnoreCase))
            return new LicenseStatus(LicenseState.WrongDevice, free, payload.ExpiresAt, "La licencia pertenece a otro equipo.");

        // One clock reading serves both the expiry and the grace checks. Example: with
        // OfflineGraceDays 30 and a last validation 31 days ago, the result is
        // OfflineGraceExceeded even though the license has not expired; a null lastValidated
        // always fails the grace check.
        var now = _now();
        // The comparison is strict, so at exactly ExpiresAt the license still counts as valid.
        if (now > payload.ExpiresAt)
            return new LicenseStatus(LicenseState.Expired, free, payload.ExpiresAt,
                $"Licencia vencida el {payload.ExpiresAt.LocalDateTime:d}. Las funciones de recuperación siguen disponibles.");

        // Gracia offline: si hace más de N días que no se valida, exigir reconexión.
        if (lastValidated is null || (now - lastValidated.Value) > TimeSpan.FromDays(payload.OfflineGraceDays))
            return new LicenseStatus(LicenseState.OfflineGraceExceeded, free, payload.ExpiresAt,
                $"Conéctate a Internet para revalidar la licencia (período offline de {payload.OfflineGraceDays} días superado).");

        return new LicenseStatus(LicenseState.Active, Plans.Get(payload.Plan), payload.ExpiresAt,
            $"Activa hasta {payload.ExpiresAt.LocalDateTime:d}.");
    }

    /// <summary>
    /// Purely local: reads the stored row and evaluates it against this machine's hash, with no
    /// network call.
    /// </summary>
    public LicenseStatus GetCurrent()
    {
        var (token, validated) = LoadStored();
        return Evaluate(token, validated, DeviceHash());
    }

    /// <summary>Activa una licencia contra el backend de licencias y la guarda.</summary>
    public async Task<LicenseStatus> ActivateAsync(string licenseKey, CancellationToken ct)
    {
        // The backend must be an absolute HTTPS URI; otherwise Free is returned before any request
        // is sent.
        var uri = _backend();
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var abs) || abs.Scheme != Uri.UriSchemeHttps)
            return new LicenseStatus(LicenseState.Free, Plans.Get(PlanCode.Free), null, "Backend de licencias no configurado.");

        // The rooted relative path replaces any path in the backend URI, so only its scheme, host
        // and port are used.
        using var resp = await _http.PostAsJsonAsync(new Uri(abs, "/api/v1/licenses/activate"),
            new { licenseKey, deviceHash = DeviceHash() }, ct).ConfigureAwait(false);
        // A rejection returns Free but leaves any already stored license untouched.
        if (!resp.IsSuccessStatusCode)
            return new LicenseStatus(LicenseState.Free, Plans.Get(PlanCode.Free), null,
                $"Activación rechazada ({(int)resp.StatusCode}).");

        var body = await resp.Content.ReadFromJsonAsync<ActivationResponse>(ct).ConfigureAwait(false);
        if (body?.Token is null)
            return new LicenseStatus(LicenseState.Free, Plans.Get(PlanCode.Free), null, "Respuesta de activación no válida.");

        // Passing now as the last validation makes a fresh token pass the grace check; its
        // signature, device and expiry are still checked.
        var status = Evaluate(body.Token, _now(), DeviceHash());
        // Only an Active result is stored, so a rejected token never overwrites a working one.
        if (status.State == LicenseState.Active) Store(body.Token, status);
        return status;
    }

    /// <summary>
    /// Offline activation of a pasted token. Trimming removes surrounding whitespace from
    /// copy-paste, and the same Evaluate-then-store rule applies.
    /// </summary>
    public LicenseStatus ActivateToken(string token)
    {
        token = token.Trim();
        var status = Evaluate(token, _now(), DeviceHash());
        if (status.State == LicenseState.Active) Store(token, status);
        return status;
    }

    /// <summary>Licencia ligada a este equipo dentro de un token urn1.</summary>
    private LicenseStatus EvaluateJalvitix(string stored, DateTimeOffset? lastValidated, string deviceHash)
    {
        var free = Plans.Get(PlanCode.Free);
        // Unpack splits the stored envelope into token and signature, and Decode checks the
        // signature; any step yielding null gives InvalidSignature.
        if (_jalvitixKey is null || JalvitixLicensing.Unpack(stored) is not { } packed
            || JalvitixLicensing.Decode(packed.Item1, packed.Item2, _jalvitixKey) is not { } a)
            return new LicenseStatus(LicenseState.InvalidSignature, free, null, "Licencia de Jalvitix no válida.");
        if (!a.Ok || a.Program != "urudriver")
            return new LicenseStatus(LicenseState.InvalidSignature, free, null, a.Error ?? "Licencia de Jalvitix no válida.");
        // The Email field carries the device hash, matching the email value sent by
        // CallJalvitixAsync.
        if (!string.Equals(a.Email, deviceHash, StringComparison.OrdinalIgnoreCase))
            return new LicenseStatus(LicenseState.WrongDevice, free, null, "La licencia pertenece a otro equipo.");

        var plan = Plans.Get(JalvitixLicensing.MapPlan(a.Plan));
        // A null expiry skips the expiry check and is reported as a license with no expiry date.
        var exp = JalvitixLicensing.ParseExpires(a.Expires);
        var now = _now();
        if (exp is { } until && now > until)
            return new LicenseStatus(LicenseState.Expired, free, until,
                $"Licencia vencida el {until.LocalDateTime:d}. Las funciones de recuperación siguen disponibles.");

        // Tolerancia offline de 14 días desde la última respuesta de verificación.
        var last = DateTimeOffset.FromUnixTimeMilliseconds(a.Ts);
        // Grace runs from the later of the server timestamp Ts and the stored validation time.
        // Example: Ts 20 days ago and last validation 3 days ago gives 3 days elapsed, so the
        // license is still Active.
        if (lastValidated is { } validated && validated > last) last = validated;
        // Unlike ixdabex1. tokens, the grace length here is fixed at 14 days rather than read from
        // the payload.
        if (now - last > TimeSpan.FromDays(14))
            return new LicenseStatus(LicenseState.OfflineGraceExceeded, free, exp,
                $"Conéctate a Internet para revalidar la licencia con licencias.example (período offline de {14} días superado).");

        return new LicenseStatus(LicenseState.Active, plan, exp,
            exp is { } d ? $"Licencia de licencias.example · activa hasta {d.LocalDateTime:d}." : "Licencia de licencias.example · pago único, sin vencimiento.");
    }

    /// <summary>
    /// Consulta al servidor de ventas con un nonce propio y verifica la respuesta firmada.
    /// </summary>
    private async Task<(JalvitixLicensing.Answer? Ok, string? Token, string? Error)>
        CallJalvitixAsync(string action, string key, CancellationToken ct)
    {
        // Returns null Answer with an error on transport or verification failure; a verified
        // Answer with Ok false comes back with its server error.
        if (_jalvitixKey is null)
            return (null, null, "Esta compilación no tiene la clave pública de licencias.example.");

        // 16 random bytes give 32 hex characters, fresh for every call; the server must echo the
        // nonce back, which ties the answer to this request.
        var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var email = DeviceHash();
        // The base is parsed on each call, and the rooted path replaces any path it has.
        var uri = new Uri(new Uri(_jalvitixBase), "/api/v1/licenses/" + action);

        using var response = await _http.PostAsJsonAsync(uri,
            new { program = "urudriver", key, email, nonce }, ct).ConfigureAwait(false);
        // A 429 gets its own message before the general non-success check.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            return (null, null, "Demasiados intentos. Espera un minuto y vuelve a probar.");
        if (!response.IsSuccessStatusCode)
            return (null, null, $"licencias.example rechazó la solicitud ({(int)response.StatusCode}).");

        var body = await response.Content.ReadFromJsonAsync<JalvitixResponse>(ct).ConfigureAwait(false);
        if (body?.Token is null || body.Sig is null)
            return (null, null, "Respuesta de licencias.example no válida.");

        // La respuesta solo vale si es nuestra (nonce) y viene dentro de 15 min.
        var a = JalvitixLicensing.Decode(body.Token, body.Sig, _jalvitixKey);
        // The answer must echo the nonce, program, key and device hash, and its timestamp must be
        // within 15 minutes of the local clock either way. Example: a Ts 20 minutes ahead of local
        // time is rejected, which is why the message points at the system clock.
        if (a is null || a.Nonce != nonce || a.Program != "urudriver"
            || !string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)
            || Math.Abs((_now() - DateTimeOffset.FromUnixTimeMilliseconds(a.Ts)).TotalMinutes) > 15)
            return (null, null, "La respuesta de licencias.example no superó la verificación de seguridad. Revisa la fecha y hora de Windows.");

        // Pack joins the signed token and signature into the single string that Store saves and
        // EvaluateJalvitix later unpacks.
        return (a, JalvitixLicensing.Pack(body.Token, body.Sig), a.Ok ? null : (a.Error ?? "La clave no es válida."));
    }

    /// <summary>
    /// Normalizes the key and sends it with the "redeem" action; the result is stored only after
    /// Evaluate accepts the packed envelope.
    /// </summary>
    public async Task<LicenseStatus> ActivateJalvitixAsync(string licenseKey, CancellationToken ct)
    {
        var free = Plans.Get(PlanCode.Free);
        var (a, envelope, error) = await CallJalvitixAsync("redeem",
            JalvitixLicensing.NormalizeKey(licenseKey), ct).ConfigureAwait(false);
        if (a is null || !a.Ok || envelope is null)
            return new LicenseStatus(LicenseState.Free, free, null, error ?? "No se pudo activar la clave.");

        // Evaluating the envelope as stored means only something GetCurrent would later accept
        // reaches the database.
        var status = Evaluate(envelope, _now(), DeviceHash());
        if (status.State == LicenseState.Active) Store(envelope, status);
        return status;
    }

    /// <summary>
    /// Only urn1. tokens are refreshed online; any other stored token, or no key, falls back to
    /// local evaluation.
    /// </summary>
    public async Task<LicenseStatus> RefreshAsync(CancellationToken ct, bool force = false)
    {
        var (token, validated) = LoadStored();
        if (token is null || _jalvitixKey is null || !token.StartsWith("urn1.", StringComparison.Ordinal))
            return GetCurrent();

        // Verificar como mucho cada 12 h salvo que el llamador fuerce el chequeo.
        if (!force && validated is { } last && _now() - last < TimeSpan.FromHours(12))
            return GetCurrent();
        // The key to verify is recovered from the stored envelope; if the envelope no longer
        // decodes, local evaluation reports it as invalid.
        if (JalvitixLicensing.Unpack(token) is not { } packed
            || JalvitixLicensing.Decode(packed.Item1, packed.Item2, _jalvitixKey) is not { } clave)
            return GetCurrent();

        // HttpRequestException and TaskCanceledException, including timeouts, fall back to the
        // cached local evaluation.
        try
        {
            var (a, envelope, error) = await CallJalvitixAsync("verify", clave.Key, ct).ConfigureAwait(false);
            if (a is null)
                return GetCurrent(); // sin red: vale el caché (offline 14 días)
            if (a.Ok && envelope is not null)
            {
                var status = Evaluate(envelope, _now(), DeviceHash());
                if (status.State == LicenseState.Active) Store(envelope, status);
                return status;
            }

            // Reached only when the server returned a verified answer with Ok false, so the stored
            // license is deleted and the app drops to Free.
            ClearStored(); // reembolsada o vencida: volver a FREE
            return new LicenseStatus(LicenseState.Free, Plans.Get(PlanCode.Free), null,
                (a.Error ?? "La licencia ya no está activa") + " Volviste a IXDABEX DRIVER FREE.");
        }
        catch (HttpRequestException) { return GetCurrent(); }
        catch (TaskCanceledException) { return GetCurrent(); }
    }

    private void ClearStored()
    {
        using var con = _db.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM Licenses";
        cmd.ExecuteNonQuery();
    }

    /// <summary>Respuesta firmada del servidor de ventas.</summary>
    private sealed record JalvitixResponse(string Token, string Sig);
    /// <summary>¿El texto parece un código de licencia?</summary>
    public static bool LooksLikeToken(string s) => s.TrimStart().StartsWith("ixdabex1.", StringComparison.Ordinal);

    /// <summary>
    /// Returns true when nothing was stored or the row was deleted. Returns false when the server
    /// refuses, and the local row is then kept.
    /// </summary>
    public async Task<bool> DeactivateAsync(CancellationToken ct = default)
    {
        var (token, _) = LoadStored();
        if (token is null) return true;

        // urn1. licences are removed only locally. ixdabex1. licences are deactivated on the
        // server first when an HTTPS backend is configured.
        if (!token.StartsWith("urn1.", StringComparison.Ordinal)
            && Uri.TryCreate(_backend(), UriKind.Absolute, out var abs) && abs.Scheme == Uri.UriSchemeHttps)
        {
            using var resp = await _http.PostAsJsonAsync(new Uri(abs, "/api/v1/licenses/deactivate"),
                new { token }, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return false; // conservar la activación local
        }

        // When the backend is not HTTPS, an ixdabex1. token is deleted locally without contacting
        // any server.
        using var con = _db.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM Licenses";
        cmd.ExecuteNonQuery();
        return true;
    }

    /// <summary>
    /// Reads the newest row by Id; Store keeps at most one row, so this is the only license.
    /// </summary>
    private (string? Token, DateTimeOffset? Validated) LoadStored()
    {
        using var con = _db.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT Token, LastValidatedAt FROM Licenses ORDER BY Id DESC LIMIT 1";
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return (null, null);
        // Parses the round-trip "O" timestamp that Store writes, using the invariant culture.
        return (r.GetString(0), r.IsDBNull(1) ? null : DateTimeOffset.Parse(r.GetString(1), System.Globalization.CultureInfo.InvariantCulture));
    }

    private void Store(string token, LicenseStatus s)
    {
        using var con = _db.Open();
        // Delete and insert run in one transaction, so a failure before Commit keeps the previous
        // row.
        using var tx = con.BeginTransaction();
        using (var del = con.CreateCommand()) { del.Transaction = tx; del.CommandText = "DELETE FROM Licenses"; del.ExecuteNonQuery(); }
        using (var ins = con.CreateCommand())
        {
            ins.Transaction = tx;
            ins.CommandText = "INSERT INTO Licenses(Token, Plan, ExpiresAt, LastValidatedAt, StoredAt) VALUES ($t,$p,$e,$v,$s)";
            ins.Parameters.AddWithValue("$t", token);
            ins.Parameters.AddWithValue("$p", s.Plan.Code.ToString());
            // A license with no expiry is written as SQL NULL.
            ins.Parameters.AddWithValue("$e", (object?)s.ExpiresAt?.ToString("O") ?? DBNull.Value);
            // LastValidatedAt and StoredAt each read the clock separately, and both feed later
            // grace checks via LoadStored.
            ins.Parameters.AddWithValue("$v", _now().ToString("O"));
            ins.Parameters.AddWithValue("$s", _now().ToString("O"));
            ins.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Only the Token field of the activation reply is read.
    /// </summary>
    private sealed record ActivationResponse(string Token);
}
