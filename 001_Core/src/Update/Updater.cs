using System.Diagnostics;

using Microsoft.Extensions.Logging;

using LordeMex.Agent.Core;
using LordeMex.Agent.Diagnostics;
using LordeMex.Agent.Logging;
using LordeMex.Agent.Setup;

namespace LordeMex.Agent.Update;

/// <summary>
/// Yeni sürümü kuran geçici bir kopyadan çalışan, servisten ayrı tek seferlik bölüm.
/// Akış: servisi durdur → çalışan dosyaları çıkarılmadan önce sakla → kopyala → servisi
/// başlat → yeni sürümün durum bildirmesini ve ayakta kalmasını bekle → başarısızsa önceki
/// sürüme dön. Her adım ve sonucu dosyalara yazılır; sessiz başarısızlık yok.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Updater
{
    public static int Run(Dictionary<string, string> opts)
    {
        Paths.EnsureHome();
        using var logs = new FileLoggerProvider(Paths.LogDir, LogLevel.Information, "guncelleme", 10L * 1024 * 1024, 100L * 1024 * 1024, 14);
        var log = logs.CreateLogger("LordeMex.Guncelleyici");

        var version = opts.GetValueOrDefault("surum") ?? AgentInfo.Version;
        var from = opts.GetValueOrDefault("onceki") ?? "?";
        var source = AppContext.BaseDirectory.TrimEnd('\\', '/');
        var updatesDir = System.IO.Path.GetFullPath(Paths.UpdatesDir).TrimEnd('\\') + "\\";
        var lockPath = System.IO.Path.Combine(Paths.UpdatesDir, "uygulaniyor.lock");
        var lockOwned = false;

        try
        {
            // Yalnız update\<sürüm>\dosyalar altından çalışır; sunucudan gelen bilgi yol tuzağına çevrilemez.
            if (!(System.IO.Path.GetFullPath(source) + "\\").StartsWith(updatesDir, StringComparison.OrdinalIgnoreCase))
            {
                log.LogError("Güncelleyici yalnız {Dir} altından çalışır (şu an {Src}); durdu", updatesDir, source);
                return 2;
            }

            // Tek kopya; 15 dakikadan eski kilit takılı kalmış sayılır ve yok sayılır.
            if (System.IO.File.Exists(lockPath) && DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(lockPath) < TimeSpan.FromMinutes(15))
            {
                log.LogWarning("Başka bir güncelleme sürüyor; çıkılıyor");
                return 3;
            }
            System.IO.File.WriteAllText(lockPath, Environment.ProcessId.ToString());
            lockOwned = true;

            Thread.Sleep(3000);

            var current = Paths.InstallDir;
            var backup = System.IO.Path.Combine(Paths.UpdatesDir, "yedek");

            log.LogInformation("Güncelleme başlıyor: {From} → {To}; kaynak {Src}", from, version, source);

            // 1) Durdur; durmayan servis süreci kaldıysa sonlandır.
            ServiceInstaller.Stop(TimeSpan.FromSeconds(60));
            KillLeftoverService(log);

            // 2) Yedek + çalışan dosyalara dokunmadan önce sakla; geri dönüşün tek yolu.
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            CopyTree(current, backup, log, renameLocked: false);
            log.LogInformation("Yedek alındı: {Backup}", backup);

            var attemptedAt = DateTimeOffset.Now;
            try
            {
                // 3) Yeni sürümü kur + başlat
                CopyTree(source, current, log, renameLocked: true);
                ServiceInstaller.EnsureRecoveryOptions();
                ServiceInstaller.Start(TimeSpan.FromSeconds(60));

                // 4) Ayağa yeni sürümle kalktı mı? (Sürüm eşleşmesi + çalışır durum)
                if (!WaitHealthy(version, attemptedAt, log, out var why))
                    throw new InvalidOperationException(why);
            }
            catch (Exception e)
            {
                log.LogError(e, "Yeni sürüm ayağa kalkmadı; önceki sürüme dönülüyor");
                var rolledBack = false;
                try
                {
                    ServiceInstaller.Stop(TimeSpan.FromSeconds(60));
                    KillLeftoverService(log);
                    CopyTree(backup, current, log, renameLocked: true);
                    ServiceInstaller.Start(TimeSpan.FromSeconds(60));
                    rolledBack = true;
                    log.LogInformation("Önceki sürüm ({From}) geri yüklendi ve başlatıldı", from);
                }
                catch (Exception be)
                {
                    log.LogCritical(be, "Geri dönüş başarısız");
                }
                // Aynı başarısız sürüm her saat yeniden denenmesin.
                UpdateFiles.Block(version);
                UpdateFiles.WriteResult(new UpdateResult
                {
                    Ok = false, From = from, To = version,
                    Error = Scrubber.Scrub(e.Message, 300), RolledBack = rolledBack,
                });
                return 1;
            }

            UpdateFiles.WriteResult(new UpdateResult { Ok = true, From = from, To = version });
            log.LogInformation("Güncelleme tamam: {To} çalışıyor", version);
            return 0;
        }
        catch (Exception e)
        {
            log.LogCritical(e, "Güncelleme beklenmedik şekilde durdu");
            // Servis durmuş kalmasın: yarım kopyadan sonra bile yeniden başlatmayı dene.
            try
            {
                var st = ServiceInstaller.State();
                if (st is not null && !st.Contains("RUNNING"))
                    ServiceInstaller.Start(TimeSpan.FromSeconds(60));
            }
            catch (Exception se) { log.LogCritical(se, "Servis yeniden başlatılamadı"); }
            try { UpdateFiles.WriteResult(new UpdateResult { Ok = false, From = from, To = version, Error = Scrubber.Scrub(e.Message, 300) }); } catch { }
            return 1;
        }
        finally
        {
            if (lockOwned) try { System.IO.File.Delete(lockPath); } catch { }
            logs.Flush(TimeSpan.FromSeconds(2));
        }
    }

    /// <summary>Yeni sürüm kendi sürümünü bildirip ayakta kaldıysa true.</summary>
    private static bool WaitHealthy(string version, DateTimeOffset since, ILogger log, out string why)
    {
        var deadline = DateTime.UtcNow.AddSeconds(90);
        AgentStatus? status = null;
        while (DateTime.UtcNow < deadline)
        {
            status = AgentStatus.TryRead();
            if (status is not null && status.Version == version && status.UpdatedAt > since &&
                status.State != AgentStatus.Updating)
                break;                                   // sıradan çalışılan duruma geçti
            status = null;
            Thread.Sleep(2000);
        }
        if (status is null)
        {
            why = $"Yeni sürüm ({version}) 90 sn içinde durum bildirmedi";
            return false;
        }
        log.LogInformation("Yeni sürüm durum bildirdi: {State}", status.StateText);

        // Hemen sonra çökme döngüsü olabilir diye 30 sn daha servis yaşıyor mu bakılır.
        Thread.Sleep(30000);
        var state = ServiceInstaller.State();
        if (state is null || !state.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
        {
            why = $"Servis başladıktan sonra durdu: {state}";
            return false;
        }
        why = "";
        return true;
    }

    /// <summary>Durdurulamayan servis süreci dosyaları kilitler; durum dosyasındaki PID yalnız ajanın kendi süreciyse sonlandırılır.</summary>
    private static void KillLeftoverService(ILogger log)
    {
        var state = ServiceInstaller.State();
        if (state is null || state.Contains("STOPPED", StringComparison.OrdinalIgnoreCase)) return;
        var pid = AgentStatus.TryRead()?.Pid ?? 0;
        if (pid <= 0 || pid == Environment.ProcessId) return;
        try
        {
            using var p = Process.GetProcessById(pid);
            // Bilgi dosyasındaki PID sonradan başka bir sürecin eline geçmiş olabilir: yalnız adı tutuyorsa öldür.
            if (!p.ProcessName.Equals("SolvaNo", StringComparison.OrdinalIgnoreCase)) return;
            p.Kill(); p.WaitForExit(10000);
            log.LogWarning("Durmayan servis süreci ({Pid}) sonlandırıldı", pid);
        }
        catch { /* zaten yok */ }
    }

    /// <param name="renameLocked">Kilitli dosyayı `.eski-<zaman>` adına taşıyıp kopyayı sürdür (kurulum ve geri dönüş tarafı).
    /// False: yeniden adlandırma yok, kilit hatası denemeler bitince yükselir (yedek alma tarafı).</param>
    internal static void CopyTree(string from, string to, ILogger log, bool renameLocked)
    {
        Directory.CreateDirectory(to);
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(System.IO.Path.Combine(to, System.IO.Path.GetRelativePath(from, dir)));
        var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var rel = System.IO.Path.GetRelativePath(from, file);
            if (rel.Contains(".eski-", StringComparison.Ordinal) || rel.EndsWith(".indiriliyor", StringComparison.Ordinal)) continue;
            var dest = System.IO.Path.Combine(to, rel);
            var renamed = false;
            for (var attempt = 0; ; attempt++)
            {
                try { System.IO.File.Copy(file, dest, overwrite: true); break; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Çalışan dosyanın üzerine yazılamıyorsa dosya kenara yeniden adlandırılır.
                    if (renameLocked && !renamed && System.IO.File.Exists(dest))
                    {
                        try { System.IO.File.Move(dest, dest + ".eski-" + stamp); renamed = true; continue; }
                        catch { }
                    }
                    if (attempt >= 10) throw;
                    Thread.Sleep(1000);
                }
            }
        }
        log.LogInformation("Kopyalandı: {From} → {To}", from, to);
    }
}
