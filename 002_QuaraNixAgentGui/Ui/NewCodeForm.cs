/*
 * Dialog that takes a pairing code, checks it with Registration.Normalize and passes it to an
 * apply callback. The default callback stores the code through Registration.ApplyNewCode and then
 * sends the service the reconnect command, while callers can supply their own, as Preview does
 * with one that always succeeds. Saved becomes true only after apply returns true, and callers
 * read it after ShowDialog. On first display a clipboard text that normalizes is filled in
 * automatically.
 */
using LordeMex.Agent.Core;
using LordeMex.Agent.Setup;

namespace LordeMex.Agent.Gui.Ui;

/// <summary>
///     Yeni panel bağlantı kodunu kaydeder; veritabanı ayarları korunur. <paramref name="apply"/> verilmezse
///     kod kaydedilip servise yeniden bağlanma komutu gönderilir.
/// </summary>
internal sealed class NewCodeForm : Form
{
    private readonly TextBox _code;
    private readonly Label _err;

    public bool Saved { get; private set; }

    public NewCodeForm(Func<string, bool>? apply = null)
    {
        _code = new TextBox { Font = Theme.Mono, Width = 440, PlaceholderText = "ppenr_…" };
        _err = new Label { ForeColor = Theme.Red, AutoSize = true, Font = Theme.Small };

        // Varsayılan: kodu kaydet ve ajanı hemen yeniden bağlat.
        apply ??= (string code) =>
        {
            // A false result here makes the form show its save error and stay open.
            if (!Registration.ApplyNewCode(code, null, null)) return false;
            // The result of sending the command is ignored; once the code is stored, the save
            // counts as successful.
            ServiceInstaller.SendControl(AgentControl.ReconnectCommand);
            return true;
        };

        Text = "LordeMex Ajanı — Yeni bağlantı kodu";
        Icon = Theme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(560, 300);
        BackColor = Color.White;
        Font = Theme.Body;

        var head = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Theme.Navy };
        head.Paint += (_, e) => e.Graphics.DrawImage(Theme.Logo, 24, 6, Theme.Logo.Width, Theme.Logo.Height);

        var title = new Label
        {
            Text = "Yeni bağlantı kodunu girin", Font = Theme.F(13, FontStyle.Bold), ForeColor = Theme.Navy,
            AutoSize = true, Location = new Point(28, 84),
        };
        var info = new Label
        {
            Text = "Panelde Bağlantı → Kurulum sayfasındaki kodu kopyalayıp buraya yapıştırın. Veritabanı ayarlarınız korunur.",
            ForeColor = Theme.Muted, AutoSize = true, MaximumSize = new Size(500, 0), Location = new Point(28, 116),
        };
        _code.Location = new Point(28, 166);
        var paste = new FlatButton("Yapıştır", false) { Location = new Point(478, 162) };
        // Pasted text is only trimmed here; it is validated when Save is clicked.
        paste.Click += (_, _) => { if (Clipboard.ContainsText()) _code.Text = Clipboard.GetText().Trim(); };
        _err.Location = new Point(28, 200);

        var save = new FlatButton("Kaydet ve bağlan", true) { Location = new Point(28, 236) };
        var cancel = new FlatButton("Vazgeç", false) { Location = new Point(200, 236) };
        save.Click += (_, _) =>
        {
            // A null result from Normalize marks the code invalid; note that the raw text, not the
            // normalized form, is passed to apply.
            if (Registration.Normalize(_code.Text) == null)
            {
                _err.Text = "Kod “ppenr_” ile başlamalı. Paneldeki Kopyala düğmesini kullanın.";
                return;
            }
            if (!apply(_code.Text)) { _err.Text = "Kod kaydedilemedi. Ajan bu bilgisayarda kurulu mu?"; return; }
            // Saved is set before Close so the caller sees it once ShowDialog returns.
            Saved = true;
            Close();
        };
        cancel.Click += (_, _) => Close();
        AcceptButton = null; // Enter'ın kaydı tetiklemesi istenmez

        // The header is added last, which puts it at the back of the z-order behind the other
        // controls.
        Controls.AddRange(new Control[] { title, info, _code, paste, _err, save, cancel, head });

        // Panodaki geçerli bir kodu otomatik al.
        Shown += (_, _) =>
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    var normalized = Registration.Normalize(Clipboard.GetText());
                    if (normalized is not null) _code.Text = normalized;
                }
            }
            catch
            {
                // pano bu anda kilitli olabilir
            }
        };
    }

    /// <summary>
    /// Sets the text without validation; validation still happens on Save.
    /// </summary>
    internal void Fill(string code) => _code.Text = code;
}
