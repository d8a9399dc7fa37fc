/*
 * Keeps one in-memory status record under a lock and writes it to the status file on each Update.
 * Touch only refreshes the timestamp and writes at most every 10 seconds. Shared is the
 * process-wide instance.
 */
using System.Text.Json;
using LordeMex.Agent.Diagnostics;

namespace LordeMex.Agent.Core;

/// <summary>Servis sürecinin durum dosyası yazarı: GUI yalnız okur.</summary>
public sealed class StatusWriter
{
    private readonly string _path;
    private readonly object _lock = new();
    private readonly AgentStatus _s = new();
    private DateTime _lastWrite = DateTime.MinValue;

    public StatusWriter(string? path = null) => _path = path ?? Paths.StatusFile;

    public AgentStatus Snapshot()
    {
        // Round-trips through JSON so the caller gets a copy that later updates cannot change.
        lock (_lock) return JsonSerializer.Deserialize<AgentStatus>(_s.Serialize())!;
    }

    /// <summary>Zaman damgasını tazeler; dosya en çok 10 saniyede bir yazılır.</summary>
    public void Touch() => Update(_ => { }, force: false);

    public void Update(Action<AgentStatus> change, bool force = true)
    {
        lock (_lock)
        {
            change(_s);
            _s.StateText = AgentStatus.TextFor(_s.State);
            _s.UpdatedAt = DateTimeOffset.Now;
            // The in-memory timestamp advances even when the write is skipped. _lastWrite moves
            // only after a successful write, so a failed write is retried on the next Touch.
            if (!force && DateTime.UtcNow - _lastWrite < TimeSpan.FromSeconds(10)) return;
            try { SecureFile.WriteAllText(_path, _s.Serialize(), false); _lastWrite = DateTime.UtcNow; }
            catch { /* Durum dosyası yazılamazsa yalnız GUI etkilenir. */ }
        }
    }

    public void SetState(string state, string? error = null) => Update(s =>
    {
        s.State = state;
        // ConnectedSince keeps its first value across repeated Connected updates and is cleared by
        // any other state. A null error leaves the previous LastError in place.
        if (state == AgentStatus.Connected) { s.ConnectedSince ??= DateTimeOffset.Now; s.NextRetryAt = null; }
        else s.ConnectedSince = null;
        if (error is not null) { s.LastError = Scrubber.Scrub(error, 400); s.LastErrorAt = DateTimeOffset.Now; }
    });

    public static StatusWriter Shared { get; } = new();
}
