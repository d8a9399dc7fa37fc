using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LordeMex.Agent.Core;
using LordeMex.Agent.Diagnostics;
using LordeMex.Agent.Protocol;
using LordeMex.Agent.Update;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LordeMex.Agent.Tests;

public sealed class UpdateTests : TestHome
{
    private readonly string _updates = Directory.CreateTempSubdirectory("guncelleme-").FullName;
    private readonly StubProcess _hub;

    public UpdateTests() => _hub = new StubProcess("HubStub", "--updates", _updates);

    public override void Dispose()
    {
        _hub.Dispose();
        Directory.Delete(_updates, true);
        base.Dispose();
    }

    private static string Envelope(KeyPair key, object manifest, string? keyId = null)
    {
        var json = JsonSerializer.Serialize(manifest);
        return JsonSerializer.Serialize(new Dictionary<string, string?>
        {
            ["format"] = "pp-update-v1",
            ["manifest"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(json)),
            ["signature"] = key.SignBase64("PP-UPDATE-v1\n" + json),
            ["key_id"] = keyId ?? TemplateVerifier.KeyId(key.PublicKey),
        });
    }

    private static object Manifest(string version = "9.1.0", string product = "SolvaNo", string? file = null,
        string sha = "", long size = 10, string? minFrom = null) => new Dictionary<string, object?>
    {
        ["product"] = product, ["version"] = version, ["min_from"] = minFrom,
        ["package"] = new { file = file ?? $"SolvaNo-Guncelleme-{version}.zip", sha256 = sha.Length > 0 ? sha : new string('a', 64), size },
    };

    [Fact]
    public async Task Update_command_reports_missing_notice_and_refuses_untrusted_one()
    {
        new AgentConfig { ServerUrl = $"ws://127.0.0.1:{_hub.Port}/agent" }.Save();
        var (code, output) = await Cli("guncelleme");
        Assert.Equal(0, code);
        Assert.Contains("Sunucuda güncelleme bildirimi yok", output);

        // Gömülü anahtar dışındaki bir anahtarla imzalı bildirim: hiçbir şey indirilmez.
        File.WriteAllText(Path.Combine(_updates, "guncelleme.json"), Envelope(KeyPair.Generate(), Manifest()));
        (code, output) = await Cli("guncelleme", "--indir");
        Assert.Contains("Bildirim doğrulanamadı: unknown_key", output);
        Assert.False(Directory.Exists(Path.Combine(Paths.UpdatesDir, "9.1.0")));

        new AgentConfig { ServerUrl = $"ws://127.0.0.1:{_hub.Port}/agent", AutoUpdate = false }.Save();
        Assert.Contains("Otomatik güncelleme kapalı", (await Cli("guncelleme")).Output);
    }

    [Fact]
    public void Verify_refusals_and_install_rules()
    {
        var key = KeyPair.Generate();
        string[] keys = [key.PublicKeyBase64];
        var (m, error) = UpdateVerifier.Verify(Envelope(key, Manifest(minFrom: "0.2.0")), keys);
        Assert.Null(error);
        Assert.Equal("9.1.0", m!.Version);

        var other = KeyPair.Generate();
        Assert.Equal("unknown_key", UpdateVerifier.Verify(Envelope(key, Manifest()), null).Error);
        Assert.Equal("bad_signature", UpdateVerifier.Verify(Envelope(other, Manifest(), TemplateVerifier.KeyId(key.PublicKey)), keys).Error);
        Assert.Equal("bad_format", UpdateVerifier.Verify("""{"format":"eski"}""", keys).Error);
        Assert.Equal("wrong_product", UpdateVerifier.Verify(Envelope(key, Manifest(product: "Baska")), keys).Error);
        Assert.Equal("bad_version", UpdateVerifier.Verify(Envelope(key, Manifest(version: "9.1")), keys).Error);
        Assert.Equal("bad_package_name", UpdateVerifier.Verify(Envelope(key, Manifest(file: "../SolvaNo.exe")), keys).Error);
        Assert.Equal("bad_package_size", UpdateVerifier.Verify(Envelope(key, Manifest(size: 0)), keys).Error);

        Assert.True(UpdateVerifier.ShouldInstall(m, "0.3.0", []));
        Assert.False(UpdateVerifier.ShouldInstall(m, "9.1.0", []));
        Assert.False(UpdateVerifier.ShouldInstall(m, "9.1.0-beta", ["9.1.0"]));
        Assert.False(UpdateVerifier.ShouldInstall(m, "0.1.9", []));         // min_from 0.2.0
        Assert.True(SemVer.Parse("9.1.0-beta") < SemVer.Parse("9.1.0"));
        Assert.True(UpdateVerifier.ShouldInstall(UpdateVerifier.Verify(Envelope(key, Manifest(version: "9.1.0-rc.10")), keys).Manifest!, "9.1.0-rc.9", []));
    }

    [Fact]
    public void Updater_leaves_a_lock_it_does_not_own()
    {
        Directory.CreateDirectory(Paths.UpdatesDir);
        var lockPath = Path.Combine(Paths.UpdatesDir, "uygulaniyor.lock");
        File.WriteAllText(lockPath, "1");
#pragma warning disable CA1416 // guncelle-uygula yalnız Windows'ta çağrılır; buradaki yol kaynak klasör denetiminde döner
        Assert.Equal(2, Updater.Run(new()));
#pragma warning restore CA1416
        Assert.True(File.Exists(lockPath));
    }

    /// <summary>İlk yanıtı yarıda keser; istenen Range başlıklarını kaydeder.</summary>
    private sealed class CuttingHandler(int cutAfter) : DelegatingHandler(new HttpClientHandler())
    {
        public readonly List<RangeHeaderValue?> Ranges = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Ranges.Add(request.Headers.Range);
            var resp = await base.SendAsync(request, ct);
            if (Ranges.Count == 1)
            {
                var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
                resp.Content = new StreamContent(new CutStream(bytes[..cutAfter]));
            }
            return resp;
        }

        private sealed class CutStream(byte[] data) : MemoryStream(data)
        {
            public override int Read(byte[] buffer, int offset, int count) =>
                Position < Length ? base.Read(buffer, offset, count) : throw new IOException("bağlantı koptu");

            public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
                Position < Length ? base.ReadAsync(buffer, ct) : throw new IOException("bağlantı koptu");
        }
    }

    [Fact]
    public async Task Package_download_resumes_and_checks_size_and_hash()
    {
        var data = RandomNumberGenerator.GetBytes(100_000);
        File.WriteAllBytes(Path.Combine(_updates, "SolvaNo-Guncelleme-9.1.0.zip"), data);
        var pkg = new UpdatePackage { File = "SolvaNo-Guncelleme-9.1.0.zip", Size = data.Length, Sha256 = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant() };
        var url = UpdateService.PackageUrl(new Uri($"http://127.0.0.1:{_hub.Port}/indir/ajan/guncelleme.json"), pkg.File);
        var target = Path.Combine(Home, pkg.File);

        using (var http = new HttpClient())
            await UpdateService.DownloadWithRetryAsync(http, url, target, pkg, NullLogger.Instance, default);
        Assert.Equal(data, File.ReadAllBytes(target));

        File.Delete(target);
        var cutting = new CuttingHandler(30_000);
        using (var http = new HttpClient(cutting))
            await UpdateService.DownloadWithRetryAsync(http, url, target, pkg, NullLogger.Instance, default);
        Assert.Equal(data, File.ReadAllBytes(target));
        Assert.Equal([null, 30_000L], cutting.Ranges.Select(r => r?.Ranges.Single().From));
        Assert.False(File.Exists(target + ".indiriliyor"));

        var delays = new List<TimeSpan>();
        pkg.Sha256 = new string('0', 64);
        using (var http = new HttpClient())
            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadWithRetryAsync(http, url, target + "2", pkg,
                NullLogger.Instance, default, (d, _) => { delays.Add(d); return Task.CompletedTask; }));
        Assert.Equal(UpdateService.DownloadRetryDelays, delays);
        Assert.False(File.Exists(target + "2.indiriliyor"));
    }

    private static async Task<List<AgentEvent>> NextEventsAsync()
    {
        for (var i = 0; i < 100; i++)
        {
            if (EventReporter.Shared.TakeAll() is { Count: > 0 } events) return events;
            await Task.Delay(100);
        }
        return [];
    }

    [Fact]
    public async Task Running_service_reports_previous_result_once_and_checks_on_request()
    {
        new AgentConfig { ServerUrl = $"ws://127.0.0.1:{_hub.Port}/agent" }.Save();
        File.WriteAllText(Path.Combine(_updates, "guncelleme.json"), Envelope(KeyPair.Generate(), Manifest()));
        UpdateFiles.WriteResult(new UpdateResult { Ok = true, From = "0.2.0", To = "0.3.0" });
        EventReporter.Shared.TakeAll();

        using var lf = LoggerFactory.Create(b => b.AddProvider(new ReportingLoggerProvider(EventReporter.Shared)));
        var service = new UpdateService(lf);
        await service.StartAsync(default);
        try
        {
            Assert.Contains(await NextEventsAsync(), e => e.Code == "update_ok");
            Assert.Null(UpdateFiles.TakeResult());

            AgentControl.RequestUpdateCheck();
            Assert.Contains(await NextEventsAsync(), e => e.Code == "update" && e.Message.Contains("unknown_key"));
        }
        finally { await service.StopAsync(default); }
    }
}
