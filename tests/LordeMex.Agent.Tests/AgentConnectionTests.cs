using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using LordeMex.Agent.Core;
using LordeMex.Agent.Diagnostics;
using LordeMex.Agent.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LordeMex.Agent.Tests;

/// <summary>stubs/hub (panel sunucusunun stand-in'i) sabit port ve veri klasörüyle; durdurulup yeniden başlatılabilir.</summary>
public sealed class HubProcess : IDisposable
{
    public int Port { get; } = StubProcess.FreePort();
    public string Url => $"ws://127.0.0.1:{Port}/agent";
    private readonly string _data = Directory.CreateTempSubdirectory("hub-").FullName;
    private readonly HttpClient _http = new();
    private StubProcess? _p;

    public HubProcess(params string[] codes)
    {
        _http.BaseAddress = new Uri($"http://127.0.0.1:{Port}/control/");
        Start(codes);
    }

    public void Start(params string[] codes) =>
        _p = new StubProcess("HubStub", Port, "--data", _data, "--codes", string.Join(',', codes));

    public void Stop()
    {
        _p?.Dispose();
        _p = null;
    }

    public async Task<JsonElement> Send(long agentId, object message)
    {
        var r = await _http.PostAsJsonAsync($"agents/{agentId}/send", message);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }

    public Task Revoke(long agentId) => _http.PostAsync($"agents/{agentId}/revoke", null);
    public Task AddCode(string code) => _http.PostAsync($"codes/{code}", null);
    public Task<JsonElement> Events() => _http.GetFromJsonAsync<JsonElement>("events");

    public void Dispose()
    {
        Stop();
        _http.Dispose();
        try { Directory.Delete(_data, true); } catch { }
    }
}

public sealed class AgentConnectionTests : TestHome
{
    private static string NewCode() => "ppenr_" + Guid.NewGuid().ToString("N");
    private readonly string _code = NewCode();
    private readonly HubProcess _hub;
    private readonly ILoggerFactory _logs = LoggerFactory.Create(b => b.AddProvider(new ReportingLoggerProvider(EventReporter.Shared)));
    private AgentRunner? _runner;

    public AgentConnectionTests() => _hub = new HubProcess(_code);

    public override void Dispose()
    {
        _runner?.StopAsync(CancellationToken.None).Wait();
        _hub.Dispose();
        _logs.Dispose();
        base.Dispose();
    }

    private static AgentStatus Status => StatusWriter.Shared.Snapshot();

    private static async Task Until(Func<bool> ok, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !ok(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, "beklenen durum gelmedi: " + Status.State + " " + Status.LastError);
    }

    /// <summary>Kurulmuş ajan: ayarlar (SQL erişilemez bir portta) ve isteğe bağlı kod; ajan döngüsü başlar.</summary>
    private async Task Run(string? code, bool writeConfig = true)
    {
        if (writeConfig)
            new AgentConfig
            {
                ServerUrl = _hub.Url, ErpType = "logo", EnrollToken = code,
                Sql = new SqlSettings { Server = "127.0.0.1," + StubProcess.FreePort(), Database = "LOGODB", User = "sa", Password = "x" },
            }.Save();
        _runner = new AgentRunner(_logs.CreateLogger<AgentRunner>());
        await _runner.StartAsync(CancellationToken.None);
    }

    private async Task<long> Connected()
    {
        await Until(() => Status.State == AgentStatus.Connected && AgentState.TryLoad() is not null);
        return AgentState.TryLoad()!.AgentId;
    }

    [Fact]
    public async Task Enrol_returns_agent_id_once_per_code_and_fails_without_hub()
    {
        await using (var c = new AgentClient(new Uri(_hub.Url), NullLogger.Instance, extended: true))
        {
            await c.ConnectAsync(default);
            Assert.True(await c.EnrollAsync(_code, KeyPair.Generate(), new EnrollInfo("logo", "16.0", null), default) > 0);
        }
        await using (var c = new AgentClient(new Uri(_hub.Url), NullLogger.Instance))
        {
            await c.ConnectAsync(default);
            var e = await Assert.ThrowsAsync<AuthFailedException>(() => c.EnrollAsync(_code, KeyPair.Generate(), new EnrollInfo("logo", "16.0", null), default));
            Assert.Equal("invalid_or_expired_token", e.Error);
        }
        _hub.Stop();
        await using var down = new AgentClient(new Uri(_hub.Url), NullLogger.Instance);
        await Assert.ThrowsAsync<WebSocketException>(() => down.ConnectAsync(default));
    }

    [Fact]
    public async Task Runner_enrols_with_code_connects_and_reports_bagli_then_durdu()
    {
        await Run(_code);
        var id = await Connected();
        var s = Status;
        Assert.Equal((id, "127.0.0.1", "logo", "LOGODB"), (s.AgentId!.Value, s.ServerHost!, s.ErpType!, s.Database!));
        Assert.True(s.IsFresh);
        Assert.Null(AgentConfig.Load().EnrollToken);
        await _runner!.StopAsync(default);
        Assert.Equal(AgentStatus.Stopped, Status.State);
    }

    [Fact]
    public async Task Query_signed_by_unknown_key_is_refused_before_sql_and_ping_gets_pong()
    {
        await Run(_code);
        var id = await Connected();
        var failed = Status.QueriesFailed;
        var reply = await _hub.Send(id, new
        {
            type = "query",
            template = new { code = "t1", version = 1, erp_type = "logo", sql = "SELECT 1", params_schema = new { },
                signature = Convert.ToBase64String(new byte[64]), key_id = "00112233aabbccdd" },
            @params = new { },
        });
        Assert.Equal("unknown_key", reply.GetProperty("error").GetString());
        Assert.False(string.IsNullOrEmpty(reply.GetProperty("request_id").GetString()));
        await Until(() => Status.QueriesFailed == failed + 1 && Status.LastQueryAt is not null);
        Assert.Equal("pong", (await _hub.Send(id, new { type = "ping" })).GetProperty("type").GetString());
    }

    [Fact]
    public async Task Hub_restart_gives_baglaniyor_with_retry_time_then_bagli()
    {
        await Run(_code);
        await Connected();
        _hub.Stop();
        await Until(() => Status.State == AgentStatus.Connecting && Status.NextRetryAt is not null);
        _hub.Start();
        await Connected();
    }

    [Fact]
    public async Task New_code_and_reconnect_enrols_again_with_new_id()
    {
        await Run(_code);
        var first = await Connected();
        var next = NewCode();
        await _hub.AddCode(next);
        Assert.True(Registration.ApplyNewCode(next));
        AgentControl.RequestReconnect();
        await Until(() => AgentState.TryLoad()?.AgentId > first && Status.State == AgentStatus.Connected);
        Assert.Null(AgentConfig.Load().EnrollToken);
    }

    [Fact]
    public async Task Revoked_agent_waits_for_code_with_registration_cleared()
    {
        await Run(_code);
        var id = await Connected();
        await _hub.Revoke(id);
        await Until(() => Status.State == AgentStatus.WaitingCode);
        Assert.Equal(Registration.Decide("revoked", null!).Text, Status.LastError);
        Assert.Null(AgentState.TryLoad());
        Assert.Null(AgentConfig.Load().EnrollToken);
    }

    [Fact]
    public async Task Queued_and_logged_events_reach_hub_and_queue_empties()
    {
        new EventReporter().Report("error", "gui", "baska_surec", "GUI olayı");
        await Run(_code);
        await Connected();
        _logs.CreateLogger("Deneme").LogWarning("Ajan uyarısı");
        var messages = new List<string?>();
        for (var i = 0; i < 100 && messages.Count < 2; i++)
        {
            await Task.Delay(200);
            messages = (await _hub.Events()).EnumerateArray().Select(e => e.GetProperty("message").GetString()).ToList();
        }
        Assert.Contains("GUI olayı", messages);
        Assert.Contains("Ajan uyarısı", messages);
        Assert.Empty(EventReporter.Shared.TakeAll());
    }

    [Fact]
    public async Task Rejected_code_clears_only_the_code()
    {
        await Run(NewCode());
        await Until(() => Status.State == AgentStatus.WaitingCode);
        Assert.Equal(Registration.Decide("invalid_or_expired_token", null!).Text, Status.LastError);
        Assert.Null(AgentConfig.Load().EnrollToken);
        Assert.Equal("LOGODB", AgentConfig.Load().Sql.Database);
    }

    [Fact]
    public async Task Unknown_agent_is_error_and_keeps_registration()
    {
        var st = new AgentState { AgentId = 99, ServerUrl = _hub.Url };
        KeyPair.Generate().StoreInto(st);
        st.Save();
        await Run(null);
        await Until(() => Status.State == AgentStatus.Error);
        Assert.Equal(Registration.Decide("unauthorized", null!).Text, Status.LastError);
        Assert.Equal(99, AgentState.TryLoad()!.AgentId);
    }

    [Fact]
    public async Task No_config_is_kurulmamis_and_no_code_is_kod_bekleniyor()
    {
        await Run(null, writeConfig: false);
        await Until(() => Status.State == AgentStatus.NotConfigured);
        await _runner!.StopAsync(default);
        await Run(null);
        await Until(() => Status.State == AgentStatus.WaitingCode);
    }

    [Fact]
    public async Task Backoff_grows_to_a_minute_and_reconnect_ends_the_wait()
    {
        Assert.Equal(new[] { 2, 4, 8, 16, 32, 60, 60 }, Enumerable.Range(1, 7).Select(n => (int)AgentRunner.Backoff(n).TotalSeconds));
        var wait = AgentRunner.WaitAsync(TimeSpan.FromMinutes(5), AgentControl.ReconnectToken, default);
        AgentControl.RequestReconnect();
        Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(5000)));
    }
}
