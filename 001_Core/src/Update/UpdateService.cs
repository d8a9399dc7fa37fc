/*
 * Runs as a hosted background service that periodically fetches a signed update manifest, verifies
 * it, and decides whether a newer package should be installed. If one should, it downloads the
 * package with timed retries, extracts it into a per-version folder and starts the new executable
 * from there as a separate updater process. Status and messages go to the shared status writer so
 * the panel can show the result. The loop wakes either on a jittered timer or on a panel request
 * that releases a one-slot semaphore. The static settings are shared by every instance.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using LordeMex.Agent.Core;
using LordeMex.Agent.Diagnostics;

namespace LordeMex.Agent.Update;

/// <summary>
/// Otomatik güncelleme: panelden yayınlanan bildirimi (<c>indir/ajan/guncelleme.json</c>) okur,
/// daha yüksek sürüm varsa paketi indirip <b>imzayı, boyutu ve hash'i doğrulayıp</b> yalnız sonra
/// güncelleyiciyi başlatır. Bildirim bozuk veya eksikse ya da sürüm artmıyorsa dokunmaz. Uygulama, çalışan
/// servisi değil <c>Updates\&lt;sürüm&gt;\dosyalar</c> altındaki geçici kopyayı başlatır.
/// </summary>
public sealed partial class UpdateService : BackgroundService
{
    private readonly ILogger _log;
    /// <summary>
    /// Initial count 0 and maximum 1: any number of panel requests made during one wait collapse
    /// into a single early wake-up.
    /// </summary>
    private readonly SemaphoreSlim _trigger = new(0, 1);

    public UpdateService(ILoggerFactory lf) => _log = lf.CreateLogger("LordeMex.Guncelleme");

    /// <summary>
    /// The delay after each check is Interval plus 0 to JitterMinutes*60 seconds; with the defaults
    /// that is 1 h plus up to 600 s.
    /// </summary>
    public static TimeSpan Interval { get; set; } = TimeSpan.FromHours(1);
    public static int JitterMinutes { get; set; } = 10;

    /// <summary>İndirme başarısızlığında art arda denemeler arasındaki süre; 2 dk › 5 dk › 15 dk, sonra vazgeçilir.</summary>
    public static TimeSpan[] DownloadRetryDelays { get; set; } =
        [TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15)];

    /// <summary>Tek tur içinde kesilmeye karşı en fazla kaç kez kaldığı yerden sürdürülür.</summary>
    public static int MaxResumesPerAttempt { get; set; } = 8;

    public static Uri ManifestUrl(AgentConfig cfg)
    {
        if (!string.IsNullOrWhiteSpace(cfg.UpdateUrl)) return new Uri(cfg.UpdateUrl);
        var ws = new Uri(cfg.ServerUrl);
        var http = new UriBuilder(ws) { Scheme = ws.Scheme == "wss" ? "https" : "http", Path = "/indir/ajan/guncelleme.json", Query = "" };
        // An explicit default port, such as 443 for https, is dropped so the resulting URI has no
        // redundant port.
        if (http.Uri.IsDefaultPort) http.Port = -1;
        return http.Uri;
    }

    /// <summary>
    /// The leading slash replaces the manifest's whole path while keeping the scheme, host and
    /// port. Escaping keeps a file name such as "a b/c.zip" as a single segment ("a%20b%2Fc.zip").
    /// </summary>
    public static Uri PackageUrl(Uri manifestUrl, string file) =>
        new(manifestUrl, "/indir/dosya/" + Uri.EscapeDataString(file));

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Subscribing before the first wait lets a panel request cut the initial random delay
        // short; the handler is removed once the loop ends.
        AgentControl.UpdateCheckRequested += Trigger;
        ReportPreviousResult();
        CleanupOldFiles();
        // İlk denetim hemen değil: tüm ajanlar aynı anda sunucuya gitmesin.
        var next = TimeSpan.FromSeconds(120 + Random.Shared.Next(0, 240));
        // The first wait is 120 to 359 seconds, because the upper bound of Next is exclusive.
        while (!ct.IsCancellationRequested)
        {
            // WaitAsync returns on either a release or the timeout, and both lead to a check; only
            // cancellation of the service token leaves the loop.
            try { await _trigger.WaitAsync(next, ct); } catch (OperationCanceledException) { break; }
            // A failed check is logged and the loop continues. A cancellation ends the loop only
            // when it comes from the service token itself.
            try { await CheckAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) { _log.LogWarning(AgentEvents.Update, "Güncelleme denetimi başarısız: {Type}: {Message}", e.GetType().Name, e.Message); }
            next = Interval + TimeSpan.FromSeconds(Random.Shared.Next(0, JitterMinutes * 60 + 1));
        }
        AgentControl.UpdateCheckRequested -= Trigger;
    }

    /// <summary>Yönetici panelinden istenen denetim: bekleyen turu hemen başlatır;
    /// zaten bekleyen bir istek varsa yenisi ayrıca sayılmaz.</summary>
    public void Trigger()
    {
        // Releasing a semaphore that is already at its maximum of 1 throws, so that case is
        // ignored.
        try { _trigger.Release(); } catch (SemaphoreFullException) { /* bekleyen denetim zaten bir kez sayılacak */ }
    }

    /// <summary>Güncelleyicinin bıraktığı önceki tur sonucunu okuyup bildirir.</summary>
    private void ReportPreviousResult()
    {
        var r = UpdateFiles.TakeResult();
        if (r is null) return;
        // A failed run leaves the status at "basarisiz"; CheckAsync keeps that state rather than
        // replacing it with "guncel".
        if (r.Ok)
        {
            _log.LogInformation("Güncelleme tamam: {From} → {To}", r.From, r.To);
            EventReporter.Shared.Report("info", "update", "update_ok", $"Otomatik güncelleme tamamlandı: {r.From} → {r.To}");
            return;
        }
        _log.LogError(AgentEvents.Update, "Güncelleme {To} başarısız ({Error}); {RolledBack}",
            r.To, r.Error, r.RolledBack ? "önceki sürüme dönüldü" : "geri dönüş yapılamadı");
        StatusWriter.Shared.Update(s => { s.UpdateState = "basarisiz"; s.UpdateMessage = $"{r.To} kurulamadı, {r.From} ile devam ediliyor"; }, force: true);
    }

    /// <summary>Önceki güncellemelerin <c>.eski-*</c> yan dosyaları artık silinebilir.</summary>
    private static void CleanupOldFiles()
    {
        // Deletes the ".eski-" side files that CopyTree renames aside when targets are locked. A
        // file that still cannot be deleted stays until the next start.
        try
        {
            if (Directory.Exists(Paths.InstallDir))
                foreach (var f in Directory.GetFiles(Paths.InstallDir, "*.eski-*", SearchOption.AllDirectories))
                    try { File.Delete(f); } catch { }
        }
        catch { }
    }

    /// <summary>Bir denetim döngüsü. <paramref name="install"/> false ise paket yalnız indirilip
    /// doğrulanır; güncelleyici başlatılmaz.</summary>
    public async Task<string> CheckAsync(CancellationToken ct, bool install = true)
    {
        // The config is reloaded on every check, so turning auto_update off takes effect without a
        // restart.
        var cfg = AgentConfig.Load();
        if (!cfg.AutoUpdate) return "Otomatik güncelleme kapalı (config.json auto_update=false)";
        var url = ManifestUrl(cfg);

        using var http = NewHttp();
        using var resp = await http.GetAsync(url, ct);
        // A 404 or 503 means "no manifest yet" and is not an error. Any other non-success status
        // throws and is logged by the loop.
        if (resp.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.ServiceUnavailable)
            return "Sunucuda güncelleme bildirimi yok";
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);

        // Önce bildirimin imzası ve biçimi doğrulanır; bundan önce sürüm alanına bile bakılmaz.
        var (m, error) = UpdateVerifier.Verify(json);
        if (m is null)
        {
            _log.LogError(AgentEvents.Update, "Güncelleme bildirimi reddedildi ({Error}); paket kurulmayacak", error);
            return $"Bildirim doğrulanamadı: {error}";
        }

        var blocked = UpdateFiles.LoadBlocklist();
        // The blocklist holds versions whose updater failed earlier on this machine (see Block
        // below and in Updater).
        if (!UpdateVerifier.ShouldInstall(m, AgentInfo.Version, blocked))
        {
            // Panelde güncel durum görünsün; önceki başarısızlık bildirimi silinmez.
            StatusWriter.Shared.Update(s =>
            {
                if (s.UpdateState != "basarisiz") { s.UpdateState = "guncel"; s.UpdateMessage = $"Güncel (sunucudaki son sürüm {m.Version})"; }
            });
            // Sürüm bizden yeni ama otomatik uygulanamıyorsa (en düşük geçiş sürümü gerektiriyor ya da aynı sürüm
            // daha önce başarısız oldu) güncel gösterilmesin; panelde "Elle" diye çıksın.
            if (SemVer.TryParse(m.Version, out var newer) && newer > SemVer.Parse(AgentInfo.Version))
            {
                // The reason is chosen in order: blocked version, then empty MinFrom, then a
                // MinFrom requirement. For example, manifest 1.3.0 with min_from 1.2.5, not
                // blocked, gives the "at least 1.2.5" text.
                var why = blocked.Contains(newer.ToString()) ? "bu sürüm daha önce bu bilgisayarda başarısız oldu, atlanıyor"
                        : string.IsNullOrEmpty(m.MinFrom) ? "kurulamaz"
                        : $"bu sürüm en az {m.MinFrom} gerektirir; yeni kurulum programını bir kez elle çalıştırın";
                StatusWriter.Shared.Update(s => { s.UpdateState = "elle"; s.UpdateMessage = $"Yeni sürüm {m.Version}: {why}"; });
                return $"Yeni sürüm {m.Version} otomatik kurulmayacak: {why}";
            }
            return $"Güncel: {AgentInfo.Version} (sunucu {m.Version})";
        }
        _log.LogInformation("Yeni sürüm var: {Version} (mevcut {Current}); indiriliyor", m.Version, AgentInfo.Version);
        StatusWriter.Shared.Update(s => { s.UpdateState = "indiriliyor"; s.UpdateMessage = $"{m.Version} indiriliyor"; }, force: true);

        // Each version gets its own folder under the updates directory; the package keeps the file
        // name from the manifest.
        var dir = System.IO.Path.Combine(Paths.UpdatesDir, m.Version);
        Directory.CreateDirectory(dir);
        var zip = System.IO.Path.Combine(dir, m.Package.File);
        await DownloadWithRetryAsync(http, PackageUrl(url, m.Package.File), zip, m.Package, _log, ct);

        var extracted = System.IO.Path.Combine(dir, "dosyalar");
        UpdateFiles.SafeExtract(zip, extracted);          // yol tuzağı kontrolü burada

        var newExe = System.IO.Path.Combine(extracted, Paths.ServiceExeName);
        // A package without the service executable at its top level throws, and the loop logs that
        // check as failed.
        if (!File.Exists(newExe)) throw new InvalidDataException("Pakette SolvaNo.exe yok");
        // With install false the run stops after download, verification and extraction.
        if (!install) return $"İndirildi ve doğrulandı: {extracted}";
        if (!OperatingSystem.IsWindows()) return $"Windows dışı: güncelleme uygulanmadı ({extracted})";

        // Güncelleyici servisi durdurmadan önce durum buradan yazılır; başarısızlıkta önceki duruma dönülür.
        var prevState = AgentStatus.Starting;
        StatusWriter.Shared.Update(s => { prevState = s.State; s.State = AgentStatus.Updating; s.UpdateState = "kuruluyor"; s.UpdateMessage = $"{m.Version} kuruluyor; servis birkaç saniye içinde yeniden başlayacak"; }, force: true);

        _log.LogInformation("Güncelleyici başlatılıyor: {Version}", m.Version);
        var psi = new ProcessStartInfo(newExe)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = extracted,
        };
        // Argümanlar tek tek eklenir; kabuk üzerinden ayrıştırılmaz.
        foreach (var a in new[] { "guncelle-uygula", "--surum", m.Version, "--onceki", AgentInfo.Version }) psi.ArgumentList.Add(a);
        // exitCode stays null when the updater is still running after 90 seconds; that case counts
        // as a successful start.
        int? exitCode = null;
        try
        {
            using var p = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("süreç başlamadı");
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The updater normally stops this service, so the wait is capped at 90 seconds and
            // also ends with the service token.
            wait.CancelAfter(TimeSpan.FromSeconds(90));            // güncelleyici takılırsa ajanı bekletme
            try { await p.WaitForExitAsync(wait.Token); exitCode = p.ExitCode; }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* çıkış beklenmedi; aşağıda toparlanır */ }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.LogError(AgentEvents.Update, "Güncelleyici başlatılamadı: {Message}", e.Message);
            // A launch failure is treated as exit code -1, so the version is blocked like any
            // other failure.
            exitCode = -1;
        }

        // Only a known non-zero exit counts as failure. Updater's Run also returns 2 when it is
        // not started from the updates folder and 3 when another update holds the lock, and both
        // of those block the version here as well.
        if (exitCode is { } code && code != 0)
        {
            UpdateFiles.Block(m.Version);                         // başarısız sürüm her saat yeniden denenmesin
            _log.LogError(AgentEvents.Update, "Güncelleyici {Version} hata koduyla kapandı ({Code}); bu sürüm atlanacak, {Current} ile devam",
                m.Version, code, AgentInfo.Version);
            StatusWriter.Shared.Update(s =>
            {
                s.State = prevState; s.StateText = AgentStatus.TextFor(prevState);
                s.UpdateState = "basarisiz"; s.UpdateMessage = $"{m.Version} kurulamadı, {AgentInfo.Version} ile devam ediliyor";
            }, force: true);
            return $"Güncelleyici {m.Version} başarısız (çıkış kodu {code}); sürüm atlanacak";
        }
        return $"Güncelleyici başlatıldı: {m.Version}";
    }

    internal static HttpClient NewHttp()
    {
        // The 10-minute timeout applies to each request, including the package download. It
        // surfaces as TaskCanceledException with an inner TimeoutException, which IsRetryable
        // accepts.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SolvaNo/" + AgentInfo.Version);
        return http;
    }

    /// <summary>Ağ, G/Ç, zaman aşımı ve paket bütünlük hatalarında bekleyip yeniden dener; denemeler bitince hata yükselir.</summary>
    internal static async Task DownloadWithRetryAsync(HttpClient http, Uri url, string path, UpdatePackage pkg, ILogger log, CancellationToken ct,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // The delay can be injected so the retry timing can be replaced; by default it is
        // Task.Delay.
        delay ??= Task.Delay;
        // With three delays there are up to four tries. Failures on attempts 0, 1 and 2 wait 2, 5
        // and 15 minutes; a failure on attempt 3 fails the filter and propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await DownloadVerifiedAsync(http, url, path, pkg, ct);
                if (attempt > 0) log.LogInformation("Paket {Attempt}. denemede indirildi", attempt + 1);
                return;
            }
            catch (Exception e) when (!ct.IsCancellationRequested && attempt < DownloadRetryDelays.Length && IsRetryable(e))
            {
                var wait = DownloadRetryDelays[attempt];
                log.LogWarning(AgentEvents.Update, "Paket indirilemedi ({Type}: {Message}); {Minutes} dk sonra yeniden denenecek ({Next}/{Max})",
                    e.GetType().Name, e.Message, wait.TotalMinutes, attempt + 1, DownloadRetryDelays.Length);
                await delay(wait, ct);
            }
        }
    }

    /// <summary>
    /// Only network, I/O, integrity and timeout errors are retried. Anything else, including
    /// cancellation of the caller's token, propagates at once.
    /// </summary>
    private static bool IsRetryable(Exception e) =>
        e is HttpRequestException or IOException or InvalidDataException or TimeoutException
        or TaskCanceledException { InnerException: TimeoutException };

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lower-case hex characters.
    /// </summary>
    internal static async Task<string> Sha256FileAsync(string path, CancellationToken ct)
    {
        using var fs = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

/// <summary>
/// One package entry from the manifest: its file name, expected hash and byte size. The defaults
/// are empty strings and 0.
/// </summary>
public sealed class UpdatePackage
{
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
}

/// <summary>
/// The manifest shape read from JSON. Channel defaults to "stable" and PublishedAt may be absent.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("product")] public string Product { get; set; } = "";
    [JsonPropertyName("channel")] public string Channel { get; set; } = "stable";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("package")] public UpdatePackage Package { get; set; } = new();
    [JsonPropertyName("published_at")] public DateTimeOffset? PublishedAt { get; set; }

    /// <summary>Bu sürüme otomatik geçiş için gereken en düşük ajan sürümü; boş olabilir.</summary>
    [JsonPropertyName("min_from")] public string? MinFrom { get; set; }

    /// <summary>Kısa sürüm notu; boş olabilir.</summary>
    [JsonPropertyName("notes")] public string? Notes { get; set; }
}
