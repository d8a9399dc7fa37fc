/*
 * Passes every setup-backend member on to one SetupSession built from the given logger. There are
 * two exceptions: CurrentWindowsUser is built from Environment, and DiscoverAsync calls the static
 * SqlInstanceDiscovery. All state lives in the session, so the settable properties write straight
 * through to it and reads always reflect it.
 */
using Microsoft.Extensions.Logging;
using LordeMex.Agent.Setup;
using LordeMex.Agent.Sql;

namespace LordeMex.Agent.Gui.Ui;

/// <summary>Asıl kurulum akışı — <see cref="SetupSession"/>'a sarılı.</summary>
internal sealed class RealBackend : ISetupBackend
{
    /// <summary>
    /// Created once in the constructor and used for the backend's whole lifetime; it holds all
    /// setup state.
    /// </summary>
    private readonly SetupSession _s;

    public RealBackend(ILogger log)
    {
        _s = new SetupSession(log);
    }

    public bool HasExistingEnrollment => _s.HasExistingEnrollment;
    public long? ExistingAgentId => _s.ExistingState?.AgentId;
    public string CurrentWindowsUser => Environment.UserDomainName + "\\" +
        Environment.UserName;
    public bool KeepEnrollment
    {
        get => _s.KeepEnrollment;
        set => _s.KeepEnrollment = value;
    }

    public string Token
    {
        get => _s.Token;
        set => _s.Token = value;
    }
    public string Server => _s.Server;
    public bool IsLocalSql => _s.IsLocalSql;
    public CredentialMode Mode => _s.Mode;
    public string Database => _s.Database;
    public string? LogoFirm
    {
        get => _s.LogoFirm;
        set => _s.LogoFirm = value;
    }
    public string? Warning => _s.Warning;
    public long? AgentId => _s.AgentId;

    public string? ValidateToken(string t) => _s.ValidateToken(t);
    /// <summary>
    /// Discovery does not touch the session, so it leaves Server unchanged until ConnectAsync is
    /// called with a chosen instance.
    /// </summary>
    public Task<List<SqlInstance>> DiscoverAsync(CancellationToken ct) => SqlInstanceDiscovery.DiscoverAsync(ct);
    public Task<ConnectOutcome> ConnectAsync(string? server, string? user, string? password, CancellationToken ct) => _s.ConnectAsync(server, user, password, ct);
    public Task<ConnectOutcome> ConnectExistingAsync(string? server, string? user, string? password, CancellationToken ct) => _s.ConnectExistingAsync(server, user, password, ct);
    public Task<List<DbInfo>> LoadDatabasesAsync(CancellationToken ct) => _s.LoadDatabasesAsync(ct);
    public Task<ErpDetection> DetectAsync(string db, CancellationToken ct) => _s.DetectAsync(db, ct);
    public Task<string> DescribeAsync(string db, CancellationToken ct) => _s.DescribeAsync(db, ct);
    public Task RunAsync(IProgress<InstallStep> progress, CancellationToken ct) => _s.RunAsync(progress, ct);
    public void ForgetAdmin() => _s.ForgetAdmin();
}
