/*
 * Installs, updates, starts, stops and removes a Windows service by running sc.exe and reading its
 * exit code and text output. Sc is the single process runner; State parses the STATE line of "sc
 * query", and Start and Stop poll it through WaitFor. InstallOrUpdate registers the event source,
 * stops any existing service, copies the running program's folder into the install directory,
 * creates or reconfigures a delayed-auto LocalSystem service with restart-on-failure actions, and
 * then starts it. IsAdmin reports whether the current process token is in the Administrators role.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using LordeMex.Agent.Core;

namespace LordeMex.Agent.Setup;

/// <summary>Windows Hizmeti'ni kurar/günceller/kaldırır. Hizmet LocalSystem altında çalışır.</summary>
[SupportedOSPlatform("windows")]
public static class ServiceInstaller
{
    public static string InstalledExe => Path.Combine(Paths.InstallDir, Paths.ServiceExeName);

    public static bool IsAdmin()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// sc query exits with 0 only for a registered service; any other code is treated as not
    /// installed.
    /// </summary>
    public static bool Exists() => Sc("query", AgentInfo.ServiceName).Code == 0;

    /// <summary>"STOPPED"/"START_PENDING"/"RUNNING"/... ya da hiç kurulu değilse null.</summary>
    public static string? State()
    {
        // The result is null when sc fails, the text after the first colon of the first line
        // mentioning STATE otherwise, or "?" when no such line appears. For example, "STATE : 4
        // RUNNING" yields "4  RUNNING", which is why IsRunning and WaitFor match with Contains
        // rather than equality.
        var (code, output) = Sc("query", AgentInfo.ServiceName);
        if (code != 0) return null;
        foreach (var line in output.Split('\n'))
        {
            if (line.Contains("STATE", StringComparison.OrdinalIgnoreCase))
                return line.Split(':', 2)[1].Trim();
        }
        return "?";
    }

    public static bool IsRunning() => State()?.Contains("RUNNING", StringComparison.OrdinalIgnoreCase) == true;


    /// <summary>Olay Günlüğü kaynağını oluşturur; başarısız olursa hata mesajını döndürür.</summary>
    public static string? EnsureEventSource()
    {
        try
        {
            // Errors here are returned as a message instead of thrown, so InstallOrUpdate can pass
            // them to its warn callback and go on.
            if (!System.Diagnostics.EventLog.SourceExists(AgentInfo.EventSource))
                System.Diagnostics.EventLog.CreateEventSource(AgentInfo.EventSource, "Application");
            return null;
        }
        catch (Exception ex) { return "Olay günlüğü kaynağı oluşturulamadı: " + ex.Message; }
    }

    public static void PrepareDirectories()
    {
        // The home directory is created before its access rules are changed; the log and status
        // directories get a separate, readable setting.
        Paths.EnsureHome();
        SecureFile.LockDownDirectory(Paths.Home);
        SecureFile.ReadableDirectory(Paths.LogDir);
        SecureFile.ReadableDirectory(Paths.StatusDir);
    }

    /// <summary>Dosyaları kurulum dizinine kopyalar ve hizmeti oluşturur/günceller.</summary>
    public static void InstallOrUpdate(Action<string>? warn = null)
    {
        var sourceErr = EnsureEventSource();
        if (sourceErr != null && warn != null) warn(sourceErr);
        // The service is stopped first so its files are not held open while they are being
        // overwritten.
        if (Exists()) Stop(TimeSpan.FromSeconds(30));

        Directory.CreateDirectory(Paths.InstallDir);
        // Files are copied only when the program runs from a folder other than the install
        // directory and that folder holds the service executable. Trailing separators are trimmed
        // on both sides so a trailing backslash does not defeat the comparison.
        var here = AppContext.BaseDirectory.TrimEnd('\\', '/');
        if (!string.Equals(Path.GetFullPath(here), Path.GetFullPath(Paths.InstallDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            && File.Exists(Path.Combine(here, Paths.ServiceExeName)))
        {
            foreach (var file in Directory.GetFiles(here, "*", SearchOption.AllDirectories))
            {
                var dest = Path.Combine(Paths.InstallDir, Path.GetRelativePath(here, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Each copy is retried on IOException every second, for up to 10 retries, which
                // covers files still held briefly by a stopping process; the eleventh failure
                // propagates.
                for (var attempt = 0; ; attempt++)
                {
                    try { File.Copy(file, dest, overwrite: true); break; }
                    catch (IOException) when (attempt < 10) { Thread.Sleep(1_000); }
                }
            }
        }
        if (!File.Exists(InstalledExe))
            throw new FileNotFoundException($"Servis dosyası bulunamadı: {InstalledExe}");

        // The path is quoted so install directories containing spaces still work, and "servis" is
        // passed to the executable as its argument.
        var binPath = $"\"{InstalledExe}\" servis";
        if (Exists())
        {
            // sc expects each option keyword to end in "=" with its value as a separate argument.
            // A failed reconfigure is only a warning because the existing registration can still
            // run, whereas a failed create throws through Check.
            var (code, output) = Sc("config", AgentInfo.ServiceName, "binPath=", binPath, "start=", "delayed-auto",
                "obj=", "LocalSystem", "DisplayName=", AgentInfo.DisplayName);
            if (code != 0 && warn != null) warn("Servis ayarları güncellenemedi (mevcut ayarlarla devam): " + output.Trim());
        }
        else
        {
            Check(Sc("create", AgentInfo.ServiceName, "binPath=", binPath, "start=", "delayed-auto",
                "obj=", "LocalSystem", "DisplayName=", AgentInfo.DisplayName), "sc create");
        }
        // The exit codes of the description and recovery commands are ignored, so neither can
        // abort the install.
        Sc("description", AgentInfo.ServiceName, "LordeMex rapor ajanı: ERP veritabanından yalnız imzalı SELECT sorgularını çalıştırır, sonucu şifreli bağlantıyla app.raporlama.example'a gönderir. Kendini otomatik günceller.");
        EnsureRecoveryOptions();
        Start(TimeSpan.FromSeconds(30));
    }

    public static void EnsureRecoveryOptions()
    {
        // The first two failures restart the service after 60 s and later ones after 5 minutes,
        // and the failure count resets after 86400 s. Setting failureflag to 1 also applies these
        // actions when the service stops with an error.
        Sc("failure", AgentInfo.ServiceName, "reset=", "86400", "actions=", "restart/60000/restart/60000/restart/300000");
        Sc("failureflag", AgentInfo.ServiceName, "1");
    }

    public static void Start(TimeSpan? timeout = null)
    {
        var (code, output) = Sc("start", AgentInfo.ServiceName);
        // Any other failure throws; the wait that follows returns silently on timeout, so a normal
        // return does not by itself prove the service reached RUNNING.
        if (code != 0 && !output.Contains("1056")) // zaten çalışıyor
            throw new InvalidOperationException("Servis başlatılamadı: " + output.Trim());
        WaitFor("RUNNING", timeout ?? TimeSpan.FromSeconds(30));
    }

    public static void Stop(TimeSpan? timeout = null)
    {
        // The exit code is ignored, so stopping a service that is already stopped does not throw.
        Sc("stop", AgentInfo.ServiceName);
        WaitFor("STOPPED", timeout ?? TimeSpan.FromSeconds(30));
    }

    public static void Uninstall()
    {
        // Removing a service that is not installed does nothing; a failed delete throws.
        if (!Exists()) return;
        Stop();
        Check(Sc("delete", AgentInfo.ServiceName), "sc delete");
    }

    /// <summary>Çalışan servise sc.exe ile kontrol kodu gönderir.</summary>
    public static bool SendControl(int code) => Sc("control", AgentInfo.ServiceName, code.ToString()).Code == 0;

    private static void WaitFor(string state, TimeSpan timeout)
    {
        // Polls every 500 ms. A null state, meaning the service is gone, counts as reached, and
        // reaching the deadline simply returns.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var s = State();
            if (s is null || s.Contains(state, StringComparison.OrdinalIgnoreCase)) return;
            Thread.Sleep(500);
        }
    }

    private static void Check((int Code, string Output) r, string what)
    {
        if (r.Code != 0) throw new InvalidOperationException(what + " başarısız: " + r.Output.Trim());
    }

    /// <summary>
    /// sc.exe is taken from the system directory, and each argument is added to ArgumentList
    /// separately. Standard output is read to the end before standard error, and the two are joined
    /// into one string; the process is then given up to 30 s to exit before its exit code is read.
    /// </summary>
    private static (int Code, string Output) Sc(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit(30_000);
        return (p.ExitCode, output);
    }
}
