using Microsoft.Extensions.Logging;

namespace LordeMex.Agent.Diagnostics;

/// <summary>Yakalanmamış hataları günlüğe ve sunucuya bildirir; süreç kapanmadan günlük diske yazılır.</summary>
public static class CrashHandler
{
    public static void Install(Func<ILogger?> log, Action flush)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString());
            try
            {
                log()?.LogCritical(ex, "Beklenmeyen hata; ajan kapanıyor");
                EventReporter.Shared.ReportException("crash", ex, "Ajan beklenmeyen bir hatayla kapandı", "critical");
            }
            finally { flush(); }
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            log()?.LogWarning(e.Exception, "Gözlenmeyen görev hatası");
            e.SetObserved();
        };
    }
}
