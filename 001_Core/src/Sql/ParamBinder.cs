/*
 * Turns a report's parameter schema and the caller's JSON values into rewritten SQL text plus
 * typed SqlParameter objects, and rejects anything that does not fit. Bind reads the schema slots
 * and the supplied values, and refuses any supplied name that is not in the schema.
 * Identifier-placement slots go through the caller's resolver, and their digit-only results are
 * spliced into {{name}} tokens. Every other slot becomes an @name parameter built by Make. Each
 * failure surfaces as AgentRejectException with a short code.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

/// Komut parametreleri (JSON) → rapor şeması → güvenli T-SQL parametreleri.
namespace LordeMex.Agent.Sql;

public sealed class ParamBinder
{
    private static readonly Regex NameRe = new("^[A-Za-z_][A-Za-z0-9_]{0,63}$", RegexOptions.CultureInvariant);
    public const int MaxStringLength = 4000;

    /// Şemadaki her parametre için bir SQL parametresi üretir. Geçersiz/ fazlalık input → ret.
    /// identifierResolver: placement:"identifier" tokenleri için
    /// (ad, ham değer, çözülmüş tanımlayıcılar) → değer. Bu değerler SQL metnine satır içi yazılır.
    public static Bound Bind(string sql, JsonElement schema, JsonElement parameters,
        Func<string, string?, IReadOnlyDictionary<string, string>, string> identifierResolver)
    {
        // An object schema gives one slot per property, in document order. An empty array means no
        // parameters; any other kind, including a non-empty array, is rejected.
        var slots = new List<(string Name, JsonElement Spec)>();
        if (schema.ValueKind == JsonValueKind.Object)
            foreach (var p in schema.EnumerateObject()) slots.Add((p.Name, p.Value));
        else if (schema.ValueKind != JsonValueKind.Array || schema.GetArrayLength() != 0)
            throw new AgentRejectException("bad_schema", "params_schema geçersiz");

        // Names are compared ordinally, so "Depo" and "depo" differ. Null, a missing value or an
        // empty array means no values were supplied.
        var provided = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (parameters.ValueKind == JsonValueKind.Object)
            foreach (var p in parameters.EnumerateObject()) provided[p.Name] = p.Value;
        else if (parameters.ValueKind is not (JsonValueKind.Array or JsonValueKind.Null or JsonValueKind.Undefined)
                 || (parameters.ValueKind == JsonValueKind.Array && parameters.GetArrayLength() > 0))
            throw new AgentRejectException("bad_params", "params geçersiz");

        // Supplied names must exist in the schema, but schema slots may be left unsupplied; they
        // then bind as NULL or reach the resolver with a null raw value.
        var known = slots.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        foreach (var name in provided.Keys)
            if (!known.Contains(name))
                throw new AgentRejectException("unknown_param", $"Şemada olmayan parametre: {name}");

        // identifiers is passed to the resolver, so a later slot can use values already resolved.
        var identifiers = new Dictionary<string, string>(StringComparer.Ordinal);
        var list = new List<SqlParameter>();

        // Identifier slots are resolved first. A slot named P is moved last (OrderBy is stable, so
        // the others keep schema order), so its resolver call sees every other resolved
        // identifier.
        foreach (var (name, spec) in slots.Where(s => Str(s.Spec, "placement") == "identifier").OrderBy(s => s.Name == "P" ? 1 : 0))
        {
            if (!NameRe.IsMatch(name)) throw new AgentRejectException("bad_param_name", $"Geçersiz parametre adı: {name}");
            // A missing value or JSON null gives null; 7 becomes "7" and true becomes "1".
            var raw = provided.TryGetValue(name, out var given) && given.ValueKind != JsonValueKind.Null ? AsString(given) : null;
            var resolved = identifierResolver(name, raw, identifiers);
            // The value is pasted into the SQL text, so it must be one to four ASCII digits: "12"
            // passes, while "", "12345" and "1a" are rejected.
            if (resolved.Length is > 4 or 0 || !resolved.All(char.IsAsciiDigit))
                throw new AgentRejectException("bad_identifier", $"{name} yalnız rakam olabilir");
            // An identifier slot without a pattern is always rejected.
            var pattern = Str(spec, "pattern");
            if (pattern is null || !SafeMatch(pattern, resolved))
                throw new AgentRejectException("bad_identifier", $"{name} değeri kurala uymuyor");
            identifiers[name] = resolved;
        }

        // Sadece placement PARAMETER olanlar → gerçek @param (identifier dahil olanlar burada YOK).
        foreach (var (name, spec) in slots.Where(s => Str(s.Spec, "placement") != "identifier"))
        {
            if (!NameRe.IsMatch(name)) throw new AgentRejectException("bad_param_name", $"Geçersiz parametre adı: {name}");
            // A missing value leaves v as a default JsonElement of kind Undefined, which Make
            // binds as NULL.
            var type = Str(spec, "type") ?? "string";
            provided.TryGetValue(name, out var v);
            list.Add(Make(name, type, v, Str(spec, "pattern")));
        }

        // Identifier tokenleri ({{ad}}) SQL metnine doğrulanmış değerle yerleştirilir.
        // Placeholder çakışması korumalı: substitution sonrası kalan {{...}} → ret.
        var resolvedIdentifiersInline = sql;
        // Replacement is ordinal; for name Y and value 12, "T{{Y}}" becomes "T12".
        foreach (var (name, value) in identifiers)
            resolvedIdentifiersInline = resolvedIdentifiersInline.Replace("{{" + name + "}}", value, StringComparison.Ordinal);
        if (resolvedIdentifiersInline.Contains("{{", StringComparison.Ordinal))
            throw new AgentRejectException("unresolved_placeholder", "Doldurulmamış yer tutucu var");
        // Non-identifier slots stay in the text as @name, so the caller must attach Parameters to
        // the command.
        return new Bound(resolvedIdentifiersInline, list, identifiers);
    }

    /// <summary>
    /// Each branch starts from DBNull, so a null or missing value gives a typed SQL NULL; an
    /// unusable value throws bad_param and an unknown type throws bad_param_type.
    /// </summary>
    private static SqlParameter Make(string name, string type, JsonElement v, string? pattern)
    {
        var isNull = v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;

        switch (type)
        {
            case "date" or "datetime":
            {
                var p = new SqlParameter("@" + name, SqlDbType.DateTime2) { Value = DBNull.Value };
                if (isNull) return p;
                var s = AsString(v);
                if (!DateTime.TryParseExact(s, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss"],
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    throw new AgentRejectException("bad_param", $"{name}: geçersiz tarih");
                // SQL Server datetime aralığı 1753'te başlar; daha eski tarihler DateTime2 kalır.
                if (d.Year >= 1753) p.SqlDbType = SqlDbType.DateTime;
                p.Value = d;
                return p;
            }
            case "int" or "integer":
            {
                var p = new SqlParameter("@" + name, SqlDbType.BigInt) { Value = DBNull.Value };
                if (isNull) return p;
                long l;
                // Accepts whole JSON numbers in long range, strings holding an optionally signed
                // integer, or booleans as 1/0; 1.5 fails TryGetInt64 and is rejected.
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out l)) { }
                else if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) { }
                else if (v.ValueKind is JsonValueKind.True or JsonValueKind.False) l = v.GetBoolean() ? 1 : 0;
                else throw new AgentRejectException("bad_param", $"{name}: tam sayı bekleniyor");
                p.Value = l;
                return p;
            }
            case "bool" or "boolean":
            {
                var p = new SqlParameter("@" + name, SqlDbType.Bit) { Value = DBNull.Value };
                if (isNull) return p;
                // Strings are true only for exactly "1" or "true"; any other string, "True"
                // included, becomes false.
                p.Value = v.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number => v.GetInt64() != 0,
                    JsonValueKind.String => v.GetString() is "1" or "true",
                    _ => throw new AgentRejectException("bad_param", $"{name}: mantıksal değer bekleniyor"),
                };
                return p;
            }
            case "decimal" or "number":
            {
                // Strings use NumberStyles.Number: sign, decimal point and thousands separators
                // are allowed, but no exponent.
                var p = new SqlParameter("@" + name, SqlDbType.Decimal) { Precision = 38, Scale = 6, Value = DBNull.Value };
                if (isNull) return p;
                if (v.ValueKind == JsonValueKind.Number) p.Value = v.GetDecimal();
                else if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var dd)) p.Value = dd;
                else throw new AgentRejectException("bad_param", $"{name}: sayı bekleniyor");
                return p;
            }
            case "string":
            {
                var p = new SqlParameter("@" + name, SqlDbType.NVarChar, MaxStringLength) { Value = DBNull.Value };
                if (isNull) return p;
                var s = AsString(v);
                if (s.Length > MaxStringLength) throw new AgentRejectException("bad_param", $"{name}: çok uzun");
                // Schema patterns are checked only for string-typed slots.
                if (pattern is not null && !SafeMatch(pattern, s)) throw new AgentRejectException("bad_param", $"{name}: biçim kuralına uymuyor");
                p.Value = s;
                return p;
            }
            default:
                throw new AgentRejectException("bad_param_type", $"{name}: desteklenmeyen tip {type}");
        }
    }

    /// <summary>
    /// A schema pattern runs with ECMAScript semantics and a 200 ms limit; an invalid pattern or a
    /// timeout returns false. IsMatch is unanchored, so the pattern needs ^ and $ to constrain the
    /// whole value.
    /// </summary>
    static bool SafeMatch(string pattern, string value)
    {
        try { return Regex.IsMatch(value, pattern, RegexOptions.ECMAScript, TimeSpan.FromMilliseconds(200)); }
        catch (Exception ex) when (ex is ArgumentException or RegexMatchTimeoutException) { return false; }
    }

    static string? Str(JsonElement o, string k)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Numbers keep their raw JSON text, so 1.50 stays "1.50".
    /// </summary>
    static string AsString(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString()!,
        JsonValueKind.Number => v.GetRawText(),
        JsonValueKind.True => "1",
        JsonValueKind.False => "0",
        _ => throw new AgentRejectException("bad_param", "Desteklenmeyen parametre değeri"),
    };

    public sealed record Bound(string Sql, List<SqlParameter> Parameters, Dictionary<string, string> Identifiers);
}
