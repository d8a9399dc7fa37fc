// GEÇİCİ İSKELET — helper-1 gerçek kodla değiştirecek.
using Microsoft.Data.SqlClient;

namespace LordeMex.Agent.Setup;

public enum CredentialMode { AutoReadOnlyLogin, ServiceAccount, ExistingLogin }

public sealed record ServiceAccountResult(string Account, bool HasWrite);

public static class SqlProvisioner
{
    public static SqlConnectionStringBuilder AdminConnection(string server, string? user, string? password, string db) => throw new NotImplementedException();
    public static bool IsLocalServer(string server) => throw new NotImplementedException();
    public static Task<AdminProbe> ProbeAsync(SqlConnectionStringBuilder cs, CancellationToken ct) => throw new NotImplementedException();
    public static Task<List<DbInfo>> ListDatabasesAsync(SqlConnectionStringBuilder cs, CancellationToken ct) => throw new NotImplementedException();
    public static Task<ProvisionResult> ProvisionAsync(SqlConnectionStringBuilder cs, string database, string? password, string login, Action<string> log, CancellationToken ct) => throw new NotImplementedException();
    public static Task<ServiceAccountResult> ProvisionServiceAccountAsync(SqlConnectionStringBuilder cs, string database, string account, Action<string>? log, CancellationToken ct) => throw new NotImplementedException();
    public static string Friendly(Exception e) => throw new NotImplementedException();
}
