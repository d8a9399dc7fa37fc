using LordeMex.Agent.Gui.Ui;

namespace LordeMex.Agent.Gui.Pages;

/// <summary>Panel bağlantı kodu; bu bilgisayar daha önce kaydolduysa mevcut kayıt korunabilir.</summary>
internal sealed class TokenPage : WizardPage
{
    private readonly TextBox _code;
    private readonly CheckBox _keep;

    public TokenPage(WizardForm host) : base(host, "Panel bağlantı kodu",
        "Panelde Bağlantı → Kurulum sayfasındaki kodu kopyalayıp buraya yapıştırın.")
    {
        var lbl = new Label { Text = "Bağlantı kodu", Font = Theme.Bold, ForeColor = Theme.Navy, AutoSize = true, Location = new Point(0, 0) };
        _code = new TextBox { Location = new Point(0, 24), Width = 600, Font = Theme.Mono, PlaceholderText = "ppenr_…" };
        var paste = new FlatButton("Yapıştır") { Location = new Point(612, 20) };
        paste.Click += (_, _) => { if (Clipboard.ContainsText()) _code.Text = Clipboard.GetText().Trim(); };
        var note = Text("Kod tek kullanımlıktır ve kısa sürede geçersiz olur; süresi dolduysa panelden yenisini oluşturun.", Theme.Small, Theme.Muted);
        note.Location = new Point(0, 62);

        _keep = new CheckBox { AutoSize = true, Location = new Point(0, 110), Visible = false, ForeColor = Theme.Text };
        _keep.CheckedChanged += (_, _) =>
        {
            Host.Backend.KeepEnrollment = _keep.Checked;
            _code.Enabled = paste.Enabled = !_keep.Checked;
            HideError();
        };
        _code.TextChanged += (_, _) => HideError();

        Content.Controls.AddRange(new Control[] { lbl, _code, paste, note, _keep });
    }

    public override void OnShown()
    {
        var b = Host.Backend;
        _keep.Visible = b.HasExistingEnrollment;
        _keep.Text = $"Bu bilgisayarın mevcut kaydını koru (ajan no {b.ExistingAgentId}); yeni kod gerekmez";
        _keep.Checked = b.HasExistingEnrollment && b.KeepEnrollment;
        if (_code.Enabled) _code.Focus();
    }

    public override Task<bool> OnNextAsync()
    {
        if (Host.Backend.HasExistingEnrollment && _keep.Checked) return Task.FromResult(true);
        if (Host.Backend.ValidateToken(_code.Text) is { } err)
        {
            ShowError(err);
            return Task.FromResult(false);
        }
        Host.Backend.Token = _code.Text.Trim();
        Host.Backend.KeepEnrollment = false;
        return Task.FromResult(true);
    }

    /// <summary>Ekran görüntüsü için: kodu yapıştırılmış gibi gösterir.</summary>
    public void DemoFill(string code) => _code.Text = code;
}
