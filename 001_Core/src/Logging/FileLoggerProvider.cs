using System.Text;
using Microsoft.Extensions.Logging;
using LordeMex.Agent.Diagnostics;

namespace LordeMex.Agent.Logging;

/// <summary>Günlük dosyaları: <c>{prefix}-yyyyMMdd.log</c> (dosya büyürse <c>_1</c>, <c>_2</c> …).
/// Eski dosyalar gün ve toplam boyut sınırına göre silinir.</summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _dir;
    private readonly LogLevel _min;
    private readonly string _prefix;
    private readonly long _maxFileBytes;
    private readonly long _maxTotalBytes;
    private readonly int _keepDays;
    private readonly object _lock = new();
    private StreamWriter? _writer;
    private string? _day;
    private int _part;

    public FileLoggerProvider(string dir, LogLevel minLevel, string prefix = "ajan",
        long maxFileBytes = 10L * 1024 * 1024, long maxTotalBytes = 100L * 1024 * 1024, int keepDays = 14)
    {
        _dir = dir;
        _min = minLevel;
        _prefix = prefix;
        _maxFileBytes = maxFileBytes;
        _maxTotalBytes = maxTotalBytes;
        _keepDays = keepDays;
        Directory.CreateDirectory(dir);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Flush(TimeSpan timeout)
    {
        if (!Monitor.TryEnter(_lock, timeout)) return;
        try { _writer?.Flush(); } catch { } finally { Monitor.Exit(_lock); }
    }

    public void Dispose()
    {
        lock (_lock) { _writer?.Dispose(); _writer = null; }
    }

    private static string Level(LogLevel l) => l switch
    {
        LogLevel.Trace => "IZL", LogLevel.Debug => "AYK", LogLevel.Information => "BLG",
        LogLevel.Warning => "UYR", LogLevel.Error => "HTA", _ => "KRT",
    };

    private void Write(LogLevel level, string category, string message, Exception? ex)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {Level(level)} {category}: {message}"
                   + (ex is null ? "" : Environment.NewLine + ex);
        line = Scrubber.Scrub(line, 16_000);
        lock (_lock)
        {
            try
            {
                var day = DateTime.Now.ToString("yyyyMMdd");
                if (_writer is null || _day != day || _writer.BaseStream.Length >= _maxFileBytes) Open(day);
                _writer!.WriteLine(line);
                _writer.Flush();
            }
            catch { /* Günlük yazılamazsa ajan çalışmaya devam eder. */ }
        }
    }

    private void Open(string day)
    {
        _writer?.Dispose();
        _writer = null;
        if (_day != day) { _day = day; _part = 0; }
        string path;
        while (true)
        {
            path = Path.Combine(_dir, $"{_prefix}-{day}{(_part == 0 ? "" : "_" + _part)}.log");
            if (!File.Exists(path) || new FileInfo(path).Length < _maxFileBytes) break;
            _part++;
        }
        Cleanup();
        var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        _writer = new StreamWriter(fs, new UTF8Encoding(false));
    }

    private void Cleanup()
    {
        var files = new DirectoryInfo(_dir).GetFiles(_prefix + "-*.log").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
        long total = 0;
        foreach (var f in files)
        {
            total += f.Length;
            if (f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-_keepDays) || total > _maxTotalBytes)
                try { f.Delete(); } catch { }
        }
    }

    private sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= owner._min && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel)) owner.Write(logLevel, category, formatter(state, exception), exception);
        }
    }
}
