/*
 * Runs the agent setup as one linear sequence: an admin and directory check, loading any saved
 * state and config, then getting a token, testing the SQL connection, detecting the ERP, enrolling
 * with the server and installing the service. Each value comes from the options dictionary first
 * and falls back to a console prompt, and with the `evet` option a missing value throws instead of
 * prompting. A failed step returns early with a code: 2 for admin or token, 3 for SQL, 4 for ERP,
 * 5 for the server and 6 for the service, while 0 means success. Config is saved only after
 * enrollment succeeds or is skipped.
 */
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using LordeMex.Agent.Core;
using LordeMex.Agent.Protocol;
using LordeMex.Agent.Sql;

namespace LordeMex.Agent.Setup;

/// <summary>Windows kurulum sihirbazı: token al → SQL bağlantısını doğrula → ERP tespit et → kaydet → servis kur.</summary>
public sealed class Wizard
{
    /// <summary>
    /// Keys are option names without the leading `--` (Opt adds it in its error text); the
    /// dictionary is changed during the run when SQL entries are removed for a retry.
    /// </summary>
    private readonly Dictionary<string, string> options;
    public Wizard(Dictionary<string, string> opts) => options = opts;

    /// <summary>
    /// Only the presence of the `evet` key counts, whatever its value.
    /// </summary>
    private bool NonInteractive => options.ContainsKey("evet");

    /// <summary>
    /// An option with an empty value counts as missing, so it falls through to the throw or the
    /// prompt.
    /// </summary>
    private string Opt(string key, Func<string> ask)
    {
        if (options.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v)) return v;
        if (NonInteractive) throw new ArgumentException($"--{key} gerekli");
        return ask();
    }

    public async Task<int> RunAsync(CancellationToken ct)
    {
        ConsoleUi.Init();
        Console.WriteLine();
        ConsoleUi.Color(ConsoleColor.White, () => Console.WriteLine($"  LordeMex Ajanı {AgentInfo.Version} — Kurulum"));
        ConsoleUi.Info("Bu sihirbaz ajanı Logo / Nebim SQL sunucunuza Windows servisi olarak kurar.");
        ConsoleUi.Info("Ajan yalnız dışarıya (443/HTTPS) bağlanır; port açmanız gerekmez. Yalnız imzalı SELECT sorguları çalışır.");

        // On Windows, a non-admin run stops with code 2 before anything is written.
        if (OperatingSystem.IsWindows() && !ServiceInstaller.IsAdmin())
        {
            ConsoleUi.Err("Yönetici olarak çalıştırın (sağ tık → Yönetici olarak çalıştır).");
            return 2;
        }

        if (OperatingSystem.IsWindows()) ServiceInstaller.PrepareDirectories();
        else { Paths.EnsureHome(); SecureFile.LockDownDirectory(Paths.Home); }

        var state = AgentState.TryLoad();
        var cfg = AgentConfig.Exists() ? AgentConfig.Load() : new AgentConfig();
        var reenroll = true;

        // Only a saved state with a positive `AgentId` counts as an existing registration.
        if (state is { AgentId: > 0 })
        {
            ConsoleUi.Warn($"Bu makinede kayıtlı bir ajan var (ajan no {state.AgentId}).");
            // Without prompts the existing registration is kept unless a `token` option is given;
            // interactively the default answer keeps it.
            if (NonInteractive ? !options.ContainsKey("token") : ConsoleUi.YesNo("Mevcut kaydı koruyup yalnız ayarları/servisi güncelleyeyim mi?", true))
                reenroll = false;
        }

        // ---------- 1. Token + sunucu ----------
        ConsoleUi.Title("1/4 Panel token'ı");
        // The `sunucu` option overrides the saved URL, and it is validated here before any SQL
        // work so a bad URL fails early.
        cfg.ServerUrl = options.GetValueOrDefault("sunucu") ?? cfg.ServerUrl;
        AgentConfig.ValidateServerUrl(cfg.ServerUrl);

        string? token = null;
        if (reenroll)
        {
            ConsoleUi.Info("Panel → Yönetim → Ajanlar → \"Kayıt token'ı oluştur\" ile aldığınız ppenr_ ile başlayan kodu yapıştırın.");
            // Interactively this repeats until the token matches `TokenRe`; non-interactively Opt
            // would return the same value each time, so a mismatch returns 2 at once.
            while (true)
            {
                token = Opt("token", () => ConsoleUi.Ask("Token")).Trim();
                if (SetupSession.TokenRe.IsMatch(token)) break;
                ConsoleUi.Err("Token ppenr_ ile başlamalı (panelden kopyalayın).");
                if (NonInteractive) return 2;
            }
        }
        else ConsoleUi.Ok("Mevcut ajan kaydı kullanılacak.");

        // ---------- 2. SQL ----------
        ConsoleUi.Title("2/4 SQL Server bağlantısı");
        SqlCheck.Result test;
        // Only a `SqlException` is retried here; an `ArgumentException` from Opt or AskSql leaves
        // `RunAsync` entirely.
        while (true)
        {
            try
            {
                AskSql(cfg.Sql);
                ConsoleUi.Info("Bağlantı test ediliyor…");
                test = await SqlCheck.TestAsync(cfg.Sql, ct);
            }
            catch (SqlException e)
            {
                ConsoleUi.Err(SqlCheck.Friendly(e));
                if (NonInteractive || !ConsoleUi.YesNo("Bilgileri yeniden girmek ister misiniz?", true)) return 3;
                // Removing these options makes the next AskSql prompt again instead of reusing the
                // failed values; `kimlik` is kept, so the auth choice carries over.
                options.Remove("sql-sunucu"); options.Remove("veritabani"); options.Remove("kullanici"); options.Remove("parola");
                continue;
            }
            break;
        }
        ConsoleUi.Ok($"Bağlandı: {test.Erp.DbName} — {test.Erp.SqlVersion}");
        ConsoleUi.Ok($"Oturum: {test.Perms.Login}");
        if (!test.Perms.CanSelect) { ConsoleUi.Err("Bu kullanıcının veritabanında SELECT yetkisi yok (db_datareader verin)."); return 3; }
        // `extra` lists every flag that grants write access, for example `sysadmin,
        // INSERT/UPDATE/DELETE`.
        if (test.Perms.HasWrite)
        {
            var extra = new List<string>();
            if (test.Perms.IsSysadmin) extra.Add("sysadmin");
            if (test.Perms.IsDbOwner) extra.Add("db_owner");
            if (test.Perms.IsWriter) extra.Add("db_datawriter");
            if (test.Perms.CanInsert || test.Perms.CanUpdate || test.Perms.CanDelete) extra.Add("INSERT/UPDATE/DELETE");
            if (test.Perms.CanAlter) extra.Add("ALTER");
            ConsoleUi.Warn($"Bu kullanıcı yazma yetkisine sahip ({string.Join(", ", extra)}).");
            ConsoleUi.Warn("Ajan zaten yalnız imzalı SELECT çalıştırır; yine de yalnız okuma yetkili ayrı bir kullanıcı önerilir:");
            Console.WriteLine();
            Console.WriteLine(SqlScripts.ReadOnlyUser(test.Erp.DbName));
            // Without prompts, a write-capable user needs the `yazma-yetkisine-izin` option;
            // interactively the default answer is no, which ends with 3.
            if (NonInteractive ? !options.ContainsKey("yazma-yetkisine-izin") : !ConsoleUi.YesNo("Bu kullanıcıyla devam edilsin mi?", false)) return 3;
        }
        else ConsoleUi.Ok("Kullanıcı yalnız okuma yetkili (önerilen).");

        if (cfg.Sql.Auth == "windows")
            ConsoleUi.Warn("Windows kimlik doğrulaması: servis 'Yerel Sistem' (LocalSystem) hesabıyla çalışır. SQL aynı makinedeyse [NT AUTHORITY\\SYSTEM], başka makinedeyse [ALANADI\\BILGISAYARADI$] hesabına db_datareader verin. SQL kullanıcısı daha kolaydır.");

        // ---------- 3. ERP ----------
        ConsoleUi.Title("3/4 ERP programı");
        if (test.Erp.ErpType is null)
        {
            ConsoleUi.Err($"Bu veritabanında Logo veya Nebim tabloları bulunamadı ({test.Erp.Label}). Doğru veritabanını seçtiğinizden emin olun.");
            return 4;
        }
        cfg.ErpType = test.Erp.ErpType;
        ConsoleUi.Ok($"Tespit edilen program: {test.Erp.Label}");

        if (cfg.ErpType == "logo")
        {
            if (test.Erp.LogoFirms.Count == 0) { ConsoleUi.Err("L_CAPIPERIOD'da firma/dönem bulunamadı."); return 4; }
            foreach (var f in test.Erp.LogoFirms)
                ConsoleUi.Info($"Firma {f.Firm} {f.Name} — dönemler: {string.Join(", ", f.Periods.Select(p => p.Period + (p.Active ? "*" : "")))}");
            // A `firma` option is left-padded to three digits, so `1` matches firm `001`; no match
            // gives -1 and code 4, and without the option a non-interactive run takes the first
            // firm.
            if (test.Erp.LogoFirms.Count > 1)
            {
                var idx = options.TryGetValue("firma", out var fo) && fo is not null
                    ? test.Erp.LogoFirms.ToList().FindIndex(x => x.Firm == fo.PadLeft(3, '0'))
                    : NonInteractive ? 0 : ConsoleUi.Choose("Raporlarda varsayılan firma", test.Erp.LogoFirms.Select(x => $"{x.Firm} {x.Name}").ToList(), 0);
                if (idx < 0) { ConsoleUi.Err("Firma bulunamadı"); return 4; }
                cfg.LogoFirm = test.Erp.LogoFirms[idx].Firm;
            }
            else cfg.LogoFirm = test.Erp.LogoFirms[0].Firm;

            // The period text is stored as given, and `DefaultLogoFirmPeriod` resolves it against
            // the detected firms; a null result ends with 4.
            var period = options.GetValueOrDefault("donem") ?? "auto";
            cfg.LogoPeriod = period;
            var def = ErpDetector.DefaultLogoFirmPeriod(test.Erp.LogoFirms, cfg.LogoFirm, period);
            if (!def.HasValue) { ConsoleUi.Err("Varsayılan dönem belirlenemedi"); return 4; }
            ConsoleUi.Ok($"Varsayılan: firma {def.Value.firm}, dönem {def.Value.period}{(period == "auto" ? " (otomatik: en son aktif dönem)" : "")}");
        }

        // ---------- 4. Enroll + servis ----------
        ConsoleUi.Title("4/4 Sunucuya kayıt ve servis");
        // When the existing registration is kept, no key or state is created and `token` stays
        // null.
        if (reenroll)
        {
            try
            {
                // A fresh key pair is made per enrollment, and the state holding it is saved only
                // after `EnrollAsync` returns an agent id.
                var key = KeyPair.Generate();
                var client = new AgentClient(AgentConfig.ValidateServerUrl(cfg.ServerUrl), NullLogger.Instance, extended: true);
                // The client is disposed whether or not enrollment succeeds.
                try
                {
                    ConsoleUi.Info($"{cfg.ServerUrl} adresine bağlanılıyor…");
                    await client.ConnectAsync(ct);
                    // `token` is non-null here because the reenroll branch of step 1 only exits
                    // its loop with a matching token.
                    var agentId = await client.EnrollAsync(token!, key,
                        new EnrollInfo(cfg.ErpType!, test.Erp.SqlVersion, test.Erp.Label), ct);
                    var st = new AgentState { AgentId = agentId, ServerUrl = cfg.ServerUrl, EnrolledAt = DateTimeOffset.Now };
                    key.StoreInto(st);
                    st.Save();
                    ConsoleUi.Ok($"Kayıt başarılı: ajan no {agentId}");
                }
                finally { await client.DisposeAsync(); }
            }
            catch (AuthFailedException e)
            {
                var msg = e.Error switch
                {
                    "invalid_or_expired_token" => "Token geçersiz, kullanılmış ya da süresi dolmuş. Panelden yeni token oluşturun.",
                    "erp_mismatch" => e.ServerMessage ?? "Bu üyelik farklı bir ERP programına bağlı.",
                    _ => $"Sunucu kaydı reddetti: {e.ServerMessage ?? e.Error}",
                };
                ConsoleUi.Err(msg);
                return 5;
            }
            catch (Exception e) when (e is WebSocketException or HttpRequestException or OperationCanceledException)
            {
                ConsoleUi.Err($"Sunucuya bağlanılamadı: {e.Message}");
                ConsoleUi.Info("Bu sunucudan dışarıya 443 (HTTPS) çıkışına izin verildiğini ve app.panel.example adresinin açıldığını kontrol edin.");
                return 5;
            }
        }

        cfg.EnrollToken = null; // token artık state'te; secret'ı config'de tutma
        // On the keep-existing path the config is still rewritten with the new SQL and ERP
        // settings.
        cfg.Save();
        ConsoleUi.Ok($"Ayarlar kaydedildi: {Paths.ConfigFile} (parola şifreli)");

        if (OperatingSystem.IsWindows())
        {
            try
            {
                // Installer warnings are shown, and any exception from install or start ends with
                // code 6.
                ServiceInstaller.InstallOrUpdate(m => ConsoleUi.Warn(m));
                ConsoleUi.Ok($"Windows servisi kuruldu ve başlatıldı: LordeMex Ajanı ({ServiceInstaller.State()})");
                ConsoleUi.Info($"Günlükler: {Paths.LogDir} ve Olay Görüntüleyicisi → Uygulama → SolvaNo");
            }
            catch (Exception e)
            {
                ConsoleUi.Err($"Servis kurulamadı: {e.Message}");
                return 6;
            }
        }
        else ConsoleUi.Warn("Windows dışı sistem: servis kurulmadı. Ön planda çalıştırmak için: SolvaNo calistir");

        Console.WriteLine();
        ConsoleUi.Ok("Kurulum tamam. Birkaç saniye içinde panelde ajan \"Çevrimiçi\" görünmelidir.");
        return 0;
    }

    /// <summary>
    /// Fills the settings object in place, offering each current value as the prompt default.
    /// </summary>
    private void AskSql(SqlSettings s)
    {
        s.Server = Opt("sql-sunucu", () => ConsoleUi.Ask("SQL sunucu adı (ör. localhost, SUNUCU\\LOGO)", string.IsNullOrEmpty(s.Server) ? "localhost" : s.Server));
        // `kimlik` wins if given; without prompts, a `kullanici` option implies SQL auth and
        // otherwise Windows auth; interactively, choice 0 means SQL.
        var auth = options.GetValueOrDefault("kimlik")
                   ?? (NonInteractive ? (options.ContainsKey("kullanici") ? "sql" : "windows")
                                      : ConsoleUi.Choose("Kimlik doğrulama", ["SQL kullanıcısı (önerilen)", "Windows kimlik doğrulaması"], s.Auth == "windows" ? 1 : 0) == 0 ? "sql" : "windows");
        // Any auth value other than `windows`, such as a mistyped `kimlik`, becomes `sql`.
        s.Auth = auth == "windows" ? "windows" : "sql";
        if (s.Auth == "sql")
        {
            s.User = Opt("kullanici", () => ConsoleUi.Ask("SQL kullanıcı adı", s.User ?? "lordemex_okuma"));
            s.Password = Opt("parola", () => ConsoleUi.AskSecret("SQL parolası"));
        }
        else { s.User = null; s.Password = null; }

        if (options.TryGetValue("veritabani", out var db) && !string.IsNullOrEmpty(db)) { s.Database = db; return; }
        if (NonInteractive) throw new ArgumentException("--veritabani gerekli");

        try
        {
            // Blocks on the listing with `CancellationToken.None`, so the run's token does not
            // cancel it.
            var dbs = SqlCheck.DatabasesAsync(s, CancellationToken.None).GetAwaiter().GetResult();
            if (dbs.Count > 0)
            {
                ConsoleUi.Info("Erişilebilen veritabanları:");
                // The current database is preselected; if it is not listed, FindIndex gives -1 and
                // `Math.Max` turns that into 0.
                var cur = Math.Max(0, dbs.FindIndex(d => d.Equals(s.Database, StringComparison.OrdinalIgnoreCase)));
                s.Database = dbs[ConsoleUi.Choose("Logo / Nebim veritabanı", dbs, cur)];
                return;
            }
        }
        catch (SqlException e) { ConsoleUi.Warn("Veritabanı listesi alınamadı: " + SqlCheck.Friendly(e)); }
        // Reached when the list is empty or could not be fetched, so the name is then typed in by
        // hand.
        s.Database = ConsoleUi.Ask("Veritabanı adı", string.IsNullOrEmpty(s.Database) ? null : s.Database);
    }
}
