using System.Runtime.Versioning;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LordeMex.Agent;
using LordeMex.Agent.Core;
using LordeMex.Agent.Diagnostics;
using LordeMex.Agent.Logging;
using LordeMex.Agent.Setup;

namespace LordeMex.Agent;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // İlk argüman komut değilse (örn. sadece --evet) komutsuz kullanım say.
        var cmd = args.Length > 0 && args[0].StartsWith("--") && args[0] != "--version" ? "" : (args.Length > 0 ? args[0].ToLowerInvariant() : "");
        var rest = args.Skip(cmd == "" ? 0 : 1).ToArray();
        var opts = ParseOpts(rest);

        using var cts = new CancellationTokenSource();
        switch (cmd)
        {
            case "servis":
            case "service":
                await RunHostAsync(console: false);
                return 0;
            case "calistir":
            case "run":
                await RunHostAsync(console: true);
                return 0;
            case "":
                if (OperatingSystem.IsWindows() && !opts.ContainsKey("evet") &&
                    File.Exists(Path.Combine(AppContext.BaseDirectory, Paths.GuiExeName)))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        Path.Combine(AppContext.BaseDirectory, Paths.GuiExeName)) { UseShellExecute = true });
                    return 0;
                }
                goto case "kur";
            case "guncelle-uygula":
                return OperatingSystem.IsWindows() ? Update.Updater.Run(opts) : 1;
            case "update":
            case "guncelleme":
                return await UpdateCheckAsync(opts.ContainsKey("indir"), cts.Token);
            case "kur":
            case "setup":
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
                try { return await new Wizard(opts).RunAsync(cts.Token); }
                catch (OperationCanceledException) { ConsoleUi.Err("İptal edildi."); return 1; }
                catch (Exception ex) { ConsoleUi.Err(ex.Message); return 1; }
                finally { if (cmd == "" && !opts.ContainsKey("evet")) { ConsoleUi.Pause(); } }
            case "status":
            case "durum":
                return Status();
            case "test":
                return await TestSqlAsync(cts.Token);
            case "yeni-kod":
                var code = args.Length > 1 ? args[1] : null;
                if (!Registration.ApplyNewCode(code))
                {
                    ConsoleUi.Err("Kod geçersiz ya da ajan kurulu değil. Paneldeki Kurulum sayfasından kodu kopyalayın.");
                    return 1;
                }
                if (OperatingSystem.IsWindows()) { ServiceInstaller.SendControl(AgentControl.ReconnectCommand); }
                Console.WriteLine("Yeni bağlantı kodu kaydedildi; ajan şimdi yeniden eşleşiyor.");
                return 0;
            case "servis-yenile":
                return RefreshService();
            case "kaldir":
            case "uninstall":
                return Uninstall(opts.ContainsKey("temizle"));
            case "sql-betigi":
                Console.WriteLine(SqlScripts.ReadOnlyUser(opts.GetValueOrDefault("veritabani") ?? "LOGO_VERITABANI", "lordemex_okuma"));
                return 0;
            case "surum":
            case "--version":
                Console.WriteLine(AgentInfo.Version);
                return 0;
            default:
                Help();
                return cmd is "yardim" or "help" ? 0 : 1;
        }
    }

    private static void Help()
    {
        ConsoleUi.Init();
        Console.WriteLine($"""
            LordeMex Ajanı {AgentInfo.Version}

            Kullanım: SolvaNo.exe [komut] [seçenekler]
              (komutsuz)    Kurulum sihirbazı (yönetici olarak çalıştırın)
              kur           Kurulum; etkileşimsiz: kur --evet --token ppenr_… --sql-sunucu . --veritabani LOGODB
                            --kullanici lordemex_okuma --parola … [--kimlik windows] [--firma 001] [--donem auto]
                            [--sunucu wss://app.lordemex.example/agent] [--yazma-yetkisine-izin]
              durum         Ayar, kayıt ve servis durumu
              test          SQL bağlantısını ve yetkileri test et
              yeni-kod KOD  Panelde kod yenilendiyse/silindiyse yeni bağlantı kodunu kaydet ve yeniden eşleş
              calistir      Ön planda çalıştır (sorun giderme; servis durdurulmuş olmalı)
              servis        Windows servisi olarak çalış (servis yöneticisi kullanır)
              kaldir        Servisi kaldır (--temizle: ayarları ve anahtarı da sil)
              sql-betigi    Salt-okunur SQL kullanıcısı betiği [--veritabani AD]
              guncelleme    Sunucuda yeni sürüm var mı (imza doğrulanır) [--indir: indir ve doğrula, kurma]
              guncelle-uygula  (iç kullanım) servis tarafından güncelleme paketinden çalıştırılır
              surum         Sürüm
            """);
    }

    private static Dictionary<string, string?> ParseOpts(string[] a)
    {
        var o = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < a.Length; i++)
        {
            if (!a[i].StartsWith("--"))
            {
                continue;
            }
            var key = a[i][2..];
            string? val = null;
            var eq = key.IndexOf('=');
            if (eq > 0)
            {
                val = key[(eq + 1)..];
                key = key[..eq];
            }
            else if (i + 1 < a.Length && !a[i + 1].StartsWith("--"))
            {
                val = a[++i];
            }
            o[key] = val;
        }
        return o;
    }

    private static async Task RunHostAsync(bool console)
    {
        Paths.EnsureHome();
        var fileLog = new FileLoggerProvider(Paths.LogDir, LogLevel.Information);
        ILogger? crashLog = null;
        CrashHandler.Install(() => crashLog, () => fileLog.Flush(TimeSpan.FromSeconds(2)));

        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory,
            Args = Array.Empty<string>(),
        });
        builder.Services.AddWindowsService(o => o.ServiceName = AgentInfo.ServiceName);
        if (OperatingSystem.IsWindows() && Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService())
        {
            AddCustomCommands(builder.Services);
        }
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(15));
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(LogLevel.Information);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Logging.AddProvider(fileLog);
        builder.Logging.AddProvider(new ReportingLoggerProvider(EventReporter.Shared));
        if (OperatingSystem.IsWindows())
        {
            AddEventLog(builder.Logging);
        }
        if (console)
        {
            builder.Logging.AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });
        }
        builder.Services.AddSingleton<Update.UpdateService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<Update.UpdateService>());
        builder.Services.AddHostedService<Protocol.AgentRunner>();

        var host = builder.Build();
        var lf = host.Services.GetRequiredService<ILoggerFactory>();
        crashLog = lf.CreateLogger("LordeMex.Ajan");
        using var watchdog = new Watchdog(lf.CreateLogger("LordeMex.Bekci"));
        await host.RunAsync();
    }

    [SupportedOSPlatform("windows")]
    private static void AddCustomCommands(IServiceCollection services)
    {
        services.AddSingleton<IHostLifetime, AgentServiceLifetime>();
    }

    private static async Task<int> UpdateCheckAsync(bool download, CancellationToken ct)
    {
        ConsoleUi.Init();
        using var lf = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Information));
        try
        {
            var r = await new Update.UpdateService(lf).CheckAsync(ct);
            if (!download && r.StartsWith("İndirildi"))
            {
                r = "Yeni sürüm indirildi ve doğrulandı (kurulum servis tarafından yapılır): " + r;
            }
            ConsoleUi.Ok(r);
            return 0;
        }
        catch (Exception ex)
        {
            ConsoleUi.Err(ex.Message);
            return 1;
        }
    }

    [SupportedOSPlatform("windows")]
    private static void AddEventLog(ILoggingBuilder logging)
    {
        logging.AddEventLog(s =>
        {
            s.SourceName = AgentInfo.EventSource;
            s.LogName = "Application";
        });
        // Olay günlüğüne her sağlık satırı yazılmaz — yalnız uyarı üstü ya da lifecycle özetleri.
        logging.AddFilter<Microsoft.Extensions.Logging.EventLog.EventLogLoggerProvider>((cat, lvl) =>
            lvl >= LogLevel.Warning || (cat == "LordeMex.Ajan.Durum" && lvl >= LogLevel.Information));
    }

    private static int Status()
    {
        ConsoleUi.Init();
        Console.WriteLine("LordeMex Ajanı " + AgentInfo.Version);
        Console.WriteLine("Ayar klasörü : " + Paths.Home);
        if (!AgentConfig.Exists())
        {
            Console.WriteLine("Ayar        : yok (kurulum yapılmamış)");
            return 1;
        }
        var cfg = AgentConfig.Load();
        var state = AgentState.TryLoad();
        Console.WriteLine("Sunucu       : " + cfg.ServerUrl);
        Console.WriteLine("ERP          : " + cfg.ErpType + (cfg.ErpType == "logo" ? $" (firma {cfg.LogoFirm ?? "ilk"}, dönem {cfg.LogoPeriod ?? "auto"})" : ""));
        Console.WriteLine($"SQL          : {cfg.Sql.Server} / {cfg.Sql.Database} ({(cfg.Sql.Auth == "windows" ? "Windows" : "SQL: " + cfg.Sql.User)})");
        Console.WriteLine("Kayıt        : " +
            (state is { AgentId: > 0 }
                ? $"ajan no {state.AgentId}, {state.EnrolledAt:dd.MM.yyyy HH:mm}"
                : (cfg.EnrollTokenProtected != null ? "kod girildi, eşleşme bekleniyor" : "yeni bağlantı kodu bekleniyor")));
        if (OperatingSystem.IsWindows())
        {
            Console.WriteLine("Servis       : " + (ServiceInstaller.State() ?? "kurulu değil"));
        }
        var lastLog = Directory.Exists(Paths.LogDir)
            ? Directory.GetFiles(Paths.LogDir, "ajan-*.log").OrderDescending().FirstOrDefault()
            : null;
        if (lastLog != null)
        {
            Console.WriteLine("Son günlük   : " + lastLog);
            using var fs = new FileStream(lastLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            foreach (var line in sr.ReadToEnd().Split('\n').Where(x => x.Length > 0).TakeLast(10))
            {
                Console.WriteLine("  " + line.TrimEnd());
            }
        }
        return 0;
    }

    private static async Task<int> TestSqlAsync(CancellationToken ct)
    {
        ConsoleUi.Init();
        var cfg = AgentConfig.Load();
        try
        {
            var r = await SqlCheck.TestAsync(cfg.Sql, ct);
            ConsoleUi.Ok("Bağlandı: " + r.Erp.DbName + " — " + r.Erp.SqlVersion);
            ConsoleUi.Ok($"ERP: {r.Erp.Label}; oturum {r.Perms.Login}; yazma yetkisi: {(r.Perms.HasWrite ? "VAR (önerilmez)" : "yok")}");
            return 0;
        }
        catch (SqlException e)
        {
            ConsoleUi.Err(SqlCheck.Friendly(e));
            return 3;
        }
    }

    private static int RefreshService()
    {
        if (!OperatingSystem.IsWindows())
        {
            return 1;
        }
        if (!ServiceInstaller.IsAdmin())
        {
            return 2;
        }
        if (!AgentConfig.Exists())
        {
            return 10;
        }
        try
        {
            ServiceInstaller.PrepareDirectories();
            ServiceInstaller.InstallOrUpdate(w => Console.Error.WriteLine(w));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    private static int Uninstall(bool purge)
    {
        ConsoleUi.Init();
        if (OperatingSystem.IsWindows())
        {
            if (!ServiceInstaller.IsAdmin())
            {
                ConsoleUi.Err("Yönetici olarak çalıştırın.");
                return 2;
            }
            ServiceInstaller.Uninstall();
            ConsoleUi.Ok("Servis kaldırıldı.");
        }
        if (purge && Directory.Exists(Paths.Root))
        {
            Directory.Delete(Paths.Root, recursive: true);
            ConsoleUi.Ok("Ayarlar ve ajan anahtarı silindi. Paneldeki ajanı da iptal edin.");
        }
        return 0;
    }
}
