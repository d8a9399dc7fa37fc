/*
 * Receives JSON messages from the hub and turns each into a reply dictionary. A query message must
 * pass an Ed25519 signature check, an ERP type match, a non-decreasing version check and SqlGuard
 * before its parameters are bound and its SQL runs under a concurrency limit. A discover message
 * runs ERP detection, refreshes the cached Logo firm list and may run extra guarded ad-hoc
 * queries. TemplateVerifier rebuilds the signed text from the template fields and checks it
 * against its own keys. VersionGuard stores the highest version seen per template code, so an
 * older signed template is refused.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using LordeMex.Agent.Core;
using LordeMex.Agent.Sql;

namespace LordeMex.Agent.Protocol;

/// <summary>Hub'dan gelen sunucu mesajlarını işler.</summary>
public sealed class RequestHandler
{
    private readonly AgentConfig _cfg;
    private readonly TemplateVerifier _verifier;
    private readonly VersionGuard _versions;
    private readonly SqlExecutor _sql;
    private readonly ILogger _log;
    /// <summary>
    /// Caps how many SQL runs proceed at once, shared by query and discover handling.
    /// </summary>
    private readonly SemaphoreSlim _slots;
    /// <summary>
    /// Filled by discovery and by LogoFirmsAsync, and read when Logo placeholders are resolved;
    /// _firmsAt is the time of the last fill.
    /// </summary>
    private IReadOnlyList<LogoFirm>? _firms;            // yer tutucu çözümü için önbellek
    private DateTime _firmsAt;

    public RequestHandler(AgentConfig cfg, TemplateVerifier verifier, VersionGuard versions,
        SqlExecutor sql, ILogger log)
    {
        _cfg = cfg;
        _verifier = verifier;
        _versions = versions;
        _sql = sql;
        _log = log;
        // The configured limit is clamped to 1..8: a setting of 20 gives 8 slots, and 0 gives 1.
        _slots = new SemaphoreSlim(Math.Clamp(cfg.MaxConcurrentQueries, 1, 8));
    }

    public string ErpType => _cfg.ErpType;

    // ===== query ================================================

    public async Task<Dictionary<string, object?>> HandleQueryAsync(JsonElement msg, CancellationToken ct)
    {
        // Null when request_id is missing or not a string; it is still echoed in every reply,
        // failures included.
        var requestId = Str(msg, "request_id");
        var t0 = DateTime.UtcNow;
        // Starts as "?" so that rejections logged before template.code is read still name
        // something.
        var code = "?";
        try
        {
            if (!msg.TryGetProperty("template", out var tpl) || tpl.ValueKind != JsonValueKind.Object)
                throw new AgentRejectException("bad_request", "template yok");
            code = Str(tpl, "code") ?? throw new AgentRejectException("bad_request", "template.code yok");
            var erp = Str(tpl, "erp_type") ?? throw new AgentRejectException("bad_request", "template.erp_type yok");
            var sqlText = Str(tpl, "sql") ?? throw new AgentRejectException("bad_request", "template.sql yok");
            // The version must be an integer of at least 1; a missing value, a non-integer or 0
            // gives bad_request.
            if (!tpl.TryGetProperty("version", out var vEl) || !vEl.TryGetInt64(out var version) || version < 1)
                throw new AgentRejectException("bad_request", "template.version geçersiz");
            // Without params_schema an empty JSON array is used, so the signed text always hashes
            // some schema value.
            var schema = tpl.TryGetProperty("params_schema", out var sEl)
                ? sEl
                : JsonDocument.Parse("[]").RootElement;

            // 1) İmza doğrula
            var why = _verifier.Verify(code, version, erp, sqlText, schema,
                Str(tpl, "signature"), Str(tpl, "key_id"));
            // Verify returns null on success and an error code otherwise; the code is passed on,
            // with a message chosen per code and a tampered-query message for anything other than
            // unsigned or unknown_key.
            if (why is not null)
                throw new AgentRejectException(why, why switch
                {
                    "unsigned" => "İmzasız şablon çalıştırılmaz",
                    "unknown_key" => "Bilinmeyen imza anahtarı",
                    _ => "Şablon imzası geçersiz (değiştirilmiş sorgu)",
                });
            // Checked after the signature, so a correctly signed template for another ERP is still
            // refused with erp_mismatch.
            if (!string.Equals(erp, _cfg.ErpType, StringComparison.Ordinal))
                throw new AgentRejectException("erp_mismatch",
                    $"Şablon {erp} için; bu ajan {_cfg.ErpType} veritabanına bağlı");

            // 2) Sürüm
            if (!_versions.CheckAndRecord(code, version))
                throw new AgentRejectException("rollback", "Daha eski şablon sürümü reddedildi");

            // 3) SQL emniyet denetimi
            if (SqlGuard.Check(sqlText) is { } why2)
                throw new AgentRejectException("guard", why2);

            // 4) Parametreler
            var paramsEl = msg.TryGetProperty("params", out var pEl) ? pEl : default;

            // 5) Logo yer tutucuları: "identifier" konumundaki parametre varsa firma/dönem tanımla
            IReadOnlyList<LogoFirm>? firms = null;
            // The firm list is loaded only for Logo templates whose schema has an identifier
            // placement; otherwise firms stays null, and ResolveIdentifier rejects any placeholder
            // it is asked about.
            if (erp == "logo" && SqlUsesIdentifiers(schema))
                firms = await LogoFirmsAsync(ct);

            // The callback gets the placeholder name, the value given in params (or null) and the
            // values already resolved, so P can follow the firm chosen for F.
            var bound = ParamBinder.Bind(sqlText, schema, paramsEl,
                (name, g, done) => ResolveIdentifier(name, g, done, firms));

            // 6) Çalıştır
            var (timeout, maxRows) = Limits(msg);
            // A slot is taken only after validation and binding, so rejected requests never hold
            // one; the finally block releases it even when the run throws.
            await _slots.WaitAsync(ct);
            QueryResult result;
            try
            {
                result = await _sql.RunAsync(bound.Sql, bound.Parameters, timeout, maxRows, ct);
            }
            finally
            {
                _slots.Release();
            }
            _log.LogInformation("Sorgu {Code} v{Version} tamam: {Rows} satır, {Ms} ms{Trunc}",
                code, version, result.Rows.Count, result.DurationMs, result.Truncated ? " (kırpıldı)" : "");
            // identifiers is null rather than an empty collection when no placeholder was
            // resolved.
            return new Dictionary<string, object?>
            {
                ["type"] = "result",
                ["request_id"] = requestId,
                ["ok"] = true,
                ["columns"] = result.Columns,
                ["column_types"] = result.ColumnTypes,
                ["rows"] = result.Rows,
                ["row_count"] = result.Rows.Count,
                ["truncated"] = result.Truncated,
                ["duration_ms"] = result.DurationMs,
                ["identifiers"] = bound.Identifiers.Count > 0 ? bound.Identifiers : null,
            };
        }
        catch (AgentRejectException ex)
        {
            _log.LogWarning("Sorgu reddedildi ({Code}): {Error} — {Message}", code, ex.Code, ex.Message);
            // The reply carries the exception's own code, such as bad_request, rollback or guard.
            return Fail(requestId, ex.Code, ex.Message, t0);
        }
        catch (SqlException ex)
        {
            _log.LogWarning("Sorgu {Code} SQL hatası {Number}: {Message}", code, ex.Number, ex.Message);
            // A SqlException numbered -2 is reported as timeout; any other number is reported as
            // sql_error.
            return Fail(requestId, ex.Number == -2 ? "timeout" : "sql_error", ex.Message, t0);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation not caused by the caller's token is reported as timeout; one caused
            // by the caller propagates, because the last filter excludes it too.
            return Fail(requestId, "timeout", "Sorgu zaman aşımı", t0);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every other failure becomes agent_error with the exception message.
            _log.LogError(ex, "Sorgu {Code} beklenmeyen hata", code);
            return Fail(requestId, "agent_error", ex.Message, t0);
        }
    }

    // ===== discover ============================================

    public async Task<Dictionary<string, object?>> HandleDiscoverAsync(JsonElement msg, CancellationToken ct)
    {
        var requestId = Str(msg, "request_id");
        var queries = new Dictionary<string, object?>();
        var schema = new Dictionary<string, object?>();

        // keşif + firma listesi
        var conn = await _sql.OpenAsync(ct);
        // The connection is disposed right after detection, whether or not detection throws.
        ErpDetection det;
        try
        {
            det = await ErpDetector.DetectAsync(conn, ct);
        }
        finally
        {
            await conn.DisposeAsync();
        }
        // Discovery always replaces the firm cache and restarts its 10-minute freshness window.
        _firms = det.LogoFirms;
        _firmsAt = DateTime.UtcNow;

        // Hub'ın istediği ek sorgular (keşif amaçlı, şablon olmadan — güvenlik denetimi yine uygulanır)
        if (msg.TryGetProperty("queries", out var qs) && qs.ValueKind == JsonValueKind.Object)
        {
            foreach (var q in qs.EnumerateObject())
            {
                // A non-string value becomes an empty string, which still goes through SqlGuard.
                var sql = q.Value.ValueKind == JsonValueKind.String ? q.Value.GetString()! : "";
                if (SqlGuard.Check(sql) is { } why)
                {
                    queries[q.Name] = new Dictionary<string, object?> { ["ok"] = false, ["error"] = "guard", ["message"] = why };
                    continue;
                }
                // Only SqlException is caught per query; any other exception ends the whole
                // discovery call.
                try
                {
                    await _slots.WaitAsync(ct);
                    try
                    {
                        // Ad-hoc queries run without parameters at fixed limits of 30 seconds and
                        // 1000 rows.
                        var r = await _sql.RunAsync(sql, Array.Empty<SqlParameter>(), 30, 1000, ct);
                        queries[q.Name] = new Dictionary<string, object?>
                        {
                            ["ok"] = true,
                            ["columns"] = r.Columns,
                            ["rows"] = r.Rows,
                            ["truncated"] = r.Truncated,
                        };
                    }
                    finally
                    {
                        _slots.Release();
                    }
                }
                catch (SqlException ex)
                {
                    queries[q.Name] = new Dictionary<string, object?> { ["ok"] = false, ["error"] = "sql_error", ["message"] = ex.Message };
                }
            }
        }

        schema["db_name"] = det.DbName;
        schema["sql_version"] = det.SqlVersion;
        schema["logo_table_count"] = det.LogoTableCount;
        schema["queries"] = queries;

        // Each company lists all of its periods and, separately, the active ones.
        List<Dictionary<string, object>> companies = det.LogoFirms.Select(f => new Dictionary<string, object>
        {
            ["firm"] = f.Firm,
            ["name"] = f.Name,
            ["periods"] = f.Periods.Select(p => p.Period).ToList(),
            ["active_periods"] = f.Periods.Where(p => p.Active).Select(p => p.Period).ToList(),
        }).ToList();

        _log.LogInformation("Keşif: {Erp}, {Db}, {Firms} firma", det.Label, det.DbName, companies.Count);
        // When detection finds no ERP, erp_type is "unknown" and erp_version is null.
        return new Dictionary<string, object?>
        {
            ["type"] = "discovery",
            ["request_id"] = requestId,
            ["data"] = new Dictionary<string, object?>
            {
                ["erp_type"] = det.ErpType ?? "unknown",
                ["erp_version"] = det.ErpType is null ? null : det.Label,
                ["companies"] = companies,
                ["schema"] = schema,
                ["agent_version"] = AgentInfo.Version,
            },
        };
    }

    // ===== Logo yer tutucu çözümü ===========================================

    /// <summary>{F}/{P}: verilmemişse ayarlanan ya da varsayılan firma/dönem kullanılır.</summary>
    private string ResolveIdentifier(string name, string? given,
        IReadOnlyDictionary<string, string> done, IReadOnlyList<LogoFirm>? firms)
    {
        // Placeholders are only defined for a Logo agent with a loaded firm list.
        if (_cfg.ErpType != "logo" || firms is null)
            throw new AgentRejectException("bad_identifier", name + " yer tutucusu bu ERP için tanımsız");

        if (name == "F")
        {
            // F uses the given value or else the default firm from the settings, trimmed and
            // left-padded to three digits (" 5" gives "005"), and must exist in the list.
            var firm = given ?? ErpDetector.DefaultLogoFirmPeriod(firms, _cfg.LogoFirm, _cfg.LogoPeriod)?.firm
                ?? throw new AgentRejectException("no_firm", "Logo firması bulunamadı");
            firm = firm.Trim().PadLeft(3, '0');
            if (!firms.Any(x => x.Firm == firm))
                throw new AgentRejectException("bad_identifier", $"Firma {firm} bu veritabanında yok");
            return firm;
        }

        if (name != "P")
            throw new AgentRejectException("bad_identifier", name + " yer tutucusu tanımsız");

        // P uses the firm already resolved for F in the same binding, if any, and otherwise the
        // default firm.
        var firmUsed = done.TryGetValue("F", out var f) ? f
            : ErpDetector.DefaultLogoFirmPeriod(firms, _cfg.LogoFirm, _cfg.LogoPeriod)?.firm;
        var firmRow = firms.FirstOrDefault(x => x.Firm == firmUsed)
            ?? throw new AgentRejectException("no_firm", "Logo firması bulunamadı");
        string period;
        if (given is not null)
        {
            // A given period is padded to two digits, so "1" becomes "01".
            period = given.Trim().PadLeft(2, '0');
        }
        else
        {
            // The configured period is preferred only when no firm is configured or the firm in
            // use is the configured one; for another firm its own default period is chosen.
            var sameFirmAsSetting = string.IsNullOrWhiteSpace(_cfg.LogoFirm)
                || _cfg.LogoFirm.Trim().PadLeft(3, '0') == firmRow.Firm;
            var pick = ErpDetector.DefaultLogoFirmPeriod(new[] { firmRow }, firmRow.Firm,
                sameFirmAsSetting ? _cfg.LogoPeriod : null);
            period = pick?.period ?? throw new AgentRejectException("no_period", "Logo dönemi bulunamadı");
        }
        // A given or chosen period must exist for that firm.
        if (!firmRow.Periods.Any(p => p.Period == period))
            throw new AgentRejectException("bad_identifier", $"Dönem {period} firma {firmRow.Firm} için yok");
        return period;
    }

    private async Task<IReadOnlyList<LogoFirm>> LogoFirmsAsync(CancellationToken ct)
    {
        // The cache is used only when it is non-empty and younger than 10 minutes, so an empty
        // list is reloaded on every call.
        if (_firms is { Count: > 0 } && DateTime.UtcNow - _firmsAt < TimeSpan.FromMinutes(10))
            return _firms;
        var conn = await _sql.OpenAsync(ct);
        try
        {
            _firms = await ErpDetector.LoadLogoFirmsAsync(conn, ct);
            _firmsAt = DateTime.UtcNow;
            return _firms;
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// Expects an object keyed by parameter name; an array schema, like the default empty one,
    /// never counts.
    /// </summary>
    private static bool SqlUsesIdentifiers(JsonElement schema)
    {
        if (schema.ValueKind != JsonValueKind.Object) return false;
        foreach (var p in schema.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.Object
                && p.Value.TryGetProperty("placement", out var pl)
                && pl.GetString() == "identifier") return true;
        return false;
    }

    private (int Timeout, int MaxRows) Limits(JsonElement msg)
    {
        // Defaults are 30 seconds and 5000 rows when limits or its fields are missing or not
        // int32.
        var t = 30; var r = 5000;
        if (msg.TryGetProperty("limits", out var l) && l.ValueKind == JsonValueKind.Object)
        {
            if (l.TryGetProperty("timeout_s", out var te) && te.TryGetInt32(out var ti)) t = ti;
            if (l.TryGetProperty("max_rows", out var re) && re.TryGetInt32(out var ri)) r = ri;
        }
        // Values are clamped to 1..configured cap, and Math.Max keeps the cap at least 1 so Clamp
        // cannot throw: timeout_s 600 with a 120 cap gives 120, and max_rows 0 gives 1.
        return (Math.Clamp(t, 1, Math.Max(1, _cfg.MaxTimeoutSeconds)), Math.Clamp(r, 1, Math.Max(1, _cfg.MaxRowsCap)));
    }

    /// <summary>
    /// duration_ms measures from the start of handling, so time spent before a rejection is
    /// included.
    /// </summary>
    private static Dictionary<string, object?> Fail(string? requestId, string code, string message, DateTime t0) =>
        new()
        {
            ["type"] = "result",
            ["request_id"] = requestId,
            ["ok"] = false,
            ["error"] = code,
            ["message"] = message,
            ["duration_ms"] = (long)(DateTime.UtcNow - t0).TotalMilliseconds,
        };

    /// <summary>
    /// Null when o is not an object, the key is absent or the value is not a string.
    /// </summary>
    internal static string? Str(JsonElement o, string key) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;
}

/// <summary>Ed25519 imza denetimi. Şablonun ÇALIŞTIRILAN metnini imzalı metinle karşılaştırır.</summary>
public sealed class TemplateVerifier
{
    // Üretim yayıncı açık anahtarı.
    public const string ProductionPublicKey = "RGRYpliTFKEYzADfSNNocKdqQCZDO9zU4LrcwHsxBRo=";

    /// <summary>
    /// Maps a key id to its 32-byte public key; ids compare ordinally.
    /// </summary>
    private readonly Dictionary<string, byte[]> _keys = new(StringComparer.Ordinal);

    /// <summary>
    /// The public constructor trusts only the built-in key.
    /// </summary>
    public TemplateVerifier() : this(new[] { ProductionPublicKey }) { }

    internal TemplateVerifier(IEnumerable<string> publicKeysB64)
    {
        foreach (var b64 in publicKeysB64)
        {
            var pk = Convert.FromBase64String(b64);
            if (pk.Length != 32) throw new ArgumentException("Ed25519 açık anahtarı 32 bayt olmalı");
            // Keys with equal bytes share one id, so a repeated key is stored once.
            _keys[KeyId(pk)] = pk;
        }
    }

    public IReadOnlyCollection<string> KeyIds => _keys.Keys;

    /// <summary>Sunucunun key_id üretimiyle aynı: sha256(pub)[:16] (hex).</summary>
    public static string KeyId(byte[] publicKey) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(publicKey))[..16].ToLowerInvariant();

    /// <summary>
    /// Hashes the UTF-8 bytes and returns lowercase hex.
    /// </summary>
    public static string Sha256Hex(string s) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>İmzalanan ileti.</summary>
    public static string Message(string code, long version, string erpType, string sql,
        JsonElement paramsSchema)
    {
        // The signed text has six lines: a fixed header, code, version in invariant digits, ERP
        // type, and SHA-256 hashes of the SQL and of the canonical schema JSON; a one-character
        // change to the SQL changes the hash and breaks the signature.
        var lines = new[]
        {
            "PP-TPL-v1",
            code,
            version.ToString(System.Globalization.CultureInfo.InvariantCulture),
            erpType,
            Sha256Hex(sql),
            Sha256Hex(CanonicalJson.Serialize(paramsSchema)),
        };
        // Joined with \n and no trailing newline, so the signer must build exactly the same text.
        return string.Join('\n', lines);
    }

    /// <returns>null = imza geçerli; aksi hâlde bildirilecek hata kodu.</returns>
    public string? Verify(string code, long version, string erpType, string sql,
        JsonElement paramsSchema, string? signatureB64, string? keyId)
    {
        // Missing or empty signature gives unsigned; undecodable Base64 gives bad_signature.
        if (string.IsNullOrEmpty(signatureB64)) return "unsigned";
        byte[] sig;
        try { sig = Convert.FromBase64String(signatureB64); }
        catch (FormatException) { return "bad_signature"; }
        // Ed25519 signatures are 64 bytes; any other length is bad_signature without trying a key.
        if (sig.Length != 64) return "bad_signature";

        // Hub keyring'i hangi key_id'yi önerirse önersin, geçerliliği bizim listemize bakılır
        IEnumerable<byte[]> candidates = !string.IsNullOrEmpty(keyId) && _keys.TryGetValue(keyId, out var pk1)
            ? new[] { pk1 }
            : string.IsNullOrEmpty(keyId)
                ? _keys.Values
                : Array.Empty<byte[]>();
        // A key_id found in the list means only that key is tried; no key_id means every key is
        // tried; an unknown key_id leaves none and gives unknown_key.
        var keys = candidates.ToList();
        if (keys.Count == 0) return "unknown_key";

        var msg = System.Text.Encoding.UTF8.GetBytes(Message(code, version, erpType, sql, paramsSchema));
        // Passes if any candidate key verifies the UTF-8 bytes of the rebuilt text.
        return keys.Any(pk => KeyPair.Verify(pk, msg, sig)) ? null : "bad_signature";
    }
}

/// <summary>Her şablon kodu için son çalıştırılan sürüm — eski (imzalı) sürüm geri verilemez.</summary>
public sealed class VersionGuard
{
    private readonly string _path;
    /// <summary>
    /// Highest accepted version per template code, read from and written to _path.
    /// </summary>
    private readonly Dictionary<string, long> _max;
    private readonly object _lock = new();

    public VersionGuard(string? path = null)
    {
        // Without a path the agent's default versions file is used.
        _path = path ?? Paths.VersionsFile;
        // The file is read once at construction; a missing file or a JSON null gives an empty map.
        _max = File.Exists(_path)
            ? JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(_path)) ?? new()
            : new();
    }

    /// <returns>true = çalıştırılabilir (sürüm ≥ en yüksek görülen); atomik artırım.</returns>
    public bool CheckAndRecord(string code, long version)
    {
        // The lock makes the comparison, update and file write one step across concurrent queries.
        lock (_lock)
        {
            // With a stored 5, version 4 returns false, 5 returns true without writing, and 7 is
            // recorded.
            if (_max.TryGetValue(code, out var max))
            {
                if (version < max) return false;
                if (version == max) return true;
            }
            _max[code] = version;
            // The whole map is rewritten on every new code or higher version.
            SecureFile.WriteAllText(_path, JsonSerializer.Serialize(_max, AgentConfig.Json), secret: true);
            return true;
        }
    }
}
