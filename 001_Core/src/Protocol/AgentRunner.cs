using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LordeMex.Agent.Core;
using LordeMex.Agent.Diagnostics;
using LordeMex.Agent.Sql;

namespace LordeMex.Agent.Protocol;

/// <summary>Ajanın ana döngüsü: gerekirse kodla kaydolur, sunucuya bağlanır, sorgu ve keşif isteklerini
/// yanıtlar, bekleyen olayları gönderir; bağlantı koparsa artan aralıklarla yeniden dener.</summary>
public sealed class AgentRunner(ILogger<AgentRunner> log) : BackgroundService
{
    private static StatusWriter Status => StatusWriter.Shared;
    private int _failures;

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        log.LogInformation("LordeMex Ajanı {Version} başlatıldı ({Home})", AgentInfo.Version, Paths.Home);
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var reconnect = AgentControl.ReconnectToken;
                TimeSpan wait;
                try
                {
                    if (!AgentConfig.Exists())
                    {
                        Status.SetState(AgentStatus.NotConfigured);
                        wait = TimeSpan.FromSeconds(30);
                    }
                    else
                    {
                        await RunSessionAsync(reconnect, stop);
                        throw new WebSocketException("Sunucu bağlantıyı kapattı");
                    }
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
                catch (Exception) when (reconnect.IsCancellationRequested)
                {
                    log.LogInformation("Yeniden bağlanma istendi");
                    continue;
                }
                catch (WaitingForCodeException e)
                {
                    // Registration'ın yazdığı açıklama (ör. iptal) kod girilene dek kalır.
                    if (Status.Snapshot().State != AgentStatus.WaitingCode) Status.SetState(AgentStatus.WaitingCode, e.Message);
                    wait = TimeSpan.FromSeconds(30);
                }
                catch (AuthFailedException e)
                {
                    var d = Registration.Decide(e.Error, e.ServerMessage!);
                    log.LogWarning("Sunucu kimliği reddetti ({Error}): {Text}", e.Error, d.Text);
                    // Kod reddi yalnız kayıtta gelir; o sırada state.json zaten yoktur.
                    if (d.ClearRegistration || d.ClearCode) Registration.Reset(d.ClearCode);
                    Status.SetState(d.State, d.Text);
                    wait = d.Wait > TimeSpan.Zero ? d.Wait : Backoff(++_failures);
                }
                catch (Exception e)
                {
                    wait = Backoff(++_failures);
                    log.LogWarning("Sunucu bağlantısı kurulamadı ya da koptu: {Message}; {Seconds} sn sonra yeniden denenecek",
                        e.Message, (int)wait.TotalSeconds);
                    Status.SetState(AgentStatus.Connecting, e.Message);
                }
                Status.Update(s => s.NextRetryAt = DateTimeOffset.Now + wait);
                await WaitAsync(wait, reconnect, stop);
            }
        }
        finally
        {
            Status.SetState(AgentStatus.Stopped);
        }
    }

    /// <summary>Artan bekleme: 2, 4, 8, … en çok 60 saniye.</summary>
    internal static TimeSpan Backoff(int failures) => TimeSpan.FromSeconds(Math.Min(60, 1 << Math.Clamp(failures, 1, 6)));

    /// <summary>Bekler; durum dosyasını tazeler. Yeniden bağlanma isteği beklemeyi hemen bitirir.</summary>
    internal static async Task WaitAsync(TimeSpan wait, CancellationToken reconnect, CancellationToken stop)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(reconnect, stop);
        var until = DateTime.UtcNow + wait;
        try
        {
            for (var left = wait; left > TimeSpan.Zero; left = until - DateTime.UtcNow)
            {
                Status.Touch();
                await Task.Delay(left < TimeSpan.FromSeconds(30) ? left : TimeSpan.FromSeconds(30), linked.Token);
            }
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested) { }
    }

    private async Task RunSessionAsync(CancellationToken reconnect, CancellationToken stop)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(reconnect, stop);
        var ct = linked.Token;
        var cfg = AgentConfig.Load();
        var url = AgentConfig.ValidateServerUrl(cfg.ServerUrl);
        var state = AgentState.TryLoad();
        if (state is null && cfg.EnrollToken is null)
            throw new WaitingForCodeException("Bağlantı kodu yok. Paneldeki bağlantı kodunu girin (SolvaNo yeni-kod KOD).");
        if (Status.Snapshot().State != AgentStatus.Connecting) Status.SetState(AgentStatus.Connecting);

        if (state is null)
        {
            var key = KeyPair.Generate();
            long id;
            await using (var enroll = new AgentClient(url, log))
            {
                await enroll.ConnectAsync(ct);
                id = await enroll.EnrollAsync(cfg.EnrollToken!, key, new EnrollInfo(cfg.ErpType ?? "", "", null), ct);
            }
            state = new AgentState { AgentId = id, ServerUrl = cfg.ServerUrl, EnrolledAt = DateTimeOffset.Now };
            key.StoreInto(state);
            state.Save();
            cfg.EnrollToken = null;
            cfg.Save();
            log.LogInformation("Kayıt başarılı: ajan no {AgentId}", id);
        }

        await using var client = new AgentClient(url, log);
        await client.ConnectAsync(ct);
        await client.AuthenticateAsync(state.AgentId, KeyPair.LoadFrom(state), cfg.ErpType, cfg.Sql.Database, ct);
        _failures = 0;
        Status.Update(s =>
        {
            s.AgentId = state.AgentId;
            s.ServerHost = url.Host;
            s.ErpType = cfg.ErpType;
            s.Database = cfg.Sql.Database;
        }, force: false);
        Status.SetState(AgentStatus.Connected);
        log.LogInformation("Sunucuya bağlandı: ajan no {AgentId}, {Host}", state.AgentId, url.Host);

        var handler = new RequestHandler(cfg, new TemplateVerifier(), new VersionGuard(),
            new SqlExecutor(() => cfg.Sql.BuildConnectionString()), log);
        using var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var wake = new SemaphoreSlim(0);
        Action queued = () => wake.Release();
        EventReporter.Shared.Queued += queued;
        var pump = PumpAsync(client, wake, session);
        try
        {
            while (await client.ReceiveAsync(session.Token) is { } msg)
            {
                switch (RequestHandler.Str(msg, "type"))
                {
                    case "ping":
                        await client.SendAsync(new Dictionary<string, object?> { ["type"] = "pong" }, session.Token);
                        break;
                    case "query" or "discover":
                        _ = HandleAsync(client, handler, msg, session.Token);
                        break;
                    default:
                        log.LogDebug("Bilinmeyen mesaj: {Type}", RequestHandler.Str(msg, "type"));
                        break;
                }
            }
        }
        finally
        {
            EventReporter.Shared.Queued -= queued;
            session.Cancel();
            await pump;
        }
    }

    /// <summary>Bekleyen olayları gönderir ve durum dosyasını en çok 30 saniyede bir tazeler.</summary>
    private static async Task PumpAsync(AgentClient client, SemaphoreSlim wake, CancellationTokenSource session)
    {
        try
        {
            while (true)
            {
                Status.Touch();
                // Başka süreçlerin (GUI, güncelleyici) kuyruğa yazdıkları da bu turda gider.
                var events = EventReporter.Shared.TakeAll();
                if (events.Count > 0)
                {
                    try { await client.SendAsync(new Dictionary<string, object?> { ["type"] = "events", ["events"] = events }, session.Token); }
                    catch { EventReporter.Shared.Return(events); throw; }   // gönderilemeyenler kuyruğa geri döner
                }
                await wake.WaitAsync(TimeSpan.FromSeconds(30), session.Token);
            }
        }
        catch (Exception) when (session.IsCancellationRequested) { }
        catch (Exception) { session.Cancel(); }
    }

    private async Task HandleAsync(AgentClient client, RequestHandler handler, JsonElement msg, CancellationToken ct)
    {
        var query = RequestHandler.Str(msg, "type") == "query";
        Dictionary<string, object?> reply;
        try
        {
            reply = query ? await handler.HandleQueryAsync(msg, ct) : await handler.HandleDiscoverAsync(msg, ct);
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            log.LogWarning("İstek işlenemedi: {Message}", e.Message);
            reply = new()
            {
                ["type"] = query ? "result" : "discovery",
                ["request_id"] = RequestHandler.Str(msg, "request_id"),
                ["ok"] = false,
                ["error"] = e is SqlException ? "sql_error" : "agent_error",
                ["message"] = e.Message,
            };
        }
        catch (OperationCanceledException) { return; }
        var ok = reply.GetValueOrDefault("ok") is not false;
        Status.Update(s =>
        {
            if (ok) s.QueriesOk++; else s.QueriesFailed++;
            s.LastQueryAt = DateTimeOffset.Now;
        });
        try { await client.SendAsync(reply, ct); }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }
}
