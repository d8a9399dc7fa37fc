using System.Text.Json;
using System.Text.Json.Serialization;

namespace LordeMex.Agent.Core;

/// <summary>Ajan ayarları (config.json): sunucu, ERP, SQL bağlantısı ve sınırlar. Gizli değerler SecretProtector ile saklanır.</summary>
public sealed class AgentConfig
{
    public static readonly JsonSerializerOptions Json = new()
    { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    [JsonPropertyName("server_url")] public string ServerUrl { get; set; } = AgentInfo.DefaultServerUrl;
    [JsonPropertyName("erp_type")] public string? ErpType { get; set; }
    [JsonPropertyName("logo_firm")] public string? LogoFirm { get; set; }
    [JsonPropertyName("logo_period")] public string? LogoPeriod { get; set; }
    [JsonPropertyName("sql")] public SqlSettings Sql { get; set; } = new();

    [JsonPropertyName("enroll_token")] public string? EnrollTokenProtected { get; set; }
    [JsonIgnore] public string? EnrollToken
    {
        get => string.IsNullOrEmpty(EnrollTokenProtected) ? null : SecretProtector.UnprotectString(EnrollTokenProtected);
        set => EnrollTokenProtected = string.IsNullOrEmpty(value) ? null : SecretProtector.ProtectString(value);
    }

    /// <summary>SQL kullanıcısının kaynağı: "otomatik", "otomatik-servis-hesabi", "elle".</summary>
    [JsonPropertyName("sql_user_origin")] public string? SqlUserOrigin { get; set; }
    [JsonPropertyName("update_url")] public string? UpdateUrl { get; set; }
    [JsonPropertyName("auto_update")] public bool AutoUpdate { get; set; } = true;
    [JsonPropertyName("max_concurrent_queries")] public int MaxConcurrentQueries { get; set; } = 4;
    [JsonPropertyName("max_timeout_s")] public int MaxTimeoutSeconds { get; set; } = 300;
    [JsonPropertyName("max_rows")] public int MaxRowsCap { get; set; } = 50_000;

    public static bool Exists(string? path = null) => File.Exists(path ?? Paths.ConfigFile);

    public static AgentConfig Load(string? path = null)
    {
        path ??= Paths.ConfigFile;
        if (!File.Exists(path)) throw new FileNotFoundException("Ayar dosyası yok (kurulum yapılmamış): " + path, path);
        return JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException("Ayar dosyası okunamadı: " + path);
    }

    public void Save(string? path = null) =>
        SecureFile.WriteAllText(path ?? Paths.ConfigFile, JsonSerializer.Serialize(this, Json), secret: true);

    /// <summary>wss:// her yerde; ws:// yalnız bu makineye (localhost, 127.0.0.1, ::1).</summary>
    public static Uri ValidateServerUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new ArgumentException("Sunucu adresi geçersiz: " + url);
        if (uri.Scheme == "wss" || (uri.Scheme == "ws" && uri.IsLoopback)) return uri;
        throw new ArgumentException("Sunucu adresi wss:// ile başlamalı (ws:// yalnız bu makine için): " + url);
    }
}
