/*
 * Holds SQL Server connection settings as stored JSON and builds a read-only-intent, pooled
 * connection string from them. The password exists only in protected form and is decrypted through
 * SecretProtector on each Password read.
 */
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;

namespace LordeMex.Agent.Core;

public sealed class SqlSettings
{
    [JsonPropertyName("server")] public string Server { get; set; } = "localhost";
    [JsonPropertyName("database")] public string Database { get; set; } = "";
    [JsonPropertyName("auth")] public string Auth { get; set; } = "sql"; // "sql" | "windows"
    [JsonPropertyName("user")] public string? User { get; set; }

    [JsonPropertyName("password")] public string? PasswordProtected { get; set; }
    [JsonIgnore] public string? Password
    {
        // Null and empty map to null in both directions, so clearing the password stores no value
        // instead of a protected empty string.
        get => string.IsNullOrEmpty(PasswordProtected) ? null : SecretProtector.UnprotectString(PasswordProtected);
        set => PasswordProtected = string.IsNullOrEmpty(value) ? null : SecretProtector.ProtectString(value);
    }

    // "Optional" | "Mandatory" (ya da "true") | "Strict"
    [JsonPropertyName("encrypt")] public string Encrypt { get; set; } = "Optional";

    [JsonPropertyName("trust_server_certificate")] public bool TrustServerCertificate { get; set; } = true;

    /// Uygulama adı sunucunun oturum listelerinde ve izlemelerinde ajanı tanıtır.
    public string BuildConnectionString(string? databaseOverride = null)
    {
        // Encrypt is matched case-insensitively: "Mandatory" or "true" give Mandatory, "Strict"
        // gives Strict, and anything else, typos included, gives Optional. A non-null
        // databaseOverride replaces the stored database for this string only.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = Server,
            InitialCatalog = databaseOverride ?? Database,
            ApplicationName = "SolvaNo/" + AgentInfo.Version,
            ApplicationIntent = ApplicationIntent.ReadOnly,
            ConnectTimeout = 15,
            TrustServerCertificate = TrustServerCertificate,
            Encrypt = Encrypt.ToLowerInvariant() switch
            {
                "mandatory" or "true" => SqlConnectionEncryptOption.Mandatory,
                "strict"        => SqlConnectionEncryptOption.Strict,
                _               => SqlConnectionEncryptOption.Optional,
            },
            Pooling = true,
            MaxPoolSize = 10,
        };
        // Any Auth value other than exactly "windows" uses a SQL login, and a missing user or
        // password is sent as empty.
        if (Auth == "windows") b.IntegratedSecurity = true;
        else { b.UserID = User ?? ""; b.Password = Password ?? ""; }
        return b.ConnectionString;
    }
}
