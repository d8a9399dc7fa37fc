using LordeMex.Agent.Setup;
using LordeMex.Agent.Sql;

namespace LordeMex.Agent.Gui.Ui;

/// <summary>Sihirbaz sayfalarının kurulum akışı: gerçekte <see cref="RealBackend"/>, önizlemede <see cref="DemoBackend"/>.</summary>
internal interface ISetupBackend
{
    bool HasExistingEnrollment { get; }
    long? ExistingAgentId { get; }
    string CurrentWindowsUser { get; }
    bool KeepEnrollment { get; set; }
    string Token { get; set; }
    string Server { get; }
    bool IsLocalSql { get; }
    CredentialMode Mode { get; }
    string Database { get; }
    string? LogoFirm { get; set; }
    string? Warning { get; }
    long? AgentId { get; }

    string? ValidateToken(string t);
    Task<List<SqlInstance>> DiscoverAsync(CancellationToken ct);
    Task<ConnectOutcome> ConnectAsync(string? server, string? user, string? password, CancellationToken ct);
    Task<ConnectOutcome> ConnectExistingAsync(string? server, string? user, string? password, CancellationToken ct);
    Task<List<DbInfo>> LoadDatabasesAsync(CancellationToken ct = default);
    Task<ErpDetection> DetectAsync(string db, CancellationToken ct = default);
    Task<string> DescribeAsync(string db, CancellationToken ct = default);
    Task RunAsync(IProgress<InstallStep> progress, CancellationToken ct);
    void ForgetAdmin();
}
