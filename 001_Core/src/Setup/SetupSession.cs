/*
 * Drives a setup wizard from a first SQL Server connection to a running, enrolled agent. The
 * constructor reads any saved state and config to prefill choices. The UI then calls ConnectAsync
 * or ConnectExistingAsync, LoadDatabasesAsync and DetectAsync, and finally RunAsync. Each step
 * leaves its result in properties (Server, Mode, Probe, Database, Erp, LogoFirm) that later steps
 * read. RunAsync works through ordered install steps that report progress and stop at the first
 * failure, and ForgetAdmin drops the admin password and pooled connections afterwards.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using LordeMex.Agent.Core;
using LordeMex.Agent.Diagnostics;
using LordeMex.Agent.Protocol;
using LordeMex.Agent.Sql;
using System.Net.WebSockets;
using System.Text.RegularExpressions;

namespace LordeMex.Agent.Setup;

/// <summary>Kurulum sihirbazı oturumu: SQL bağlantısı, veritabanı/ERP seçimi, kayıt, ayarlar ve servis kurulumu.</summary>
public sealed class SetupSession
{
    /// <summary>
    /// Token shape: the literal prefix ppenr_ followed by 16 to 128 letters, digits, underscores or
    /// hyphens, anchored at both ends so no extra text is accepted.
    /// </summary>
    public static readonly Regex TokenRe = new("^ppenr_[A-Za-z0-9_-]{16,128}$", RegexOptions.Compiled);

    private readonly ILogger _log;
    /// <summary>
    /// Admin password kept only in memory; null when Windows authentication is used, and cleared by
    /// ForgetAdmin.
    /// </summary>
    private string? _adminPassword;

    public string ServerUrl { get; set; } = "wss://app.lordemex.example/agent";
    public SetupSession(ILogger? log = null)
    {
        _log = log ?? NullLogger.Instance;
        // Any previous enrollment and config are loaded once here, so a rerun can prefill its
        // choices and reuse the existing enrollment.
        ExistingState = AgentState.TryLoad();
        ExistingConfig = AgentConfig.Exists() ? TryLoadConfig() : null;
        // Defaults to reusing the enrollment when a saved state has a positive AgentId; the UI may
        // clear it to force a new enrollment with a token.
        KeepEnrollment = ExistingState is { AgentId: > 0 };
        if( ExistingConfig is not null ) Server = ExistingConfig.Sql.Server;
    }

    private static AgentConfig? TryLoadConfig()
    {
        // A config file that exists but cannot be loaded is treated as absent rather than failing
        // the wizard.
        try { return AgentConfig.Load(); } catch { return null; }
    }

    public AgentState? ExistingState { get; }
    public AgentConfig? ExistingConfig { get; }
    public bool HasExistingEnrollment => ExistingState is { AgentId: > 0 };

    public string Server { get; set; } = "localhost";
    public string? Token { get; set; }

    public bool KeepEnrollment { get; set; }
    public CredentialMode Mode { get; set; }
    /// <summary>Girilmiş yönetici hesabı; null ⇒ Windows kimliği.</summary>
    public string? AdminUser { get; private set; }

    public bool AdminIsWindows => AdminUser is null;
    /// <summary>
    /// Recomputed from the current Server, so it reflects whatever ConnectAsync last set.
    /// </summary>
    public bool IsLocalSql => SqlProvisioner.IsLocalServer( Server );
    public string? ExistingUser { get; set; }
    public string? ExistingPassword { get; set; }
    public string? Database { get; set; }
    public string? LogoFirm { get; set; }
    public List<DbInfo> Databases { get; private set; } = new();
    public AdminProbe? Probe { get; private set; }
    public ErpDetection? Erp { get; private set; }
    public long? AgentId { get; private set; }
    public string? Warning { get; private set; }

    public SqlConnectionStringBuilder AdminCs( string db = "master" )
        => SqlProvisioner.AdminConnection( Server, AdminUser, _adminPassword, db );

    /// <summary>İstemci tarafı hızlı kontrol — sunucu zaten doğrular, ama boş yapıştırmayı baştan yakalar.</summary>
    public string? ValidateToken( string? t )
    {
        // Returns null when the token is acceptable, otherwise the message to show; surrounding
        // whitespace from pasting is ignored.
        t = t?.Trim();
        if( string.IsNullOrEmpty( t ) ) return "Panelden aldığınız kodu yapıştırın.";
        if( !TokenRe.IsMatch( t ) ) return "Kod ppenr_ ile başlamalı. Panel → Ajanlar → \"Kayıt token'ı oluştur\" ile alıp tamamını kopyalayın.";
        return null;
    }

    // ── adımlar (UI ayrı iş parçacığı çalıştırır) ───────────────────────────────────────────

    /// <summary>Adım 1: yönetici bilgileri + SQL sürüm denemesi.
    /// <paramref name="user"/> null/boşsa Windows oturumu denenir.</summary>
    public async Task<ConnectOutcome> ConnectAsync( string server, string? user, string? password, CancellationToken ct )
    {
        Server = server.Trim();
        AdminUser = string.IsNullOrWhiteSpace( user ) ? null : user.Trim();
        // A password is kept only with an explicit user; for Windows authentication any typed
        // password is discarded.
        _adminPassword = AdminUser is null ? null : password;
        // Cleared first so a failed attempt does not leave the probe from an earlier server
        // visible.
        Probe = null;

        try
        {
            var probe = await SqlProvisioner.ProbeAsync( AdminCs(), ct );
            Probe = probe;
            _log.LogInformation(
                "SQL {Server}: {Login} bağlandı (sysadmin={Sa}, securityadmin={Sec}, ALTER ANY LOGIN={Alt}, yalnız Windows={Win}, sürüm {Ver})",
                Server, probe.Login, probe.IsSysadmin, probe.IsSecurityAdmin, probe.HasAlterAnyLogin, probe.IntegratedOnly, probe.ProductVersion );

            // Connected but not usable: the outcome is returned with its second flag false, so the
            // wizard cannot continue with this account.
            if( !probe.CanCreateLogin )
                return new( true, false,
                           $"{probe.Login} ile bağlanıldı ama bu hesap SQL kullanıcısı oluşturamıyor. sa ya da sysadmin yetkili bir SQL hesabı girin.", probe );

            // With Windows-only authentication no SQL login can be created, so the agent service
            // account must be granted access, which RunAsync does for NT AUTHORITY\SYSTEM.
            if( probe.IntegratedOnly )
            {
                Mode = CredentialMode.ServiceAccount;
                // A remote server is rejected in this mode because the grant targets the local
                // service account.
                if( !IsLocalSql )
                    return new( true, false,
                        "SQL Server yalnız Windows kimlik doğrulamasına izin veriyor ve başka bir makinede. Ajanı SQL Server'ın kurulu olduğu makineye kurun ya da SQL Server'da karma kimlik doğrulamayı açın.",
                        probe );

                return new( true, true,
                    $"{probe.Login} ile bağlanıldı. SQL Server yalnız Windows kimlik doğrulaması kullanıyor; ajan servisi (Yerel Sistem hesabı) için yalnız okuma yetkisi otomatik verilecek.", probe );
            }

            Mode = CredentialMode.AutoReadOnlyLogin;

            return new( true, true,
                $"{probe.Login} ile bağlanıldı. Yalnız okuma yetkili kullanıcı otomatik oluşturulacak.", probe );
        }
        catch( SqlException e )
        {
            _log.LogWarning( "SQL {Server} bağlantısı ({Who}) başarısız: {Number} {Message}", Server,
                             AdminUser ?? "Windows oturumu", e.Number, e.Message );

            // Only SqlException is caught; Mode keeps its previous value and the message is made
            // readable for the user.
            return new( false, false, SqlProvisioner.Friendly( e ) );
        }
    }

    /// <summary>Adım 1 (mevcut hesap modu): ajanın bağlanacağı, mevcut SQL hesabıyla yetki denetimi.</summary>
    public async Task<ConnectOutcome> ConnectExistingAsync( string server, string user, string password, CancellationToken ct )
    {
        Server = server.Trim();
        Mode = CredentialMode.ExistingLogin;
        ExistingUser = user.Trim();
        ExistingPassword = password;
        // AdminCs/ProbeAsync aynı bağlantı dizesini kullansın diye geçici yönetici olarak bakılıyor.
        AdminUser = ExistingUser;
        _adminPassword = password;

        try
        {
            var probe = await SqlProvisioner.ProbeAsync( AdminCs(), ct );
            Probe = probe;
            return new( true, true, $"{probe.Login} ile bağlanıldı.", probe );
        }
        catch( SqlException e )
        {
            return new( false, false, SqlProvisioner.Friendly( e ) );
        }
    }

    /// <summary>Adım 2: veritabanı listesi ve varsayılan seçim.</summary>
    public async Task<List<DbInfo>> LoadDatabasesAsync( CancellationToken ct )
    {
        // Needs a prior successful connect, since AdminCs uses the credentials stored there.
        Databases = await SqlProvisioner.ListDatabasesAsync( AdminCs(), ct );
        if( Database is null || !Databases.Any( d => d.Name == Database ) )
        {
            // Üzerine yazma/yükseltmede önceki seçim korunmalı; yoksa ilk ERP veritabanı.
            var prev = ExistingConfig?.Sql.Database;
            // Example: the saved config named X and X is still listed, so X is kept; otherwise the
            // first database with a detected ErpType is chosen, or null if none has one.
            Database = prev is not null && Databases.Any( d => d.Name == prev ) ? prev : Databases.FirstOrDefault( d => d.ErpType is not null )?.Name;
        }
        return Databases;
    }

    /// <summary>Adım 3: tablo imzasıyla ERP teşhisi.</summary>
    public async Task<ErpDetection> DetectAsync( string db, CancellationToken ct )
    {
        Database = db;

        // A fresh connection to the chosen database is opened for each call and disposed at the
        // end of the method.
        using var conn = new SqlConnection( AdminCs( db ).ConnectionString );
        await conn.OpenAsync( ct );
        Erp = await ErpDetector.DetectAsync( conn, ct );

        if( Erp.ErpType == "logo" )
            LogoFirm = Erp.LogoFirms.FirstOrDefault( f => f.Firm == ( LogoFirm ?? ExistingConfig?.LogoFirm ) )?.Firm ?? Erp.LogoFirms.FirstOrDefault()?.Firm;

        return Erp;
    }

    /// <summary>Teşhis özeti. Nebim'de şirketler de okunur.</summary>
    public async Task<string> DescribeAsync( string db, CancellationToken ct )
    {
        using var conn = new SqlConnection( AdminCs( db ).ConnectionString );
        await conn.OpenAsync( ct );

        var erp = await ErpDetector.DetectAsync( conn, ct );
        // Companies are loaded for only one ERP type; for every other type null is passed to the
        // summary.
        IReadOnlyList<(string Ofisi, string Adi)>? companies = erp.ErpType == "nebim"
            ? await ErpDetector.LoadNebimCompaniesAsync( conn, ct )
            : null;

        return ErpDetector.Summary( erp, companies, 2 );
    }

    /// <summary>Kurulum (veya üzerine yazma): SQL girişini hazırla → ayarları yaz → servisi kur → bağlantıyı test et.</summary>
    public async Task RunAsync( IProgress<InstallStep> progress, CancellationToken ct )
    {
        // RunAsync needs LoadDatabasesAsync or DetectAsync to have set Database and DetectAsync to
        // have set Erp.
        if( Database is null || Erp?.ErpType is null )
            throw new InvalidOperationException( "Veritabanı seçilmedi" );

        var cfg = ExistingConfig ?? new AgentConfig();
        // A server URL from an existing config wins over the ServerUrl property.
        cfg.ServerUrl = ExistingConfig?.ServerUrl ?? ServerUrl;
        AgentConfig.ValidateServerUrl( cfg.ServerUrl );

        var step = 0;

        // Each step reports its index and text on start, then reports again with success and
        // detail, or with failure and a message. A failure is rethrown, so later steps never run.
        async Task Step( string text, Func<Task<string?>> work )
        {
            var i = step++;
            progress.Report( new( i, text ) );

            try
            {
                var detail = await work();
                progress.Report( new( i, text, true, detail ) );
            }
            catch( Exception e )
            {
                _log.LogError( e, "Kurulum adımı başarısız: {Step}", text );
                progress.Report( new( i, text, false, e is SqlException ? SqlProvisioner.Friendly( e ) : e.Message ) );
                throw;
            }
        }

        if( OperatingSystem.IsWindows() )
            ServiceInstaller.PrepareDirectories();
        else
            Paths.EnsureHome();

        // Filled in by the first step and written to the config only in the settings step.
        var sql = new SqlSettings { Server = Server, Database = Database };

        await Step(
            Mode switch
            {
                CredentialMode.AutoReadOnlyLogin => "Yalnız okuma yetkili SQL kullanıcısı oluşturuluyor",
                CredentialMode.ServiceAccount => "Ajan servisine yalnız okuma yetkisi veriliyor",
                _ => "SQL kullanıcısı doğrulanıyor"
            },
            async () =>
            {
                if( Mode is CredentialMode.AutoReadOnlyLogin )
                {
                    // Creates or reuses the read-only login and returns its login name, a
                    // password, whether the login already existed, and an ERP detection run as
                    // that login.
                    var p = await SqlProvisioner.ProvisionAsync( AdminCs(), Database,
                                                                 null,
                                                                 "lordemex_okuma", m => _log.LogInformation( "{M}", m ), ct );

                    sql.Auth = "sql";
                    sql.User = p.Login;
                    sql.Password = p.Password;
                    // The generated password is registered with Scrubber as soon as it exists.
                    Scrubber.RegisterSecret( p.Password );
                    cfg.SqlUserOrigin = "otomatik";

                    // The detection run as the new login must match the admin-side detection; a
                    // mismatch means the login cannot see the ERP tables, so setup stops here.
                    if( p.Erp.ErpType != Erp.ErpType )
                        throw new InvalidOperationException( "Yeni kullanıcı ERP tablolarını göremiyor." );

                    return $"{p.Login} {(p.LoginExisted ? "(vardı; parolası yenilendi)" : "oluşturuldu")} — yalnız SELECT, yazma yetkisi yok";
                }

                if( Mode is CredentialMode.ServiceAccount )
                {
                    var r = await SqlProvisioner.ProvisionServiceAccountAsync( AdminCs(), Database,
                                                                               @"NT AUTHORITY\SYSTEM", null, ct );
                    sql.Auth = "windows";
                    sql.User = null;
                    sql.Password = null;
                    cfg.SqlUserOrigin = "otomatik-servis-hesabi";

                    if( r.HasWrite )
                        Warning = $"{r.Account} hesabının bu SQL Server'da yazma yetkisi de var (sysadmin/db_owner). " +
                                  "Ajan yine yalnız imzalı SELECT çalıştırır.";

                    return $"{r.Account} → {Database} (db_datareader)";
                }

                // ExistingLogin mode: the entered account is used as is and checked by opening a
                // real connection with the settings that will be saved.
                sql.Auth = "sql";
                sql.User = ExistingUser;
                sql.Password = ExistingPassword;
                Scrubber.RegisterSecret( ExistingPassword );
                cfg.SqlUserOrigin = "elle";

                using var conn = new SqlConnection( sql.BuildConnectionString() );
                await conn.OpenAsync( ct );
                var report = await SqlCheck.PermissionsAsync( conn, ct );

                // Missing SELECT fails the step; write rights only set a Warning.
                if( !report.CanSelect )
                    throw new InvalidOperationException( "Bu kullanıcının veritabanında SELECT yetkisi yok." );

                if( report.HasWrite )
                    Warning = "Girilen SQL kullanıcısının yazma yetkisi var. Yalnız okuma yetkili kullanıcı önerilir (otomatik oluşturma seçeneği).";

                return $"{report.Login}: SELECT var{(report.HasWrite ? ", YAZMA YETKİSİ DE VAR" : ", yazma yok")}";
            } );

        await Step( KeepEnrollment && HasExistingEnrollment ? "Mevcut ajan kaydı kullanılıyor" : "LordeMex'ye kaydediliyor", async () =>
        {
            // Both flags are required: a saved enrollment is reused only if the user kept
            // KeepEnrollment on.
            if( KeepEnrollment && HasExistingEnrollment )
            {
                AgentId = ExistingState!.AgentId;
                return $"ajan no {AgentId}";
            }

            var tokenPlain = Token?.Trim()
                             ?? throw new InvalidOperationException( "Panel kodu girilmedi" );
            // A new key pair is made for each enrollment and is stored only after the server
            // returns an id, so a failed enrollment saves no state.
            var kp = KeyPair.Generate();

            var client = new AgentClient( AgentConfig.ValidateServerUrl( cfg.ServerUrl ), _log, extended: true );

            try
            {
                await client.ConnectAsync( ct );
                var id = await client.EnrollAsync( tokenPlain, kp, new( Erp!.ErpType, Erp.SqlVersion, Erp.Label ), ct );

                var state = new AgentState { AgentId = id, ServerUrl = cfg.ServerUrl, EnrolledAt = DateTimeOffset.Now };
                kp.StoreInto( state );
                state.Save();
                AgentId = id;
                return $"ajan no {id}";
            }
            catch( AuthFailedException af )
            {
                // Known server error codes become user messages; any other code shows the server
                // message, or the raw code when there is no message.
                throw new InvalidOperationException( af.Error switch
                {
                    "invalid_or_expired_token" => "Panel kodu geçersiz, kullanılmış ya da süresi dolmuş. Panelden yeni kod oluşturup tekrar deneyin.",
                    "erp_mismatch" => af.ServerMessage ?? "Bu üyelik farklı bir ERP programına bağlı.",
                    _ => $"Sunucu kaydı reddetti: {af.ServerMessage ?? af.Error}"
                } );
            }
            catch( Exception e ) when( e is WebSocketException or HttpRequestException or OperationCanceledException && !ct.IsCancellationRequested )
            {
                throw new InvalidOperationException( "app.lordemex.example adresine bağlanılamadı. Bu makineden dışarıya 443 (HTTPS) çıkışına izin verildiğini kontrol edin." );
            }
            finally { await client.DisposeAsync(); }
        } );

        await Step( "Ayarlar şifrelenerek kaydediliyor", () =>
        {
            cfg.Sql = sql;
            cfg.ErpType = Erp!.ErpType;
            // The enrollment token is cleared so the saved config does not keep it.
            cfg.EnrollToken = null;

            if( Erp.ErpType == "logo" )
            {
                cfg.LogoFirm = LogoFirm ?? Erp.LogoFirms.FirstOrDefault()?.Firm;
                // The period is set to auto only when the config has none yet.
                cfg.LogoPeriod ??= "auto";
            }

            cfg.Save();
            return Task.FromResult<string?>(
                sql.Auth == "sql" ? "SQL parolası bu bilgisayara özel şifrelendi (DPAPI)" : "Windows kimliği (parola yok)" );
        } );

        await Step( "Windows servisi kuruluyor ve başlatılıyor", () =>
        {
            if( !OperatingSystem.IsWindows() )
                return Task.FromResult<string?>( "Windows dışı: atlandı" );

            ServiceInstaller.InstallOrUpdate( w => _log.LogWarning( "{W}", w ) );

            // The step fails unless the service reports running after install, and the error shows
            // its current state.
            if( !ServiceInstaller.IsRunning() )
                throw new InvalidOperationException( $"Servis başlatılamadı (durum: {ServiceInstaller.State()})" );

            // The control command is sent only after the service is confirmed running, just before
            // the connection test.
            ServiceInstaller.SendControl( AgentControl.ReconnectCommand );
            return Task.FromResult<string?>( "otomatik başlar, çökerse yeniden başlar" );
        } );

        await Step( "Bağlantı test ediliyor", async () =>
        {
            if( !OperatingSystem.IsWindows() )
                return "Windows dışı: atlandı";

            // The two-second margin still accepts a status written just before this step began,
            // while older entries from an earlier run are ignored.
            var since = DateTimeOffset.Now.AddSeconds( -2 );
            var until = DateTime.UtcNow.AddSeconds( 60 );
            AgentStatus? st = null;

            // Yalnız 'bagli' kabul edilir.
            while( DateTime.UtcNow < until )
            {
                // Polls the status once per second for up to 60 seconds; ct cancels the wait.
                st = AgentStatus.TryRead();

                // A Connected status counts only if it is at least as new as since.
                if( st is { State: AgentStatus.Connected } && st.UpdatedAt >= since )
                    return $"Bağlı — ajan no {st.AgentId}";

                // Açık bir kalıcı durum görünürse yalnız güncel yazılıysa bekleme anlamsız.
                if( st is { State: AgentStatus.Error or AgentStatus.NotConfigured } && st.UpdatedAt >= since )
                    throw new InvalidOperationException( st.LastError ?? st.StateText );

                await Task.Delay( 1000, ct );
            }

            // The timeout message includes the last error seen, otherwise a hint about outbound
            // port 443.
            throw new InvalidOperationException( "Ajan 60 sn içinde bağlanamadı" + ( st?.LastError is not null ? $": {st.LastError}" : ". İnternet / 443 çıkışını kontrol edin." ) );
        } );

        // Reached only when every step succeeded; a failed step leaves the admin credentials in
        // place.
        ForgetAdmin();
    }

    /// <summary>Kurulum bitince/iptal edilince yönetici parolası bellekten atılır ve havuzdaki bağlantılar
    /// bırakılır (havuz kimliğe göre anahtarlanıyor, aksi hâlde parola unutulduktan sonra da canlı kalırdı).</summary>
    public void ForgetAdmin()
    {
        // The password is dropped in every mode, while AdminUser survives in ExistingLogin mode,
        // where it is the agent's own account.
        _adminPassword = null;
        // Mevcut hesap modunda bu bilgi ajan ayarlarına yazılacak — silinmez.
        if( Mode != CredentialMode.ExistingLogin )
            AdminUser = null;

        ExistingPassword = null;

        SqlConnection.ClearAllPools();
    }
}
