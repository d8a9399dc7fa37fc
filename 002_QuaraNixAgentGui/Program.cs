/*
 * Runs one of several modes chosen by the first command-line argument, lowercased: screenshot
 * preview, setup wizard, tray, status window, new-code dialog, or service start and restart. With
 * no argument it opens the wizard when neither config nor service exists, the status window when
 * elevated, and the tray otherwise. Named mutexes allow one wizard across sessions and one tray
 * per session, and named events let a second launch bring the running window forward. A non-admin
 * wizard launch re-runs the exe through UAC in setup mode. Exceptions from every mode end in
 * Fatal. Exit codes are 0 for success, 1 for failure or cancel, and 2 for not admin.
 */
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using LordeMex.Agent.Core;
using LordeMex.Agent.Diagnostics;
using LordeMex.Agent.Gui.Ui;
using LordeMex.Agent.Logging;
using LordeMex.Agent.Setup;

namespace LordeMex.Agent.Gui;

/// <summary>
///     Giriş noktası. Argümansız çift tık: kurulu değilse kurulum sihirbazı, kurulu ise tepsi (yöneticiyse durum penceresi).
///     <c>kurulum</c>, <c>tepsi</c>, <c>durum</c>, <c>yeni-kod</c>, <c>servis-baslat|servis-yeniden-baslat</c>
///     (yönetici) ve <c>onizleme</c> (ekran görüntüsü) kipleri.
/// </summary>
internal static class Program
{
    internal const string TrayMutex = @"Local\LordeMexAjanTepsi";
    internal const string ShowEvent = @"Local\LordeMexAjanGoster";
    internal const string WizardMutex = @"Global\LordeMexAjanKurulum"; // oturumlar arası tek sihirbaz
    /// <summary>
    /// The show event is session-local while the wizard mutex is global, so a wizard held in
    /// another session cannot receive this signal; that case ends in AlreadyOpen.
    /// </summary>
    internal const string WizardShowEvent = @"Local\LordeMexAjanKurulumGoster";
    private const string Title = "LordeMex Ajanı";

    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.SetDefaultFont(Theme.F(9.75f, FontStyle.Regular));
        // An empty string matches no case and takes the default branch; lowercasing lets "KURULUM"
        // match "kurulum".
        var command = args.Length == 0 ? "" : args[0].ToLowerInvariant();

        // Both handlers are attached before any mode runs, so failures in UI callbacks and on
        // other threads also reach Fatal.
        Application.ThreadException += (_, e) => Fatal(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Fatal(ex);
        };

        try
        {
            switch (command)
            {
                case "onizleme": // gerçek formların ekran görüntüsünü PNG olarak döker
                    // Only the arguments after the mode are passed on: the scene name, the output
                    // path and an optional flag.
                    return Preview.Run(args.Skip(1).ToArray());
                case "kurulum":
                    return RunWizard();
                case "tepsi":
                    // "--yeniden" anywhere in the arguments makes the tray wait for a previous
                    // tray to release its lock.
                    return RunTray(showWindow: false, quietIfRunning: true, handoff: args.Contains("--yeniden"));
                case "durum":
                    return ShowStatus();
                case "yeni-kod":
                    // Exit code 2 reports a missing elevation; GuiActions launches these modes
                    // through RunElevated.
                    if (!GuiActions.IsAdmin()) return 2;
                    using (var form = new NewCodeForm())
                    {
                        form.ShowDialog();
                        return form.Saved ? 0 : 1;
                    }
                case "servis-baslat":
                    if (!GuiActions.IsAdmin()) return 2;
                    ServiceInstaller.Start(TimeSpan.FromSeconds(30));
                    return 0;
                case "servis-yeniden-baslat":
                    if (!GuiActions.IsAdmin()) return 2;
                    // A restart is a stop followed by a start, each with its own 30-second limit.
                    ServiceInstaller.Stop(TimeSpan.FromSeconds(30));
                    ServiceInstaller.Start(TimeSpan.FromSeconds(30));
                    return 0;
                default:
                    // A partial install still counts as installed, because either the config or
                    // the service is enough.
                    if (!Installed()) return RunWizard();
                    if (GuiActions.IsAdmin()) return ShowStatus();
                    return RunTray(false, true, false);
            }
        }
        catch (Exception ex)
        {
            Fatal(ex);
            return 1;
        }
    }

    private static bool Installed() => AgentConfig.Exists() || ServiceInstaller.Exists();

    private static int RunWizard()
    {
        if (!GuiActions.IsAdmin())
        {
            // Sihirbaz zaten açıksa (başka bir oturumda olabilir) yenisi başlatılmaz, varolan öne getirilir.
            if (SingleInstance.IsHeld(WizardMutex))
            {
                // Signal is called here without a timeout; when it fails, the wizard is assumed
                // open elsewhere and the user is told.
                if (!WindowSignal.Signal(WizardShowEvent)) AlreadyOpen();
                return 0;
            }

            // İlk kurulum: yükselt (UAC) ve kurulumu yönetici olarak yürüt.
            if (!GuiActions.RunElevated("kurulum"))
                MessageBox.Show("Kurulum için yönetici onayı gerekiyor. Tekrar deneyin ve Windows'un sorusuna \"Evet\" deyin.",
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Returns 0 whether or not UAC was accepted, because the elevated copy runs on its own
            // and is not awaited.
            return 0;
        }

        // The lock is held for the whole wizard and released explicitly before the tray starts.
        using var instance = SingleInstance.Acquire(WizardMutex);
        if (!instance.IsFirst)
        {
            // A second elevated launch gets up to 3 seconds to reach the open wizard before the
            // message is shown.
            if (!WindowSignal.Signal(WizardShowEvent, TimeSpan.FromSeconds(3))) AlreadyOpen();
            return 0;
        }

        try
        {
            ServiceInstaller.PrepareDirectories();
        }
        catch
        {
            // Klasörler hazırlanamazsa da sihirbaz açılmalı.
        }

        using var provider = new FileLoggerProvider(Paths.LogDir, LogLevel.Information, "kurulum", 10L * 1024 * 1024, 100L * 1024 * 1024, 14);
        var log = provider.CreateLogger("LordeMex.Kurulum");
        log.LogInformation("Kurulum sihirbazı açıldı: {Version}, {Os}, kullanıcı {User}",
            AgentInfo.Version, AgentInfo.OsDescription, Environment.UserName);

        using var form = new WizardForm(new RealBackend(log));
        // Sihirbaz açıkken ikinci bir açılış pencereyi öne getirir.
        IDisposable? listen = null;
        // HandleCreated can fire again if the handle is recreated; ??= keeps a single listener.
        // Listening starts here because the UI synchronization context then exists to marshal
        // BringToFront.
        form.HandleCreated += (_, _) => listen ??= WindowSignal.Listen(WizardShowEvent,
            SynchronizationContext.Current, () => WindowSignal.BringToFront(form));
        try
        {
            Application.Run(form);
        }
        finally
        {
            // The listener is disposed once the message loop ends, so a late signal cannot reach
            // the closed form.
            listen?.Dispose();
        }

        log.LogInformation("Kurulum sihirbazı kapandı (tamamlandı: {Done})", form.Completed);
        // Tepsi başlatılmadan önce sihirbaz kilidi bırakılır.
        instance.Dispose();
        if (form.Completed)
            GuiActions.StartTrayUnelevated(); // tepsi yönetici olmadan çalışır
        // Pending log entries get up to 2 seconds to be written before the provider is disposed on
        // return.
        provider.Flush(TimeSpan.FromSeconds(2));
        return form.Completed ? 0 : 1;
    }

    private static void AlreadyOpen()
    {
        MessageBox.Show("LordeMex Ajanı kurulum sihirbazı zaten açık.\n\nGörev çubuğundaki pencereyi kullanın (başka bir kullanıcı oturumunda açık olabilir).",
            Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static int ShowStatus()
    {
        // Aynı oturumda iki tepsi olmasın: varsa öne getir.
        if (WindowSignal.Signal(ShowEvent)) return 0; // tepsi zaten açık
        return RunTray(showWindow: true, quietIfRunning: false, handoff: false); // ana uygulama yoksa kendi başına aç
    }

    private static int RunTray(bool showWindow, bool quietIfRunning, bool handoff)
    {
        // Yeniden başlatmada eski tepsinin kilidi bırakması bir süre beklenir.
        using var instance = SingleInstance.Acquire(TrayMutex, handoff ? TimeSpan.FromSeconds(20) : TimeSpan.Zero);
        if (!instance.IsFirst)
        {
            // Tray and default launches exit silently when a tray exists; only a status launch
            // tries to show it.
            if (quietIfRunning) return 0;
            if (!WindowSignal.Signal(ShowEvent, TimeSpan.FromSeconds(5)))
                MessageBox.Show("LordeMex Ajanı durum penceresi zaten açık (yönetici olarak).\n\nSaatin yanındaki LordeMex simgesine çift tıklayın.",
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        using var context = new TrayApp(showWindow);
        // Current can be null before any control exists, so a fresh WinForms context is made so
        // that ShowStatus runs on the UI thread; the listener is disposed before the tray context.
        using var listen = WindowSignal.Listen(ShowEvent, SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext(), context.ShowStatus);
        Application.Run(context);
        return 0;
    }

    /// <summary>
    /// Writes to a per-user daily file, which makes yonetim-20240115.log for 15 Jan 2024, with the
    /// text scrubbed to at most 8000 characters, and reports to EventReporter only when elevated.
    /// Any failure in this step is swallowed so the message box, limited to 400 characters of
    /// scrubbed message, still appears.
    /// </summary>
    private static void Fatal(Exception e)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LordeMex", "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, $"yonetim-{DateTime.Now:yyyyMMdd}.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} KRT {Scrubber.Scrub(e.ToString(), 8000)}\n");
            if (GuiActions.IsAdmin())
                EventReporter.Shared.ReportException("setup", e, "Yönetim uygulaması hatası", "error");
        }
        catch
        {
        }

        MessageBox.Show("Beklenmeyen bir hata oluştu:\n\n" + Scrubber.Scrub(e.Message, 400) +
                        "\n\nGünlük: %LOCALAPPDATA%\\LordeMex\\logs", Title, MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }
}
