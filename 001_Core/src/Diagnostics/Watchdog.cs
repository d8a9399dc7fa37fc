using Microsoft.Extensions.Logging;
using LordeMex.Agent.Core;

namespace LordeMex.Agent.Diagnostics;

/// <summary>Ajan döngüsü durum dosyasını uzun süre tazelemezse (takılma) süreci kapatır;
/// servis yöneticisi kurtarma ayarıyla yeniden başlatır.</summary>
public sealed class Watchdog : IDisposable
{
    private static readonly TimeSpan MaxSilence = TimeSpan.FromMinutes(10);

    private readonly ILogger _log;
    private readonly Timer _timer;

    public Watchdog(ILogger log)
    {
        _log = log;
        _timer = new Timer(_ => Check(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    private void Check()
    {
        var s = StatusWriter.Shared.Snapshot();
        if (s.State == AgentStatus.Stopped || DateTimeOffset.Now - s.UpdatedAt < MaxSilence) return;
        _log.LogCritical("Ajan {Minutes} dakikadır durum yazmadı ({State}); süreç yeniden başlatılmak üzere kapatılıyor",
            (int)(DateTimeOffset.Now - s.UpdatedAt).TotalMinutes, s.State);
        EventReporter.Shared.Report("critical", "watchdog", "stalled", "Ajan takıldı; süreç yeniden başlatılıyor");
        Environment.Exit(1);
    }

    public void Dispose() => _timer.Dispose();
}
