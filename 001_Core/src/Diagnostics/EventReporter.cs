using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using LordeMex.Agent.Core;

namespace LordeMex.Agent.Diagnostics;

public static class AgentEvents
{
    public static readonly EventId Update = new(3000, "update");
}

/// <summary>Sunucuya bildirilecek olay (uyarı, hata, güncelleme sonucu).</summary>
public sealed class AgentEvent
{
    [JsonPropertyName("level")] public string Level { get; set; } = "info";
    [JsonPropertyName("category")] public string Category { get; set; } = "";
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("at")] public DateTimeOffset At { get; set; } = DateTimeOffset.Now;
}

/// <summary>Olaylar bekleyen-olaylar.json kuyruğunda bekler (GUI ve güncelleyici de yazar);
/// sunucuya bağlıyken ajan gönderip kuyruğu boşaltır.</summary>
public sealed class EventReporter
{
    private const int MaxQueued = 200;
    private static string QueuePath => Paths.EventsQueueFile;

    public static EventReporter Shared { get; } = new();

    /// <summary>Yeni olay kuyruğa eklendiğinde (bu süreçte).</summary>
    public event Action? Queued;

    public void Report(string level, string category, string code, string message)
    {
        var e = new AgentEvent { Level = level, Category = category, Code = code, Message = Scrubber.Scrub(message, 2000) };
        try
        {
            WithQueue(list => { list.Add(e); if (list.Count > MaxQueued) list.RemoveRange(0, list.Count - MaxQueued); return true; });
        }
        catch { return; /* Olay yazılamazsa ajan çalışmaya devam eder. */ }
        Queued?.Invoke();
    }

    public void ReportException(string category, Exception ex, string message, string level = "error") =>
        Report(level, category, ex.GetType().Name, $"{message}: {ex.Message}");

    /// <summary>Bekleyen olayları alır ve kuyruğu boşaltır.</summary>
    public List<AgentEvent> TakeAll()
    {
        var taken = new List<AgentEvent>();
        WithQueue(list => { taken.AddRange(list); list.Clear(); return taken.Count > 0; });
        return taken;
    }

    /// <summary>Gönderilemeyen olayları kuyruğun başına geri koyar.</summary>
    public void Return(List<AgentEvent> events) =>
        WithQueue(list => { list.InsertRange(0, events); if (list.Count > MaxQueued) list.RemoveRange(MaxQueued, list.Count - MaxQueued); return true; });

    /// <summary>Kuyruk dosyası süreçler arasında kilitlenerek okunup yazılır.</summary>
    private void WithQueue(Func<List<AgentEvent>, bool> change)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(QueuePath))!);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var fs = new FileStream(QueuePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                List<AgentEvent> list;
                try { list = fs.Length == 0 ? [] : JsonSerializer.Deserialize<List<AgentEvent>>(fs) ?? []; }
                catch (JsonException) { list = []; }
                if (!change(list)) return;
                fs.SetLength(0);
                JsonSerializer.Serialize(fs, list);
                return;
            }
            catch (IOException) when (attempt < 20) { Thread.Sleep(50); }
        }
    }
}

/// <summary>Uyarı ve hata günlük kayıtlarını olay olarak sunucuya iletir.</summary>
public sealed class ReportingLoggerProvider(EventReporter reporter) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new Logger(reporter, categoryName);

    public void Dispose() { }

    private sealed class Logger(EventReporter reporter, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var message = formatter(state, exception) + (exception is null ? "" : $" ({exception.GetType().Name}: {exception.Message})");
            reporter.Report(logLevel == LogLevel.Warning ? "warning" : logLevel == LogLevel.Error ? "error" : "critical",
                category, eventId.Name ?? (eventId.Id != 0 ? eventId.Id.ToString() : "log"), message);
        }
    }
}
