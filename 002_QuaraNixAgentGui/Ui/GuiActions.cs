/*
 * Shared actions for the tray menu and status window that either run admin work in-process when
 * already elevated or relaunch this exe through UAC in a mode handled by Program's switch
 * ("kurulum", "yeni-kod", "servis-baslat", "servis-yeniden-baslat", "tepsi"). RunElevated reports
 * a refused UAC prompt as false, which callers turn into an information message. ServiceState
 * gives the service state as text or null, and Reconnect branches on it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using LordeMex.Agent.Core;
using LordeMex.Agent.Setup;

namespace LordeMex.Agent.Gui.Ui;

/// <summary>Tepsi menüsü ve durum penceresinin ortak eylemleri.</summary>
internal static class GuiActions
{
    /// <summary>Çalışan yönetim exe'sinin yolu.</summary>
    public static string ExePath => Application.ExecutablePath; // Mono'da süreç yolu mono'nun kendisi olurdu

    /// <summary>
    /// Under UAC a non-elevated administrator runs with a filtered token, which reports false here.
    /// </summary>
    public static bool IsAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static string? ServiceState()
    {
        // Null means the query threw, and Reconnect treats that as "service not installed".
        try { return ServiceInstaller.State(); } catch { return null; }
    }

    /// <summary>Bu programı UAC ile (yeniden) ayağa kaldırır. Kullanıcı onayı bekler.</summary>
    public static bool RunElevated(string args, bool wait = false)
    {
        try
        {
            // The "runas" verb only takes effect with shell execution, which is why
            // UseShellExecute is true.
            var psi = new ProcessStartInfo(ExePath, args) { UseShellExecute = true, Verb = "runas" };
            using var p = Process.Start(psi);
            // With wait, the caller blocks until the elevated copy exits; Process.Start may return
            // null, hence the null check.
            if (wait) p?.WaitForExit();
            return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // kullanıcı UAC'ı reddetti
        {
            return false;
        }
    }

    /// <summary>
    ///     Tepsiyi yönetici olmayan kullanıcı oturumunda başlatır: yöneticiyken explorer.exe üzerinden,
    ///     değilse doğrudan <c>tepsi</c> kipinde.
    /// </summary>
    public static void StartTrayUnelevated()
    {
        try
        {
            if (IsAdmin())
            {
                var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                // The quoted exe path carries no mode, so the new process takes Program's default
                // branch, which, installed and not elevated, opens the tray.
                Process.Start(new ProcessStartInfo(explorer, "\"" + ExePath + "\"") { UseShellExecute = false });
            }
            else Process.Start(new ProcessStartInfo(ExePath, "tepsi") { UseShellExecute = false });
        }
        catch
        {
        }
    }

    /// <summary>Servis kurulu değilse uyarır, durmuşsa başlatır, çalışıyorsa yeniden bağlanmasını ister.</summary>
    public static void Reconnect(IWin32Window owner)
    {
        var state = ServiceState();
        if (state == null)
        {
            MessageBox.Show(owner, "Ajan servisi kurulu değil. \"Ayarları değiştir\" ile kurulumu yapın.",
                "LordeMex Ajanı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A plain substring test, so a state text such as "4  RUNNING" counts as running and any
        // other text as stopped.
        if (!state.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
        {
            // Çalışmıyorsa (elle durdurulmuş / çökmüş) — yönetici onayı gerektirir.
            if (!RunElevated("servis-baslat", true))
                MessageBox.Show(owner, "Servisi başlatmak için yönetici onayı gerekiyor.", "LordeMex Ajanı",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Çalışıyorsa servise yeniden bağlanma komutu gönderilir.
        if (!ServiceInstaller.SendControl(AgentControl.ReconnectCommand))
        {
            // Komut gönderilemezse servis yönetici olarak yeniden başlatılır.
            RunElevated("servis-yeniden-baslat", true);
        }
    }

    public static void OpenSettings(IWin32Window? owner)
    {
        // Already elevated, the setup mode is started directly with no UAC prompt; a null owner
        // lets a refusal pass silently.
        if (IsAdmin())
            Process.Start(new ProcessStartInfo(ExePath, "kurulum") { UseShellExecute = false });
        else if (!RunElevated("kurulum") && owner != null)
            MessageBox.Show(owner, "Ayarları değiştirmek için yönetici onayı gerekiyor.",
                "LordeMex Ajanı", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public static void EnterNewCode(IWin32Window owner)
    {
        if (IsAdmin())
        {
            // When elevated, the dialog runs in this process, modal to owner, and its Saved result
            // is not read.
            using var form = new NewCodeForm();
            form.ShowDialog(owner);
        }
        else if (!RunElevated("yeni-kod") && owner != null)
            MessageBox.Show(owner, "Kodu kaydetmek için yönetici onayı gerekiyor.",
                "LordeMex Ajanı", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public static void OpenLogs()
    {
        // The folder is created first so explorer is never asked to open a missing path.
        Directory.CreateDirectory(Paths.LogDir);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Paths.LogDir}\"") { UseShellExecute = true });
    }

    public static void OpenPanel()
    {
        // Shell execution hands the address to the default browser.
        Process.Start(new ProcessStartInfo("https://app.lordemex.example/kurulum") { UseShellExecute = true });
    }
}
