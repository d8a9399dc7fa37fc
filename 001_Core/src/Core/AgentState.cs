/*
 * Persists the enrollment record as JSON, by default at the state file path, using AgentConfig's
 * serializer options. The private key field holds a SecretProtector-wrapped seed that
 * KeyPair.StoreInto writes and KeyPair.LoadFrom reads back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LordeMex.Agent.Core;

/// <summary>Servisin kayıt oturumu: anahtar çifti, ajan kimliği ve sunucu adresi.</summary>
public sealed class AgentState
{
    [JsonPropertyName("public_key")] public string PublicKey { get; set; } = "";
    [JsonPropertyName("private_key")] public string PrivateKeyProtected { get; set; } = "";
    [JsonPropertyName("agent_id")] public long AgentId { get; set; }
    [JsonPropertyName("server_url")] public string? ServerUrl { get; set; }
    [JsonPropertyName("enrolled_at")] public DateTimeOffset? EnrolledAt { get; set; }

    public static AgentState? TryLoad(string? path = null)
    {
        path ??= Paths.StateFile;
        // A missing file returns null rather than throwing. A file that exists but holds invalid
        // JSON lets the deserializer's exception through.
        return File.Exists(path) ? JsonSerializer.Deserialize<AgentState>(File.ReadAllText(path), AgentConfig.Json) : null;
    }

    public void Save(string? path = null) =>
        SecureFile.WriteAllText(path ?? Paths.StateFile, JsonSerializer.Serialize(this, AgentConfig.Json), true);

    public static void Delete(string? path = null)
    {
        path ??= Paths.StateFile;
        if (File.Exists(path)) File.Delete(path);
    }
}
