using System.Text.Json;
using LordeMex.Agent.Core;
using LordeMex.Agent.Protocol;
using LordeMex.Agent.Setup;
using LordeMex.Agent.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;

namespace LordeMex.Agent.Tests;

/// <summary>SQL Server stand-in'i (stubs/sqlserver, gerçek SQL Server değil) sınıf başına bir kez, seed'leriyle başlatır.
/// Girişler: okuyucu (db_datareader, üç veritabanında), yazar (+ db_datawriter), engelli (db_datareader + DENY SELECT).</summary>
public sealed class SqlStandIn : IDisposable
{
    public const string SaPassword = "Sa-Test-Parola-1", Password = "Okur-Parola-1", Instance = "TESTORNEK";
    private readonly string _data = Directory.CreateTempSubdirectory("sql-yedek-").FullName;
    public StubProcess Process { get; }
    public string Server => $"127.0.0.1,{Process.Port}";

    public SqlStandIn()
    {
        Process = new StubProcess("SqlServerStub", "--data", _data, "--instance", Instance, "--sa-password", SaPassword);
        Exec("master", "CREATE LOGIN [okuyucu] WITH PASSWORD = N'Okur-Parola-1'", "CREATE LOGIN [yazar] WITH PASSWORD = N'Okur-Parola-1'",
            "CREATE LOGIN [engelli] WITH PASSWORD = N'Okur-Parola-1'");
        foreach (var db in new[] { "LOGODB", "NEBIMV3", "ETIKET" })
            Exec(db, "CREATE USER [okuyucu] FOR LOGIN [okuyucu]", "ALTER ROLE db_datareader ADD MEMBER [okuyucu]");
        Exec("LOGODB", "CREATE USER [yazar] FOR LOGIN [yazar]", "ALTER ROLE db_datareader ADD MEMBER [yazar]", "ALTER ROLE db_datawriter ADD MEMBER [yazar]",
            "CREATE USER [engelli] FOR LOGIN [engelli]", "ALTER ROLE db_datareader ADD MEMBER [engelli]", "DENY SELECT TO [engelli]");
    }

    public SqlSettings Settings(string user, string? password = null, string db = "LOGODB") =>
        new() { Server = Server, Database = db, User = user, Password = password ?? (user == "sa" ? SaPassword : Password) };

    private void Exec(string db, params string[] statements)
    {
        using var conn = new SqlConnection(Settings("sa", db: db).BuildConnectionString());
        conn.Open();
        foreach (var s in statements) new SqlCommand(s, conn).ExecuteNonQuery();
    }

    public void Dispose()
    {
        SqlConnection.ClearAllPools();
        Process.Dispose();
        try { Directory.Delete(_data, true); } catch { }
    }
}

public sealed class SqlJobsTests(SqlStandIn sql) : TestHome, IClassFixture<SqlStandIn>
{
    private string[] Kur(string user, string db, params string[] more) =>
        ["kur", "--evet", "--token", "ppenr_abcdefghijklmnopqrstuvwx", "--sunucu", $"ws://127.0.0.1:{StubProcess.FreePort()}/agent",
         "--sql-sunucu", sql.Server, "--veritabani", db, "--kullanici", user, "--parola", user == "sa" ? SqlStandIn.SaPassword : SqlStandIn.Password, .. more];

    private async Task<SqlConnection> Open(string user, string db = "LOGODB")
    {
        var c = new SqlConnection(sql.Settings(user, db: db).BuildConnectionString());
        await c.OpenAsync();
        return c;
    }

    [Fact]
    public async Task Test_command_prints_database_erp_and_login_or_the_friendly_sentence()
    {
        new AgentConfig { Sql = sql.Settings("okuyucu") }.Save();
        var (code, output) = await Cli("test");
        Assert.Equal(0, code);
        Assert.Contains("Bağlandı: LOGODB — Microsoft SQL Server 2022 (RTM) - 16.0.1000.6 (X64)", output);
        Assert.Contains("ERP: Logo (Tiger / Go); oturum okuyucu; yazma yetkisi: yok", output);

        new AgentConfig { Sql = sql.Settings("okuyucu", "yanlis") }.Save();
        (code, output) = await Cli("test");
        Assert.Equal(3, code);
        Assert.Contains("Kullanıcı adı veya parola hatalı (SQL hata 18456)", output);

        new AgentConfig { Sql = sql.Settings("okuyucu", db: "YOKDB") }.Save();
        (code, output) = await Cli("test");
        Assert.Equal(3, code);
        Assert.Contains("Veritabanı bulunamadı ya da bu kullanıcının erişimi yok (4060)", output);
    }

    [Fact]
    public async Task Kur_checks_permissions_and_erp_up_to_enrolment()
    {
        var (code, output) = await Cli(Kur("sa", "LOGODB"));
        Assert.Equal(3, code);
        Assert.Contains("Bu kullanıcı yazma yetkisine sahip (sysadmin", output);
        Assert.Contains("CREATE LOGIN [lordemex_okuma]", output);

        (code, output) = await Cli(Kur("okuyucu", "LOGODB", "--firma", "2"));
        Assert.Equal(5, code);   // kayıt adımı: panel yok
        Assert.Contains("Kullanıcı yalnız okuma yetkili (önerilen).", output);
        Assert.Contains("Firma 001 ÖRNEK TEKSTİL A.Ş. — dönemler: 01, 02*", output);
        Assert.Contains("Varsayılan: firma 002, dönem 01 (otomatik: en son aktif dönem)", output);
        Assert.Contains("Sunucuya bağlanılamadı", output);

        (code, output) = await Cli(Kur("okuyucu", "LOGODB", "--donem", "1"));
        Assert.Contains("Varsayılan: firma 001, dönem 01", output);

        (code, output) = await Cli(Kur("okuyucu", "NEBIMV3"));
        Assert.Contains("Tespit edilen program: Nebim V3", output);

        (code, output) = await Cli(Kur("okuyucu", "ETIKET"));
        Assert.Equal(4, code);
        Assert.Contains("Logo veya Nebim tabloları bulunamadı", output);
    }

    [Fact]
    public async Task Setup_session_connects_lists_describes_and_provisions_the_read_only_login()
    {
        var s = new SetupSession { ServerUrl = $"ws://127.0.0.1:{StubProcess.FreePort()}/agent", Token = "ppenr_abcdefghijklmnopqrstuvwx" };
        var reader = await s.ConnectAsync(sql.Server, "okuyucu", SqlStandIn.Password, default);
        Assert.True(reader.Connected && !reader.CanProvision);
        Assert.Contains("SQL kullanıcısı oluşturamıyor", reader.Message);
        Assert.False((await s.ConnectAsync(sql.Server, null, null, default)).Connected);   // Windows kimliği: burada yok
        Assert.Equal("okuyucu ile bağlanıldı.", (await s.ConnectExistingAsync(sql.Server, "okuyucu", SqlStandIn.Password, default)).Message);

        var sa = await s.ConnectAsync(sql.Server, "sa", SqlStandIn.SaPassword, default);
        Assert.True(sa.CanProvision);
        Assert.Equal(CredentialMode.AutoReadOnlyLogin, s.Mode);
        var dbs = await s.LoadDatabasesAsync(default);
        Assert.Equal(["ETIKET:", "LOGODB:logo", "NEBIMV3:nebim"], dbs.Select(d => d.Name + ":" + d.ErpType));
        Assert.Equal("LOGODB", s.Database);
        Assert.Equal("001", (await s.DetectAsync("LOGODB", default)).LogoFirms[0].Firm);
        Assert.Equal("ÖRNEK TEKSTİL A.Ş. (dönem 01–02, aktif 02 (2026)) · ÖRNEK NAKLİYE LTD. (dönem 01, aktif 01 (2026))",
            await s.DescribeAsync("LOGODB", default));
        Assert.Equal("Merkez Mağaza (M01) · Kadıköy Şube (M02)", await s.DescribeAsync("NEBIMV3", default));

        var steps = new List<InstallStep>();
        await Assert.ThrowsAnyAsync<Exception>(() => s.RunAsync(new SyncProgress(steps.Add), default));   // kayıt adımı: panel yok
        Assert.Equal("lordemex_okuma oluşturuldu — yalnız SELECT, yazma yetkisi yok", steps.Single(x => x is { Index: 0, Ok: true }).Detail);

        // İkinci kez: giriş vardı, parola yenilenir; eski parola artık geçmez.
        var cs = SqlProvisioner.AdminConnection(sql.Server, "sa", SqlStandIn.SaPassword, "master");
        var first = await SqlProvisioner.ProvisionAsync(cs, "LOGODB", null, "lordemex_okuma", _ => { }, default);
        var second = await SqlProvisioner.ProvisionAsync(cs, "LOGODB", null, "lordemex_okuma", _ => { }, default);
        Assert.True(first.LoginExisted && second.LoginExisted);
        Assert.NotEqual(first.Password, second.Password);
        Assert.True(second.Verified is { CanSelect: true, HasWrite: false } && second.Erp.ErpType == "logo");
        var old = await Assert.ThrowsAsync<SqlException>(() => SqlCheck.TestAsync(sql.Settings("lordemex_okuma", first.Password), default));
        Assert.Equal(18456, old.Number);
    }

    private sealed class SyncProgress(Action<InstallStep> a) : IProgress<InstallStep>
    {
        public void Report(InstallStep value) => a(value);
    }

    private static readonly KeyPair Key = KeyPair.Generate();

    private RequestHandler Handler(string erp = "logo") => new(
        new AgentConfig { ErpType = erp, LogoPeriod = "auto", Sql = sql.Settings("okuyucu") },
        new TemplateVerifier([Key.PublicKeyBase64]), new VersionGuard(Path.Combine(Home, "v.json")),
        new SqlExecutor(() => sql.Settings("okuyucu").BuildConnectionString()), NullLogger.Instance);

    private static JsonElement Query(string sqlText, long version = 1, string erp = "logo", int maxRows = 100)
    {
        var schema = JsonDocument.Parse("""
            {"F": {"placement": "identifier", "pattern": "^[0-9]{3}$"}, "P": {"placement": "identifier", "pattern": "^[0-9]{2}$"},
             "bas": {"type": "date"}, "min": {"type": "decimal"}}
            """).RootElement;
        var msg = new
        {
            request_id = "r1", limits = new { max_rows = maxRows },
            @params = new { bas = "2026-01-01", min = 500 },
            template = new
            {
                code = "faturalar", version, erp_type = erp, sql = sqlText, params_schema = schema,
                signature = Key.SignBase64(TemplateVerifier.Message("faturalar", version, erp, sqlText, schema)),
                key_id = TemplateVerifier.KeyId(Key.PublicKey),
            },
        };
        return JsonSerializer.SerializeToElement(msg);
    }

    [Fact]
    public async Task Signed_query_returns_rows_identifiers_truncation_and_error_codes()
    {
        const string q = "SELECT FICHENO, DATE_, NETTOTAL FROM LG_{{F}}_{{P}}_INVOICE WHERE DATE_ >= @bas AND NETTOTAL > @min ORDER BY DATE_";
        var h = Handler();
        var r = await h.HandleQueryAsync(Query(q), default);
        Assert.True((bool)r["ok"]!, r.GetValueOrDefault("message") as string);
        Assert.Equal(["FICHENO", "DATE_", "NETTOTAL"], (List<string>)r["columns"]!);
        Assert.Equal(["F2026-0001", "F2026-0003", "F2026-0004", "F2026-0005"], ((List<object?[]>)r["rows"]!).Select(x => (string)x[0]!));
        Assert.Equal("2026-01-05", ((List<object?[]>)r["rows"]!)[0][1]);
        Assert.Equal(new Dictionary<string, string> { ["F"] = "001", ["P"] = "02" }, (Dictionary<string, string>)r["identifiers"]!);

        r = await h.HandleQueryAsync(Query(q, maxRows: 2), default);
        Assert.True((bool)r["truncated"]! && (int)r["row_count"]! == 2);

        Assert.Equal("sql_error", (await h.HandleQueryAsync(Query("SELECT YOK FROM LG_{{F}}_{{P}}_INVOICE WHERE @bas = @bas AND @min = @min", 2), default))["error"]);
        Assert.Equal("erp_mismatch", (await h.HandleQueryAsync(Query(q, 3, "nebim"), default))["error"]);
        Assert.Equal("rollback", (await h.HandleQueryAsync(Query(q, 1), default))["error"]);
        Assert.Equal("guard", (await h.HandleQueryAsync(Query("DELETE FROM LG_{{F}}_{{P}}_INVOICE WHERE @bas = @bas AND @min = @min", 4), default))["error"]);
    }

    [Fact]
    public async Task Discovery_returns_schema_companies_and_guarded_queries()
    {
        var msg = JsonSerializer.SerializeToElement(new
        {
            request_id = "d1",
            queries = new Dictionary<string, string> { ["firmalar"] = "SELECT NR, NAME FROM L_CAPIFIRM ORDER BY NR", ["sil"] = "DELETE FROM L_CAPIFIRM" },
        });
        var data = (Dictionary<string, object?>)(await Handler().HandleDiscoverAsync(msg, default))["data"]!;
        var schema = (Dictionary<string, object?>)data["schema"]!;
        Assert.Equal(("logo", "LOGODB", 6), ((string)data["erp_type"]!, (string)schema["db_name"]!, (int)schema["logo_table_count"]!));
        Assert.StartsWith("Microsoft SQL Server 2022", (string)schema["sql_version"]!);
        var firm = ((List<Dictionary<string, object>>)data["companies"]!)[0];
        Assert.Equal(["01", "02"], (List<string>)firm["periods"]);
        Assert.Equal(["02"], (List<string>)firm["active_periods"]);
        var queries = (Dictionary<string, object?>)schema["queries"]!;
        Assert.Equal(2, ((List<object?[]>)((Dictionary<string, object?>)queries["firmalar"]!)["rows"]!).Count);
        Assert.Equal("guard", ((Dictionary<string, object?>)queries["sil"]!)["error"]);
    }

    [Fact]
    public async Task Instance_discovery_finds_the_stand_in_through_sql_browser()
    {
        var found = await SqlInstanceDiscovery.DiscoverAsync(default);
        Assert.Contains(found, i => i.DataSource == @"localhost\" + SqlStandIn.Instance && i.Version == "16.0.1000.6" && i.Source == "SQL Browser");
        await using var c = new SqlConnection(new SqlSettings { Server = @"localhost\" + SqlStandIn.Instance, Database = "LOGODB", User = "okuyucu", Password = SqlStandIn.Password }.BuildConnectionString());
        await c.OpenAsync();
    }

    [Fact]
    public async Task Permission_report_tells_sysadmin_reader_writer_and_deny_apart()
    {
        async Task<PermissionReport> Perms(string user) { await using var c = await Open(user); return await SqlCheck.PermissionsAsync(c, default); }
        Assert.True((await Perms("sa")) is { IsSysadmin: true, CanSelect: true, HasWrite: true });
        Assert.True((await Perms("okuyucu")) is { Login: "okuyucu", CanSelect: true, HasWrite: false });
        Assert.True((await Perms("yazar")) is { IsWriter: true, CanInsert: true, CanAlter: false, HasWrite: true });
        Assert.True((await Perms("engelli")) is { CanSelect: false, HasWrite: false });
        Assert.False((await SqlProvisioner.ProbeAsync(SqlProvisioner.AdminConnection(sql.Server, "okuyucu", SqlStandIn.Password, "master"), default)).CanCreateLogin);
    }

    [Fact]
    public async Task Erp_detection_branches_and_default_firm_period()
    {
        foreach (var (db, erp) in new[] { ("LOGODB", "logo"), ("NEBIMV3", "nebim"), ("ETIKET", null) })
        {
            await using var c = await Open("okuyucu", db);
            Assert.Equal(erp, (await ErpDetector.DetectAsync(c, default)).ErpType);
        }

        LogoPeriod P(string nr, bool active) => new(nr, active, null, null);
        IReadOnlyList<LogoFirm> firms = [new("001", "A", [P("01", false), P("02", true), P("03", false)]), new("002", "B", [P("01", false), P("02", false)])];
        Assert.Equal(("001", "02"), ErpDetector.DefaultLogoFirmPeriod(firms, null, null));
        Assert.Equal(("001", "03"), ErpDetector.DefaultLogoFirmPeriod(firms, "1", "3"));
        Assert.Equal(("002", "02"), ErpDetector.DefaultLogoFirmPeriod(firms, "002", "auto"));   // aktif yok: en son dönem
        Assert.Null(ErpDetector.DefaultLogoFirmPeriod(firms, "009", null));
        Assert.Null(ErpDetector.DefaultLogoFirmPeriod(firms, "001", "07"));
        Assert.Null(ErpDetector.DefaultLogoFirmPeriod([], null, null));
    }
}
