/*
 * Models the status record the service writes and the management GUI reads: state codes with
 * display texts, counters and timestamps. TryRead opens the file with sharing that tolerates a
 * concurrent writer and turns any failure into null. IsFresh tells a reader whether the record is
 * recent enough to trust.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LordeMex.Agent.Core;

/// <summary>Hizmet sürecinin yazdığı durum dosyası; GUI buradan okur.</summary>
public sealed class AgentStatus
{
    /// <summary>
    /// These fixed strings are what the JSON stores under "state". TextFor maps each one to its
    /// display text.
    /// </summary>
    public const string Starting = "baslatiliyor";
    public const string Connecting = "baglaniyor";
    public const string Connected = "bagli";
    public const string Error = "hata";
    public const string Stopped = "durdu";
    public const string Updating = "guncelleniyor";
    public const string NotConfigured = "kurulmamis";
    public const string WaitingCode = "kod_bekleniyor";

    [JsonPropertyName("state")] public string State { get; set; } = Starting;
    [JsonPropertyName("state_text")] public string StateText { get; set; } = "Başlatılıyor";
    [JsonPropertyName("version")] public string Version { get; set; } = AgentInfo.Version;
    [JsonPropertyName("pid")] public int Pid { get; set; } = Environment.ProcessId;
    /// <summary>
    /// These defaults take the current process's values when an instance is built. A read file that
    /// lacks these keys therefore shows the reader's own version, pid and time.
    /// </summary>
    [JsonPropertyName("updated_at")] public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
    [JsonPropertyName("agent_id")] public long? AgentId { get; set; }
    [JsonPropertyName("server_host")] public string? ServerHost { get; set; }
    [JsonPropertyName("erp_type")] public string? ErpType { get; set; }
    [JsonPropertyName("database")] public string? Database { get; set; }
    [JsonPropertyName("connected_since")] public DateTimeOffset? ConnectedSince { get; set; }
    [JsonPropertyName("last_error")] public string? LastError { get; set; }
    [JsonPropertyName("last_error_at")] public DateTimeOffset? LastErrorAt { get; set; }
    [JsonPropertyName("last_query_at")] public DateTimeOffset? LastQueryAt { get; set; }
    [JsonPropertyName("queries_ok")] public long QueriesOk { get; set; }
    [JsonPropertyName("queries_failed")] public long QueriesFailed { get; set; }
    [JsonPropertyName("next_retry_at")] public DateTimeOffset? NextRetryAt { get; set; }
    [JsonPropertyName("update_state")] public string? UpdateState { get; set; }
    [JsonPropertyName("update_message")] public string? UpdateMessage { get; set; }

    /// <summary>
    /// Null properties are left out of the written file. When it is read back, the absent keys
    /// deserialize to null again.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static AgentStatus? TryRead(string? path = null)
    {
        path ??= Paths.StatusFile;
        try
        {
            if (!File.Exists(path)) return null;
            // Ajan dosyayı yazarken GUI de okuyabilsin.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<AgentStatus>(stream, Json);
        }
        catch { return null; }
    }

    /// <summary>
    /// A record stamped 140 seconds ago counts as fresh, and one stamped 150 seconds ago does not.
    /// The window is fifteen times StatusWriter's 10-second write throttle.
    /// </summary>
    [JsonIgnore] public bool IsFresh =>
        DateTimeOffset.Now - UpdatedAt < TimeSpan.FromSeconds(150);

    /// <summary>
    /// Unknown codes are shown as the raw code rather than failing.
    /// </summary>
    public static string TextFor(string state) => state switch
    {
        Starting => "Başlatılıyor", Connecting => "Bağlanıyor", Connected => "Bağlı",
        Error => "Hata", Stopped => "Durduruldu", Updating => "Güncelleniyor",
        NotConfigured => "Kurulum yapılmamış", WaitingCode => "Yeni bağlantı kodu bekleniyor",
        _ => state
    };

    internal string Serialize() => JsonSerializer.Serialize(this, Json);
}
