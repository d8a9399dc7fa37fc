/*
 * Runs the last wizard step. It shows a summary of what the backend will set up, runs the install
 * while listing each step live, and then shows the result. OnShown builds the summary from
 * Host.Backend settings and resets the page to Ready. OnNextAsync calls Backend.RunAsync with a
 * progress reporter whose callback, OnStep, creates or updates one StepRow per step index. The
 * private state _st controls the Next text and whether Back, Next and Cancel are available. A
 * successful run keeps the page open, and only the following Next press returns true.
 */
using System.Diagnostics;
using LordeMex.Agent.Gui.Ui;
using LordeMex.Agent.Setup;

namespace LordeMex.Agent.Gui.Pages;

/// <summary>
/// Kurulum yetki verildikten sonraki akış: özet → kurulum (canlı adım listesi)
/// → başarı. Hiçbir parola ekranda gözükmez.
/// </summary>
internal sealed class InstallPage : WizardPage
{
    private readonly Panel _summary;
    private readonly Label _summaryText;
    private readonly Panel _steps;
    /// <summary>
    /// Indexed by InstallStep.Index; it is always cleared together with _steps.Controls so list
    /// positions and on-screen rows stay aligned.
    /// </summary>
    private readonly List<StepRow> _rows = new();

    private readonly Callout _result;
    private readonly LinkLabel _openPanel;

    private enum St { Ready, Running, Done, Failed }
    private St _st = St.Ready;

    /// <summary>
    /// True only after RunAsync has completed without throwing.
    /// </summary>
    public bool Finished => _st == St.Done;

    public InstallPage(WizardForm host) : base(host, "Kuruluma hazır",
        "Aşağıdaki işlemler sırayla yapılacak. Birkaç saniye sürer.")
    {
        _summary = new Panel { Dock = DockStyle.Top, Height = 150 };
        _summaryText = new Label
        {
            Location = new Point(0, 0), AutoSize = true,
            MaximumSize = new Size(740, 0),
            Font = Theme.Body, ForeColor = Theme.Text
        };
        _summary.Controls.Add(_summaryText);

        _steps = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        _result = new Callout("", Callout.Kind.Success) { Dock = DockStyle.Top, Visible = false };
        _openPanel = new LinkLabel
        {
            Text = "Paneli aç: app.yonetim-paneli.example/kurulum",
            AutoSize = true, LinkColor = Theme.Orange, Dock = DockStyle.Top, Visible = false,
            Padding = new Padding(0, 6, 0, 0)
        };
        // UseShellExecute = true hands the URL to the shell so it opens in the default browser
        // instead of being started as a program.
        _openPanel.LinkClicked += (_, _) =>
            Process.Start(new ProcessStartInfo("https://app.yonetim-paneli.example/kurulum") { UseShellExecute = true });

        // The Fill panel is added before the Top-docked controls, so it takes only the space they
        // leave.
        Content.Controls.Add(_steps);
        Content.Controls.Add(_summary);
        Content.Controls.Add(_result);
        Content.Controls.Add(_openPanel);
    }

    public override string NextText => _st switch
    {
        St.Ready => "Kur",
        St.Running => "Kuruluyor…",
        St.Done => "Bitir",
        _ => "Tekrar dene"
    };

    /// <summary>
    /// Back is refused while running and after success, so a finished install cannot be re-entered
    /// through earlier pages.
    /// </summary>
    public override bool CanGoBack => _st is St.Ready or St.Failed;
    public override bool HideCancel => _st == St.Done;
    /// <summary>
    /// In Failed the same button acts as "retry"; only a run in progress blocks it.
    /// </summary>
    public override bool CanGoNext => _st != St.Running;

    public override void OnShown()
    {
        // After success, returning to the page must not reset it to Ready, or "Bitir" would turn
        // back into "Kur".
        if (_st == St.Done) return;

        var b = Host.Backend;
        string pass = b.Mode switch
        {
            CredentialMode.AutoReadOnlyLogin =>
                "Yalnız okuma yetkili \"lordemex_okuma\" kullanıcısı otomatik oluşturulacak (rastgele güçlü parola)",
            CredentialMode.ServiceAccount =>
                "Ajan servisi (Yerel Sistem hesabı) için yalnız okuma yetkisi verilecek",
            _ => "Girdiğiniz SQL kullanıcısı kullanılacak"
        };

        _summaryText.Text =
            $"•  SQL Server: {b.Server}\n" +
            $"•  Veritabanı: {b.Database}" + (b.LogoFirm is { } f ? $"   (varsayılan firma {f})" : "") + "\n" +
            $"•  {pass}\n" +
            $"•  {(b.KeepEnrollment ? "Mevcut ajan kaydı korunacak" : "Panel koduyla LordeMex'ye kaydedilecek")}\n" +
            $"•  Windows servisi kurulacak: bilgisayar açılınca otomatik başlar, çökerse kendini yeniden başlatır, kendini günceller";

        TitleLabel.Text = "Kuruluma hazır";
        SubtitleLabel.Text = "\"Kur\"a bastığınızda aşağıdaki işlemler sırayla yapılır. Birkaç saniye sürer.";
        SubtitleLabel.Height = 44;
        _summary.Visible = true;
        // Rows from a previous failed run are dropped so the summary is shown on a clean page.
        _steps.Controls.Clear();
        _rows.Clear();
        _result.Visible = _openPanel.Visible = false;
        _st = St.Ready;
    }

    public override async Task<bool> OnNextAsync()
    {
        // The "Bitir" press after a successful run is the only path that returns true and lets the
        // host move on.
        if (_st == St.Done) return true;

        _st = St.Running;
        HideError();
        TitleLabel.Text = "Kuruluyor";
        SubtitleLabel.Text = "Lütfen pencereyi kapatmayın.";
        SubtitleLabel.Height = 44;
        _summary.Visible = false;
        _steps.Controls.Clear();
        _rows.Clear();
        _result.Visible = _openPanel.Visible = false;
        Host.SetBusy(true, "Kuruluyor…");

        // Progress<T> created on the UI thread posts each report back to that thread, so OnStep
        // may touch controls directly.
        var progress = new Progress<InstallStep>(OnStep);
        try
        {
            await Host.Backend.RunAsync(progress, CancellationToken.None);
            // Reports are posted asynchronously, so a short wait lets already-queued step updates
            // arrive before the success text replaces the subtitle.
            await Task.Delay(50);
            _st = St.Done;
            TitleLabel.Text = "Kurulum tamamlandı";
            SubtitleLabel.Text = "Ajan arka planda çalışıyor. Bu pencereyi kapatabilirsiniz.";
            SubtitleLabel.Height = 26;
            // A backend warning is appended to the message and also switches the callout from
            // Success to Warning.
            string note = Host.Backend.Warning is { } w ? "\n\nNot: " + w : "";
            _result.Show(
                $"Ajan bağlandı (ajan no {Host.Backend.AgentId}). Birkaç saniye içinde panelde \"Çevrimiçi\" görünecek ve raporlarınız dolmaya başlayacak.\n" +
                "Ajanın durumunu saatin yanındaki LordeMex simgesinden görebilirsiniz." + note,
                note.Length > 0 ? Callout.Kind.Warning : Callout.Kind.Success);
            _openPanel.Visible = true;
            return false; // otomatik ilerleme yok — başarı ekranı kalır, "Bitir"
        }
        catch (Exception)
        {
            // The exception text is not shown here; the failure detail reaches the user through
            // the failed step row set by OnStep.
            _st = St.Failed;
            TitleLabel.Text = "Kurulum tamamlanamadı";
            SubtitleLabel.Text = "Kırmızı işaretli adımdaki açıklamaya göre düzeltip \"Tekrar dene\"ye basın; gerekirse \"Geri\" ile önceki adımlara dönün.";
            SubtitleLabel.Height = 44;
            return false;
        }
        finally
        {
            Host.SetBusy(false);
            Host.Invalidate(true);
        }
    }

    private void OnStep(InstallStep s)
    {
        // Rows are created for every index up to s.Index, and each one takes the text of the step
        // being reported; for example, a first report with Index 2 creates three rows.
        while (_rows.Count <= s.Index)
        {
            var r = new StepRow(s.Text);
            _rows.Add(r);
            _steps.Controls.Add(r);
            r.BringToFront();
        }

        var row = _rows[s.Index];
        // Ok null means the step has started, true means it succeeded, and false means it failed;
        // Detail is shown only in the last two cases.
        if (s.Ok == null) row.SetRunning();
        else if (s.Ok == true) row.SetDone(s.Detail);
        else row.SetFailed(s.Detail);
    }
}
