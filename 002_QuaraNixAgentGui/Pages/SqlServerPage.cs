/*
 * Lets the user choose a SQL Server and how credentials are obtained, using three phases. In
 * Windows, integrated login is tried with no user name. In Admin, an administrator login is
 * entered so a read-only user can be created. In Existing, an already prepared read-only login is
 * entered. OnShown runs discovery once to fill the combo box, and SetPhase rewrites the help
 * texts, shows or hides the credential panel and repositions it. OnNextAsync calls the backend
 * connect method that matches the phase: a failed Windows attempt moves to Admin with a warning,
 * while Admin or Existing failures show an error and stay put.
 */
using LordeMex.Agent.Gui.Ui;
using LordeMex.Agent.Setup;

namespace LordeMex.Agent.Gui.Pages;

/// <summary>
/// SQL Server seçimi. Akış: otomatik bulundu → Windows kullanıcısıyla (Integrated
/// Security) dene → olmazsa sa ile yalnız kullanıcı kurulumu → o da olmazsa mevcut
/// salt-okunur SQL kullanıcısı.
/// </summary>
internal sealed class SqlServerPage : WizardPage
{
    /// <summary>
    /// Windows is the starting phase, and changing the server text returns to it from Admin.
    /// </summary>
    private enum Phase { Windows, Admin, Existing }
    private Phase _phase = Phase.Windows;

    private readonly ComboBox _server;
    private readonly Label _found;
    private readonly Label _how;

    private readonly Panel _cred;
    private readonly Label _credTitle, _credNote;
    private readonly TextBox _user, _pass;
    private readonly Callout _note;
    private readonly LinkLabel _existingLink;

    /// <summary>
    /// Set at the very start of discovery, so OnShown searches automatically only once even if that
    /// search fails; the "Yenile" button can still search again.
    /// </summary>
    private bool _discovered;

    public SqlServerPage(WizardForm host) : base(host, "SQL Server'ı seçin",
        "Logo / Nebim veritabanınızın bulunduğu SQL Server. Bu bilgisayardakiler otomatik bulundu; başka sunucuysa adını yazın.")
    {
        var lbl = new Label { Text = "SQL Server", Font = Theme.Bold, ForeColor = Theme.Navy, AutoSize = true, Location = new Point(0, 0) };
        _server = new ComboBox
        {
            Location = new Point(0, 24), Width = 560, Font = Theme.F(11),
            DropDownStyle = ComboBoxStyle.DropDown
        };
        var refresh = new FlatButton("Yenile", outline: false) { Location = new Point(572, 20) };
        refresh.Click += async (_, _) => await DiscoverAsync();

        _found = new Label { Text = "", ForeColor = Theme.Muted, AutoSize = true, Location = new Point(0, 62) };
        _how = new Label { Text = "", ForeColor = Theme.Text, AutoSize = true, MaximumSize = new Size(740, 0), Location = new Point(0, 92) };

        _note = new Callout("", Callout.Kind.Warning) { Location = new Point(0, 136), Width = 740, Visible = false };

        // This position is only initial; SetPhase recalculates Top for both the panel and the
        // link.
        _cred = new Panel { Location = new Point(0, 200), Size = new Size(760, 130), Visible = false };
        _credTitle = new Label { Text = "Yönetici SQL hesabı (ör. sa)", Font = Theme.Bold, ForeColor = Theme.Navy, AutoSize = true, Location = new Point(0, 0) };
        _cred.Controls.Add(_credTitle);
        _cred.Controls.Add(new Label { Text = "Kullanıcı adı", AutoSize = true, Location = new Point(0, 30), ForeColor = Theme.Muted });
        _user = new TextBox { Location = new Point(0, 50), Width = 260, Font = Theme.F(11), Text = "sa" };
        _cred.Controls.Add(_user);
        _cred.Controls.Add(new Label { Text = "Parola", AutoSize = true, Location = new Point(280, 30), ForeColor = Theme.Muted });
        _pass = new TextBox { Location = new Point(280, 50), Width = 260, Font = Theme.F(11), UseSystemPasswordChar = true };
        _cred.Controls.Add(_pass);
        _credNote = new Label { Text = "", ForeColor = Theme.Muted, AutoSize = true, MaximumSize = new Size(740, 0), Location = new Point(0, 88) };
        _cred.Controls.Add(_credNote);

        _existingLink = new LinkLabel
        {
            Text = "Zaten yalnız okuma yetkili bir SQL kullanıcım var",
            AutoSize = true, LinkColor = Theme.Orange, Font = Theme.Body,
            Location = new Point(0, 340)
        };
        // Toggles between Existing and Windows; from Admin a click goes to Existing.
        _existingLink.LinkClicked += (_, _) =>
            SetPhase(_phase == Phase.Existing ? Phase.Windows : Phase.Existing);

        Content.Controls.AddRange(new Control[] { lbl, _server, refresh, _found, _how, _note, _cred, _existingLink });

        _server.TextChanged += (_, _) =>
        {
            // A new server name drops Admin back to Windows, so the next "Bağlan" retries
            // integrated login against that server.
            if (_phase == Phase.Admin) SetPhase(Phase.Windows);
            HideError();
            Host.RefreshButtons();
        };
    }

    /// <summary>
    /// Runs as async void; DiscoverAsync catches its own exceptions, so nothing escapes from here.
    /// </summary>
    public override async void OnShown()
    {
        // Reapplying the current phase refreshes the texts that include the Windows user name.
        SetPhase(_phase);
        if (!_discovered) await DiscoverAsync();
    }

    private async Task DiscoverAsync()
    {
        _discovered = true;
        _found.Text = "SQL Server örnekleri aranıyor…";
        try
        {
            var found = await Host.Backend.DiscoverAsync(CancellationToken.None);
            // The typed text is saved first, because clearing and refilling Items can change what
            // the combo box shows.
            string current = _server.Text;
            _server.Items.Clear();
            foreach (var i in found) _server.Items.Add(i.DataSource);

            // A previously chosen server that discovery did not return is put first; for example,
            // Backend.Server "SRV\LOGO" with one local instance found gives the list ["SRV\LOGO",
            // local instance].
            if (!string.IsNullOrWhiteSpace(Host.Backend.Server) &&
                Host.Backend.Server != "localhost" &&
                !found.Any(i => i.DataSource == Host.Backend.Server))
                _server.Items.Insert(0, Host.Backend.Server);

            // Precedence: text already typed, then the first list entry, then "localhost" when the
            // list is empty.
            _server.Text = !string.IsNullOrWhiteSpace(current) ? current
                : _server.Items.Count > 0 ? (string)_server.Items[0]! : "localhost";

            _found.Text = found.Count switch
            {
                0 => "Bu bilgisayarda SQL Server bulunamadı. SQL başka bir sunucudaysa adını yazın (ör. SUNUCU\\LOGO).",
                1 => "1 SQL Server bulundu: " + found[0].Display,
                _ => $"{found.Count} SQL Server bulundu: " + string.Join(", ", found.Select(i => i.Display))
            };
        }
        catch (Exception ex)
        {
            _found.Text = "Arama başarısız: " + ex.Message;
            // Even after a failed search the box is never left empty, so CanGoNext can allow a
            // first attempt on the local server.
            if (string.IsNullOrWhiteSpace(_server.Text)) _server.Text = "localhost";
        }
        Host.RefreshButtons();
    }

    private void SetPhase(Phase p)
    {
        _phase = p;
        string winUser = Host.Backend.CurrentWindowsUser;

        switch (p)
        {
            case Phase.Windows:
                _how.Text = "Önce Windows kullanıcınızla (" + winUser + ") bağlanılacak. Yetkisi yeterliyse yalnız okuma yetkili \"lordemex_okuma\" kullanıcısı güçlü, rastgele bir parolayla otomatik açılır.";
                _note.Visible = false;
                _cred.Visible = false;
                _existingLink.Text = "Zaten yalnız okuma yetkili bir SQL kullanıcım var";
                break;
            case Phase.Admin:
                _how.Text = "Windows kullanıcınızla (" + winUser + ") kullanıcı oluşturulamadı.";
                _credTitle.Text = "Yönetici SQL hesabı (ör. sa)";
                _credNote.Text = "Bu bilgi yalnız salt-okunur kullanıcıyı oluşturmak için bir kez kullanılır. Kaydedilmez, LordeMex'ye gönderilmez.";
                _cred.Visible = true;
                if (_user.Text.Length == 0) _user.Text = "sa";
                _pass.Focus();
                _existingLink.Text = "Zaten yalnız okuma yetkili bir SQL kullanıcım var";
                break;
            case Phase.Existing:
                _how.Text = "BT ekibinizin oluşturduğu yalnız okuma (db_datareader) yetkili SQL kullanıcısını girin.";
                _note.Visible = false;
                _credTitle.Text = "Salt-okunur SQL kullanıcısı";
                _credNote.Text = "Parola bu bilgisayarda Windows'un şifrelemesiyle (DPAPI) saklanır, LordeMex'ye gönderilmez.";
                if (_user.Text == "sa") _user.Text = "lordemex_okuma";
                _cred.Visible = true;
                _existingLink.Text = "← Otomatik kullanıcı oluşturmaya dön";
                break;
        }

        Content.AutoScrollPosition = Point.Empty; // konumlar kaydırılmamış içeriğe göre
        // With the warning visible, the panel sits 12 px below it; otherwise it sits at a fixed
        // 140.
        _cred.Top = _note.Visible ? _note.Bottom + 12 : 140;
        // The link follows the credential panel when that panel is visible, otherwise it sits at a
        // fixed 150.
        _existingLink.Top = _cred.Visible ? _cred.Bottom + 4 : 150;
        Host.RefreshButtons();
    }

    /// <summary>
    /// Windows needs only a server name; Admin and Existing also need a user name, but an empty
    /// password is accepted.
    /// </summary>
    public override bool CanGoNext =>
        _server.Text.Trim().Length > 0 &&
        (_phase == Phase.Windows || _user.Text.Trim().Length > 0);

    public override string NextText => "Bağlan";

    public override async Task<bool> OnNextAsync()
    {
        HideError();
        string server = _server.Text.Trim();
        Host.SetBusy(true, server + " adresine bağlanılıyor…");
        try
        {
            switch (_phase)
            {
                case Phase.Windows:
                {
                    var r = await Host.Backend.ConnectAsync(server, null, null, CancellationToken.None);
                    // Connecting is not enough here: without provisioning rights the page still
                    // moves to Admin and shows the backend's message.
                    if (r.Connected && r.CanProvision) return true;

                    // The first call sets the Admin texts; the warning is shown only after it,
                    // since SetPhase for Admin does not change _note's visibility.
                    SetPhase(Phase.Admin);
                    _note.Show(r.Connected
                        ? r.Message
                        : "Windows kullanıcınızla bağlanılamadı: " + r.Message + "\nsa ya da sysadmin yetkili bir SQL hesabı girin.",
                        Callout.Kind.Warning);
                    SetPhase(Phase.Admin); // yüksekliği yeniden hesapla
                    return false;
                }

                case Phase.Admin:
                {
                    var r = await Host.Backend.ConnectAsync(server, _user.Text, _pass.Text, CancellationToken.None);
                    if (r.Connected && r.CanProvision)
                    {
                        // The administrator password is cleared once accepted, so it does not stay
                        // in the text box after leaving the page.
                        _pass.Clear();
                        return true;
                    }
                    ShowError(r.Message);
                    return false;
                }

                default:
                {
                    // An existing read-only login only has to connect; provisioning rights are not
                    // checked.
                    var r = await Host.Backend.ConnectExistingAsync(server, _user.Text, _pass.Text, CancellationToken.None);
                    if (r.Connected) return true;
                    ShowError(r.Message);
                    return false;
                }
            }
        }
        finally
        {
            // Runs on every return path, including exceptions from the backend, so the host never
            // stays busy.
            Host.SetBusy(false);
        }
    }

    /// <summary>Ekran görüntüsü için: yönetici SQL hesabı girilmiş gibi gösterir.</summary>
    public void DemoAdmin(string msg)
    {
        // Repeats OnNextAsync's sequence of SetPhase, then the warning, then SetPhase again, so
        // the panel is placed below the shown warning; no backend call is made.
        _server.Text = "localhost\\LOGO";
        SetPhase(Phase.Admin);
        _note.Show(msg, Callout.Kind.Warning);
        SetPhase(Phase.Admin);
        _pass.Text = "••••••••";
    }
}
