using LordeMex.Agent.Gui.Ui;

namespace LordeMex.Agent.Gui.Pages;

/// <summary>İlk sayfa: ajanın ne yaptığı ve kurulumda neler gerektiği.</summary>
internal sealed class WelcomePage : WizardPage
{
    public WelcomePage(WizardForm host) : base(host, "LordeMex Ajanı kurulumuna hoş geldiniz",
        "Ajan, Logo / Nebim veritabanınızdaki verileri LordeMex paneline güvenli biçimde taşır.")
    {
        var y = 0;
        foreach (var (head, text) in new[]
        {
            ("Yalnız okur", "Ajan yalnız panelin imzaladığı SELECT sorgularını çalıştırır; veritabanınıza yazmaz."),
            ("Şifreli bağlantı", "Sonuçlar yalnız şifreli bağlantıyla gönderilir; SQL parolanız bu bilgisayardan çıkmaz."),
            ("Kendi kendine çalışır", "Windows servisi olarak kurulur, bilgisayar açılınca başlar ve kendini günceller."),
        })
        {
            var h = Text(head, Theme.Bold, Theme.Navy);
            h.Location = new Point(0, y);
            var t = Text(text, null, Theme.Muted);
            t.Location = new Point(0, y + 22);
            Content.Controls.AddRange(new Control[] { h, t });
            y += 64;
        }

        var need = new Callout("Hazır olsun: paneldeki bağlantı kodu (ppenr_ ile başlar) ve gerekirse SQL Server yönetici hesabı (ör. sa).",
            Callout.Kind.Info) { Location = new Point(0, y + 8), Width = 740 };
        Content.Controls.Add(need);
    }

    public override string NextText => "Başla";
    public override bool CanGoBack => false;
}
