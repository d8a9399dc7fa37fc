using System.IO.Compression;
using System.Text.Json;
using LordeMex.Agent.Core;
using LordeMex.Agent.Logging;
using LordeMex.Agent.Protocol;
using LordeMex.Agent.Sql;
using LordeMex.Agent.Update;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace LordeMex.Agent.Tests;

public sealed class CliCommandTests : TestHome
{
    [Fact]
    public async Task Version_help_and_unknown_command()
    {
        Assert.Equal((0, AgentInfo.Version), ((await Cli("surum")).Code, (await Cli("surum")).Output.Trim()));
        Assert.Equal((0, AgentInfo.Version), ((await Cli("--version")).Code, (await Cli("--version")).Output.Trim()));
        var help = await Cli("yardim");
        Assert.Equal(0, help.Code);
        Assert.Contains("sql-betigi", help.Output);
        var unknown = await Cli("bilinmeyen");
        Assert.Equal(1, unknown.Code);
        Assert.Contains("Kullanım:", unknown.Output);
    }

    [Fact]
    public async Task Sql_script_names_the_database()
    {
        var (code, output) = await Cli("sql-betigi", "--veritabani", "LOGODB");
        Assert.Equal(0, code);
        Assert.Contains("USE [LOGODB];", output);
        Assert.Contains("CREATE LOGIN [lordemex_okuma]", output);
    }

    [Fact]
    public async Task Status_without_and_with_config()
    {
        var none = await Cli("durum");
        Assert.Equal(1, none.Code);
        Assert.Contains("yok (kurulum yapılmamış)", none.Output);

        new AgentConfig { ErpType = "logo", Sql = { Server = "sql1", Database = "LOGODB", User = "okuma" } }.Save();
        Directory.CreateDirectory(Paths.LogDir);
        File.WriteAllText(Path.Combine(Paths.LogDir, "ajan-20260101.log"), "eski satır\n");
        File.WriteAllText(Path.Combine(Paths.LogDir, "ajan-20260102.log"), "son satır\n");
        var (code, output) = await Cli("durum");
        Assert.Equal(0, code);
        Assert.Contains("sql1 / LOGODB (SQL: okuma)", output);
        Assert.Contains("yeni bağlantı kodu bekleniyor", output);
        Assert.Contains("son satır", output);
        Assert.DoesNotContain("eski satır", output);
    }

    [Fact]
    public async Task New_code_is_saved_and_drops_the_enrolment()
    {
        Assert.Equal(1, (await Cli("yeni-kod", "ppenr_abcdefghijklmnopqrstu")).Code);   // ayar yok
        new AgentConfig().Save();
        new AgentState { AgentId = 7 }.Save();
        Assert.Equal(1, (await Cli("yeni-kod", "abc")).Code);
        Assert.True(File.Exists(Paths.StateFile));

        Assert.Equal(0, (await Cli("yeni-kod", "ppenr_abcdefghijklmnopqrstu")).Code);
        Assert.False(File.Exists(Paths.StateFile));
        Assert.Equal("ppenr_abcdefghijklmnopqrstu", AgentConfig.Load().EnrollToken);
        Assert.DoesNotContain("ppenr_", File.ReadAllText(Paths.ConfigFile));
    }

    [Fact]
    public async Task Uninstall_purge_removes_the_settings_folder()
    {
        new AgentConfig().Save();
        Assert.Equal(0, (await Cli("kaldir", "--temizle")).Code);
        Assert.False(Directory.Exists(Home));
    }
    [Fact]
    public async Task Run_without_config_waits_for_setup_and_stops_on_ctrl_c()
    {
        var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, Environment = { ["PP_AGENT_HOME"] = Home } };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SolvaNo.dll"));
        psi.ArgumentList.Add("calistir");
        using var p = System.Diagnostics.Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        for (var i = 0; i < 100 && AgentStatus.TryRead()?.State != AgentStatus.NotConfigured; i++) await Task.Delay(100);
        Assert.Equal(AgentStatus.NotConfigured, AgentStatus.TryRead()?.State);

        System.Diagnostics.Process.Start("kill", ["-INT", p.Id.ToString()])!.WaitForExit();
        Assert.True(p.WaitForExit(20_000));
        Assert.Equal(0, p.ExitCode);
        Assert.Equal(AgentStatus.Stopped, AgentStatus.TryRead()?.State);
        Assert.NotEmpty(Directory.GetFiles(Paths.LogDir, "ajan-*.log"));
        Assert.Contains("başlatıldı", await output);
    }

    [Fact]
    public void Log_keeps_writing_after_the_next_file_fails_to_open()
    {
        using (var logs = new FileLoggerProvider(Paths.LogDir, LogLevel.Information, "ajan", 10))
        {
            var log = logs.CreateLogger("Deneme");
            log.LogInformation("ilk satır");
            var next = Directory.CreateDirectory(Path.Combine(Paths.LogDir, $"ajan-{DateTime.Now:yyyyMMdd}_1.log"));
            log.LogInformation("yazılamayan satır");
            next.Delete();
            log.LogInformation("sonraki satır");
        }
        Assert.Contains("sonraki satır", string.Concat(Directory.GetFiles(Paths.LogDir, "ajan-*.log").Select(File.ReadAllText)));
    }
}

public sealed class CoreRulesTests : TestHome
{
    [Theory]
    [InlineData("SELECT 1", null)]
    [InlineData("WITH x AS (SELECT 1 a) SELECT a FROM x;", null)]
    [InlineData("SELECT 'DROP TABLE x' AS t -- DELETE", null)]
    [InlineData("SELECT 1; SELECT 2", "Birden fazla ifade yasak")]
    [InlineData("SELECT '--' AS a; SELECT 2", "Birden fazla ifade yasak")]
    [InlineData("UPDATE t SET a = 1", "Sorgu SELECT veya WITH ile başlamalı")]
    [InlineData("SELECT * INTO kopya FROM t", "Yasak anahtar kelime: INTO")]
    [InlineData("SELECT * FROM t WHERE 1 = xp_cmdshell", "Sistem prosedürü yasak: xp_cmdshell")]
    public void SqlGuard_allows_only_one_select(string sql, string? why) => Assert.Equal(why, SqlGuard.Check(sql));

    private static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void ParamBinder_types_identifiers_and_refusals()
    {
        var schema = J("""
            {"F":{"placement":"identifier","pattern":"^[0-9]{3}$"},"P":{"placement":"identifier","pattern":"^[0-9]{2}$"},
             "d":{"type":"date"},"n":{"type":"int"},"b":{"type":"bool"},"m":{"type":"decimal"},"s":{"type":"string","pattern":"^[A-Z]+$"}}
            """);
        var seen = new List<string>();
        var bound = ParamBinder.Bind("SELECT * FROM LG_{{F}}_{{P}}_STLINE WHERE a=@n", schema,
            J("""{"d":"2026-01-31","n":"42","b":true,"m":"1.5","s":"ABC"}"""),
            (name, given, done) => { seen.Add(name); return name == "F" ? "001" : done["F"] == "001" ? "02" : "99"; });
        Assert.Equal("SELECT * FROM LG_001_02_STLINE WHERE a=@n", bound.Sql);
        Assert.Equal(["F", "P"], seen);
        var p = bound.Parameters.ToDictionary(x => x.ParameterName, x => x.Value);
        Assert.Equal(new DateTime(2026, 1, 31), p["@d"]);
        Assert.Equal(42L, p["@n"]);
        Assert.Equal(true, p["@b"]);
        Assert.Equal(1.5m, p["@m"]);
        Assert.Equal("ABC", p["@s"]);

        string Reject(string sql, string sch, string prm, string ident = "001")
            => Assert.Throws<AgentRejectException>(() => ParamBinder.Bind(sql, J(sch), J(prm), (_, _, _) => ident)).Code;
        Assert.Equal("unknown_param", Reject("SELECT 1", """{"a":{"type":"int"}}""", """{"b":1}"""));
        Assert.Equal("bad_param", Reject("SELECT 1", """{"a":{"type":"int"}}""", """{"a":"x"}"""));
        Assert.Equal("bad_param", Reject("SELECT 1", """{"s":{"type":"string","pattern":"^[0-9]+$"}}""", """{"s":"x"}"""));
        Assert.Equal("bad_param_type", Reject("SELECT 1", """{"a":{"type":"blob"}}""", "{}"));
        Assert.Equal("bad_identifier", Reject("SELECT {{F}}", """{"F":{"placement":"identifier","pattern":".*"}}""", "{}", "1;--"));
        Assert.Equal("unresolved_placeholder", Reject("SELECT {{X}}", "[]", "{}"));
    }

    [Fact]
    public void TemplateVerifier_accepts_only_untampered_templates_signed_by_known_keys()
    {
        var key = KeyPair.Generate();
        var verifier = new TemplateVerifier([key.PublicKeyBase64]);
        var keyId = TemplateVerifier.KeyId(key.PublicKey);
        var schema = J("""{"b":{"type":"int"},"a":{"type":"string"}}""");
        var sig = key.SignBase64(TemplateVerifier.Message("satis", 3, "logo", "SELECT 1", schema));

        Assert.Null(verifier.Verify("satis", 3, "logo", "SELECT 1", schema, sig, keyId));
        // Şemanın anahtar sırası ve boşlukları imzayı etkilemez (kanonik JSON).
        Assert.Null(verifier.Verify("satis", 3, "logo", "SELECT 1", J("""{ "a": {"type":"string"}, "b": {"type":"int"} }"""), sig, null));
        Assert.Equal("unsigned", verifier.Verify("satis", 3, "logo", "SELECT 1", schema, null, keyId));
        Assert.Equal("unknown_key", verifier.Verify("satis", 3, "logo", "SELECT 1", schema, sig, "0123456789abcdef"));
        Assert.Equal("unknown_key", new TemplateVerifier().Verify("satis", 3, "logo", "SELECT 1", schema, sig, keyId));
        Assert.Equal("bad_signature", verifier.Verify("satis", 3, "logo", "SELECT 2", schema, sig, keyId));
        Assert.Equal("bad_signature", verifier.Verify("satis", 3, "logo", "SELECT 1", J("""{"b":{"type":"string"}}"""), sig, keyId));
        Assert.Equal("bad_signature", verifier.Verify("satis", 4, "logo", "SELECT 1", schema, sig, keyId));
    }

    [Fact]
    public void VersionGuard_refuses_rollback_across_restarts()
    {
        var guard = new VersionGuard();
        Assert.True(guard.CheckAndRecord("satis", 3));
        Assert.True(guard.CheckAndRecord("satis", 3));
        Assert.True(new VersionGuard().CheckAndRecord("satis", 4));
        Assert.False(new VersionGuard().CheckAndRecord("satis", 3));
        Assert.True(guard.CheckAndRecord("stok", 1));
    }

    [Fact]
    public void Registration_rules()
    {
        Assert.Equal("ppenr_abcdefghij0123456789", Registration.Normalize("  ppenr_abcdefghij0123456789 "));
        Assert.Null(Registration.Normalize("ppenr_kisa"));
        Assert.Null(Registration.Normalize("ppenr_abcdefghij0123456789!"));

        var revoked = Registration.Decide("revoked", null!);
        Assert.Equal((AgentStatus.WaitingCode, true, true), (revoked.State, revoked.ClearRegistration, revoked.ClearCode));
        var inUse = Registration.Decide("code_in_use", "başka makine");
        Assert.Equal((AgentStatus.WaitingCode, "başka makine", false, true), (inUse.State, inUse.Text, inUse.ClearRegistration, inUse.ClearCode));
        var unauthorized = Registration.Decide("unauthorized", null!);
        Assert.Equal((AgentStatus.Error, false, false), (unauthorized.State, unauthorized.ClearRegistration, unauthorized.ClearCode));
        Assert.Contains("(tuhaf)", Registration.Decide("tuhaf", null!).Text);

        new AgentConfig().Save();
        new AgentState { AgentId = 3 }.Save();
        Assert.True(Registration.ApplyNewCode("ppenr_abcdefghij0123456789"));
        new AgentState { AgentId = 4 }.Save();
        Registration.Reset(clearCode: false);
        Assert.False(File.Exists(Paths.StateFile));
        Assert.NotNull(AgentConfig.Load().EnrollToken);
        Registration.Reset(clearCode: true);
        Assert.Null(AgentConfig.Load().EnrollToken);
    }

    [Fact]
    public void Secrets_round_trip_and_stay_out_of_config_text()
    {
        Assert.Equal("gizli-şifre", SecretProtector.UnprotectString(SecretProtector.ProtectString("gizli-şifre")));
        var key = KeyPair.Generate();
        var st = new AgentState { AgentId = 1 };
        key.StoreInto(st);
        Assert.Equal(key.PublicKeyBase64, KeyPair.LoadFrom(st).PublicKeyBase64);

        var cfg = new AgentConfig { Sql = { Password = "P@ss;w0rd" } };
        cfg.Save();
        Assert.DoesNotContain("P@ss", File.ReadAllText(Paths.ConfigFile));
        Assert.Equal("P@ss;w0rd", AgentConfig.Load().Sql.Password);
        Assert.Throws<ArgumentException>(() => AgentConfig.ValidateServerUrl("ws://panel.example/agent"));
        Assert.Equal("localhost", AgentConfig.ValidateServerUrl("ws://localhost:5000/agent").Host);
    }

    [Fact]
    public void SafeExtract_refuses_entries_outside_the_folder()
    {
        var zip = Path.Combine(Home, "p.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(z.CreateEntry("SolvaNo.exe").Open())) w.Write("x");
            z.CreateEntry("../kacak.txt");
        }
        Assert.Throws<InvalidDataException>(() => UpdateFiles.SafeExtract(zip, Path.Combine(Home, "dosyalar")));
        Assert.False(File.Exists(Path.Combine(Home, "kacak.txt")));
    }
}
