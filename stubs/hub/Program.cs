// stubs/hub — panel sunucusunun yerine geçen deneme sunucusu (stand-in); gerçek panel sunucusu DEĞİLDİR.
// Yalnız 127.0.0.1'de dinler. Yaptıkları:
//  - /agent WebSocket: challenge, komut satırındaki kodlarla kayıt (her kod bir kez), Ed25519 imza denetimi,
//    auth -> ready ya da auth_error; bağlı ajanların events çerçevelerini olay günlüğüne yazar.
//  - /control: bir ajana tek mesaj (query/discover/ping) gönderip yanıtını döndürür, ajanı iptal eder,
//    kod ekler, ajanları ve olay günlüğünü listeler.
//  - --updates klasörünü /indir/ajan/guncelleme.json ve /indir/dosya/<dosya> altında (HTTP Range ile) sunar.
// Ajanlar (no, açık anahtar, iptal) ve kodlar --data verilirse <data>/hub.json'da, yoksa bellekte tutulur.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

var opt = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
var port = int.Parse(opt.GetValueOrDefault("port") ?? "8765");
var updates = opt.GetValueOrDefault("updates");
var hub = new Hub(opt.GetValueOrDefault("data"),
    (opt.GetValueOrDefault("codes") ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
app.UseWebSockets();

app.Map("/agent", async ctx =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    using var end = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
    await hub.RunAsync(ws, end.Token);
});
app.MapGet("/control/agents", hub.List);
app.MapPost("/control/agents/{id:long}/send", async (long id, JsonObject msg) =>
{
    try { return await hub.SendAsync(id, msg) is { } reply ? Results.Json(reply) : Results.NotFound(new { error = "Ajan bağlı değil" }); }
    catch (TimeoutException) { return Results.Json(new { error = "Ajan yanıt vermedi" }, statusCode: 504); }
    catch (WebSocketException e) { return Results.Json(new { error = "Bağlantı koptu: " + e.Message }, statusCode: 502); }
});
app.MapPost("/control/agents/{id:long}/revoke", (long id) =>
    hub.Revoke(id) ? Results.Ok(new { revoked = id }) : Results.NotFound(new { error = "Ajan yok" }));
app.MapPost("/control/codes/{code}", (string code) => { hub.AddCode(code); return Results.Ok(new { added = code }); });
app.MapGet("/control/events", hub.EventList);
app.MapGet("/indir/ajan/guncelleme.json", () => Serve("guncelleme.json"));
app.MapGet("/indir/dosya/{file}", (string file) => Serve(file));

Console.WriteLine($"Panel sunucusu yerine geçen deneme sunucusu: ws://127.0.0.1:{port}/agent (kontrol: http://127.0.0.1:{port}/control)");
app.Run();

IResult Serve(string name)
{
    var path = updates is null ? null : Path.GetFullPath(Path.Combine(updates, Path.GetFileName(name)));
    return path is not null && File.Exists(path)
        ? Results.File(path, name.EndsWith(".json") ? "application/json" : "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
}

sealed class Hub
{
    private sealed class Conn(WebSocket ws)
    {
        public readonly WebSocket Ws = ws;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode>> Pending = new();
        public async Task SendAsync(JsonNode msg)
        {
            await SendLock.WaitAsync();
            try { await Ws.SendAsync(Encoding.UTF8.GetBytes(msg.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { SendLock.Release(); }
        }
    }

    private readonly string? _file;
    private readonly object _lock = new();
    private readonly JsonObject _data;   // {next_id, agents:{id:{public_key, revoked}}, codes:[], used_codes:[]}
    private readonly ConcurrentDictionary<long, Conn> _conns = new();
    private readonly List<JsonNode> _events = new();

    public Hub(string? dataDir, string[] codes)
    {
        if (dataDir is not null) { Directory.CreateDirectory(dataDir); _file = Path.Combine(dataDir, "hub.json"); }
        _data = _file is not null && File.Exists(_file)
            ? JsonNode.Parse(File.ReadAllText(_file))!.AsObject()
            : new JsonObject { ["next_id"] = 0L, ["agents"] = new JsonObject(), ["codes"] = new JsonArray(), ["used_codes"] = new JsonArray() };
        foreach (var c in codes) AddCode(c);
    }

    private JsonObject Agents => _data["agents"]!.AsObject();
    private List<string> Codes(string key) => _data[key]!.AsArray().Select(n => n!.GetValue<string>()).ToList();

    private void Save()
    {
        if (_file is not null) File.WriteAllText(_file, _data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public void AddCode(string code)
    {
        lock (_lock)
        {
            if (Codes("used_codes").Contains(code) || Codes("codes").Contains(code)) return;
            _data["codes"]!.AsArray().Add(code);
            Save();
        }
    }

    public object List()
    {
        lock (_lock)
            return Agents.Select(a => new { agent_id = long.Parse(a.Key), revoked = (bool)a.Value!["revoked"]!,
                connected = _conns.ContainsKey(long.Parse(a.Key)) }).ToList();
    }

    public object EventList() { lock (_events) return _events.Select(e => e.DeepClone()).ToList(); }

    public bool Revoke(long id)
    {
        lock (_lock)
        {
            if (Agents[id.ToString()] is not JsonObject a) return false;
            a["revoked"] = true;
            Save();
        }
        if (_conns.TryGetValue(id, out var c)) c.Ws.Abort();
        Console.WriteLine($"Ajan {id} iptal edildi.");
        return true;
    }

    public async Task<JsonNode?> SendAsync(long id, JsonObject msg)
    {
        if (!_conns.TryGetValue(id, out var c)) return null;
        string key;
        if ((string?)msg["type"] == "ping") key = "ping";
        else { msg["request_id"] ??= Guid.NewGuid().ToString("N"); key = (string)msg["request_id"]!; }
        var tcs = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        c.Pending[key] = tcs;
        try
        {
            await c.SendAsync(msg);
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally { c.Pending.TryRemove(key, out _); }
    }

    public async Task RunAsync(WebSocket ws, CancellationToken ct)
    {
        var conn = new Conn(ws);
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        await conn.SendAsync(new JsonObject { ["type"] = "challenge", ["nonce"] = nonce });
        using var first = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var hello = await ReceiveAsync(ws, CancellationTokenSource.CreateLinkedTokenSource(ct, first.Token).Token);
        if (hello is null) return;

        string? error;
        long id = 0;
        lock (_lock)
        {
            if ((string?)hello["type"] == "enroll")
            {
                var token = (string?)hello["token"] ?? "";
                var pk = (string?)hello["public_key"] ?? "";
                error = !Codes("codes").Contains(token) ? "invalid_or_expired_token"
                    : !Verify(pk, "PP-ENROLL-v1\n" + nonce, (string?)hello["signature"]) ? "unauthorized" : null;
                if (error is null)
                {
                    _data["codes"] = new JsonArray(Codes("codes").Where(x => x != token).Select(x => (JsonNode)x!).ToArray());
                    _data["used_codes"]!.AsArray().Add(token);
                    id = (long)_data["next_id"]! + 1;
                    _data["next_id"] = id;
                    Agents[id.ToString()] = new JsonObject { ["public_key"] = pk, ["revoked"] = false };
                    Save();
                }
            }
            else
            {
                id = hello["agent_id"]?.GetValue<long>() ?? 0;
                var a = (string?)hello["type"] == "auth" ? Agents[id.ToString()] : null;
                error = a is null ? "unauthorized"
                    : (bool)a["revoked"]! ? "revoked"
                    : !Verify((string)a["public_key"]!, $"PP-AUTH-v1\n{id}\n{nonce}", (string?)hello["signature"]) ? "unauthorized" : null;
            }
        }
        if (error is not null)
        {
            Console.WriteLine($"Reddedildi ({hello["type"]}): {error}");
            await conn.SendAsync(new JsonObject { ["type"] = "auth_error", ["error"] = error, ["message"] = null });
            await CloseAsync(ws);
            return;
        }
        if ((string?)hello["type"] == "enroll")
        {
            Console.WriteLine($"Kayıt: ajan no {id} ({hello["erp_type"]}, {hello["agent_version"]}, {hello["os"]})");
            await conn.SendAsync(new JsonObject { ["type"] = "enrolled", ["agent_id"] = id });
            await CloseAsync(ws);
            return;
        }

        await conn.SendAsync(new JsonObject { ["type"] = "ready" });
        Console.WriteLine($"Bağlandı: ajan no {id} ({hello["erp_type"]}, {hello["database"]}, {hello["agent_version"]})");
        if (_conns.TryGetValue(id, out var old)) old.Ws.Abort();
        _conns[id] = conn;
        try
        {
            while (await ReceiveAsync(ws, ct) is { } msg)
            {
                if ((string?)msg["type"] == "events")
                {
                    foreach (var e in msg["events"]?.AsArray() ?? [])
                    {
                        var ev = e!.DeepClone().AsObject();
                        ev["agent_id"] = id;
                        lock (_events) _events.Add(ev);
                        Console.WriteLine($"Olay [ajan {id}] {ev["level"]} {ev["category"]}/{ev["code"]}: {ev["message"]}");
                    }
                    continue;
                }
                var key = (string?)msg["type"] == "pong" ? "ping" : (string?)msg["request_id"];
                if (key is not null && conn.Pending.TryRemove(key, out var tcs)) tcs.TrySetResult(msg);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            _conns.TryRemove(new KeyValuePair<long, Conn>(id, conn));
            foreach (var p in conn.Pending.Values) p.TrySetException(new WebSocketException("bağlantı kapandı"));
            Console.WriteLine($"Ayrıldı: ajan no {id}");
        }
    }

    private static async Task<JsonNode?> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var buf = new byte[16384];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
            if (r.EndOfMessage) return JsonNode.Parse(ms.ToArray());
        }
    }

    private static async Task CloseAsync(WebSocket ws)
    {
        try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, new CancellationTokenSource(2000).Token); } catch { }
    }

    private static bool Verify(string publicKeyB64, string message, string? signatureB64)
    {
        try
        {
            var v = new Ed25519Signer();
            v.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKeyB64), 0));
            var bytes = Encoding.UTF8.GetBytes(message);
            v.BlockUpdate(bytes, 0, bytes.Length);
            return v.VerifySignature(Convert.FromBase64String(signatureB64 ?? ""));
        }
        catch (Exception e) when (e is FormatException or ArgumentException) { return false; }
    }
}
