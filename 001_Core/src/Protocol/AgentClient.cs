using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using LordeMex.Agent.Core;

namespace LordeMex.Agent.Protocol;

/// <summary>Panel sunucusuyla WebSocket oturumu: challenge, kayıt (enroll), kimlik doğrulama (auth)
/// ve ardından tek JSON nesneli metin çerçeveleri.</summary>
public sealed class AgentClient(Uri url, ILogger log, bool extended = false) : IAsyncDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private string _nonce = "";

    /// <summary>Kayıt yanıtı için bekleme: kurulumda 60 sn, aksi hâlde 15 sn.</summary>
    private TimeSpan AnswerTime => TimeSpan.FromSeconds(extended ? 60 : 15);

    /// <summary>Bağlanır ve sunucunun ilk çerçevesindeki challenge'ı okur.</summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        _ws.Options.SetRequestHeader("User-Agent", "SolvaNo/" + AgentInfo.Version);
        _ws.Options.SetRequestHeader("X-Protocol-Version", AgentInfo.ProtocolVersion.ToString(CultureInfo.InvariantCulture));
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
        t.CancelAfter(TimeSpan.FromSeconds(15));
        await _ws.ConnectAsync(url, t.Token);
        var hello = await ReceiveAsync(t.Token) ?? throw new WebSocketException("Sunucu bağlantıyı kapattı");
        if (RequestHandler.Str(hello, "type") != "challenge" || RequestHandler.Str(hello, "nonce") is not { } nonce)
            throw new InvalidDataException("Sunucu challenge göndermedi");
        _nonce = nonce;
        log.LogDebug("Sunucuya bağlanıldı: {Host}", url.Host);
    }

    /// <summary>Bağlantı koduyla kaydolur; sunucunun verdiği ajan numarasını döndürür.</summary>
    public async Task<long> EnrollAsync(string token, KeyPair key, EnrollInfo info, CancellationToken ct)
    {
        await SendAsync(new Dictionary<string, object?>
        {
            ["type"] = "enroll",
            ["token"] = token,
            ["public_key"] = key.PublicKeyBase64,
            ["signature"] = key.SignBase64("PP-ENROLL-v1\n" + _nonce),
            ["erp_type"] = info.ErpType,
            ["sql_version"] = info.SqlVersion,
            ["erp_version"] = info.ErpVersion,
            ["agent_version"] = AgentInfo.Version,
            ["os"] = AgentInfo.OsDescription,
        }, ct);
        var reply = await AnswerAsync("enrolled", AnswerTime, ct);
        return reply.GetProperty("agent_id").GetInt64();
    }

    /// <summary>Kayıtlı ajan olarak kimliğini kanıtlar; sunucu "ready" dönünce oturum açıktır.</summary>
    public async Task AuthenticateAsync(long agentId, KeyPair key, string? erpType, string? database, CancellationToken ct)
    {
        await SendAsync(new Dictionary<string, object?>
        {
            ["type"] = "auth",
            ["agent_id"] = agentId,
            ["signature"] = key.SignBase64($"PP-AUTH-v1\n{agentId}\n{_nonce}"),
            ["agent_version"] = AgentInfo.Version,
            ["erp_type"] = erpType,
            ["database"] = database,
        }, ct);
        await AnswerAsync("ready", TimeSpan.FromSeconds(15), ct);
    }

    public async Task SendAsync(object message, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        await _sendLock.WaitAsync(ct);
        try { await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct); }
        finally { _sendLock.Release(); }
    }

    /// <summary>Sıradaki çerçeve; sunucu bağlantıyı kapattıysa null.</summary>
    public async Task<JsonElement?> ReceiveAsync(CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) return JsonSerializer.Deserialize<JsonElement>(ms.ToArray());
        }
    }

    private async Task<JsonElement> AnswerAsync(string expected, TimeSpan wait, CancellationToken ct)
    {
        using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
        t.CancelAfter(wait);
        var reply = await ReceiveAsync(t.Token) ?? throw new WebSocketException("Sunucu bağlantıyı kapattı");
        var type = RequestHandler.Str(reply, "type");
        if (type == "auth_error")
            throw new AuthFailedException(RequestHandler.Str(reply, "error") ?? "unknown", RequestHandler.Str(reply, "message"));
        if (type != expected) throw new InvalidDataException($"Sunucudan beklenmeyen yanıt: {type}");
        return reply;
    }

    public async ValueTask DisposeAsync()
    {
        if (_ws.State == WebSocketState.Open)
        {
            try
            {
                using var t = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, t.Token);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        }
        _ws.Dispose();
    }
}
