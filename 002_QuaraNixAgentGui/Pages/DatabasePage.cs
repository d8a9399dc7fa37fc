/*
 * Lists the databases the setup backend can reach on the chosen server, highlights the ones it
 * reports an ERP type for, and lets the admin pick one for reports. Picking a row runs a detection
 * call. A Logo result also fills a firm combo, and the combo's choice is written straight to
 * Backend.LogoFirm. Two guards discard late async results: the "server|mode" key in _loadedFor
 * protects list loading and the background description pass, and the _detectSeq counter protects
 * detection. Next is enabled only while the last detection found an ERP type.
 */
using LordeMex.Agent.Gui.Ui;
using LordeMex.Agent.Setup;
using LordeMex.Agent.Sql;

namespace LordeMex.Agent.Gui.Pages;

internal sealed class DatabasePage : WizardPage
{
    private readonly ListView _list;
    private readonly Label _detected;
    private readonly Label _firmLabel;
    private readonly ComboBox _firm;
    private readonly Callout _info;
    /// <summary>
    /// Holds the latest detection result, and only one whose ErpType is non-null. It is cleared
    /// while a new detection runs or when the choice is not ERP, so CanGoNext and the firm combo
    /// handler depend on it.
    /// </summary>
    private ErpDetection? _erp;
    /// <summary>
    /// Server and mode key the list was loaded for. It is reset to null when loading fails, so the
    /// next showing retries instead of keeping an empty list.
    /// </summary>
    private string? _loadedFor;
    /// <summary>
    /// Bumped by every selection; a detection whose captured number no longer matches has been
    /// overtaken by a newer click and drops its result.
    /// </summary>
    private int _detectSeq;
    private List<DbInfo> _dbs = new();

    public DatabasePage(WizardForm host)
        : base(host, "Logo / Nebim veritabanını seçin",
               "Logo ya da Nebim tabloları bulunan veritabanları otomatik işaretlendi. Raporlar bu veritabanından okunacak.")
    {
        _list = new ListView
        {
            Location = new Point(0, 0), Size = new Size(756, 190), View = View.Details,
            FullRowSelect = true, MultiSelect = false, HideSelection = false,
            Font = Theme.F(10.5f), HeaderStyle = ColumnHeaderStyle.Nonclickable, GridLines = false,
        };
        _list.Columns.Add("Firma / dönem", 400);
        _list.Columns.Add("Program", 110);
        _list.Columns.Add("Veritabanı", 240);
        // Selection changes also fire when the selection is cleared; OnSelectAsync returns early
        // in that case.
        _list.SelectedIndexChanged += async (_, _) => await OnSelectAsync();

        _detected = new Label { Text = "", Font = Theme.Bold, ForeColor = Theme.Navy, AutoSize = true, Location = new Point(0, 204), MaximumSize = new Size(740, 0) };

        _firmLabel = new Label { Text = "Raporlarda varsayılan firma (panelde değiştirilebilir)", AutoSize = true, ForeColor = Theme.Muted, Location = new Point(0, 236), Visible = false };
        _firm = new ComboBox { Location = new Point(0, 258), Width = 520, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.F(10.5f), Visible = false };
        _firm.SelectedIndexChanged += (_, _) =>
        {
            // The index maps straight into LogoFirms because OnSelectAsync adds combo items in
            // LogoFirms order. The >= 0 check covers the -1 index left by Items.Clear().
            if (_erp != null && _firm.SelectedIndex >= 0)
                Host.Backend.LogoFirm = _erp.LogoFirms[_firm.SelectedIndex].Firm;
        };
        _info = new Callout("", Callout.Kind.Info) { Location = new Point(0, 300), Width = 740, Visible = false };
        Content.Controls.AddRange(new Control[] { _list, _detected, _firmLabel, _firm, _info });
    }

    public override async void OnShown()
    {
        // For example, server SRV1 in AutoReadOnlyLogin mode gives "SRV1|AutoReadOnlyLogin".
        // Changing either one on an earlier page forces a reload.
        string key = Host.Backend.Server + "|" + Host.Backend.Mode;
        if (_loadedFor == key) return;   // re-entering the page keeps its state
        _loadedFor = key;
        _list.Items.Clear();
        _erp = null;
        _detected.Text = "";
        _firm.Visible = _firmLabel.Visible = false;
        _info.Visible = false;
        Host.SetBusy(true, "Veritabanları listeleniyor…");
        try
        {
            var dbs = _dbs = await Host.Backend.LoadDatabasesAsync();
            foreach (var d in dbs)
            {
                // ERP rows start with a placeholder in the first column that DescribeAllAsync
                // replaces later; non-ERP rows stay marked as not ERP.
                var it = new ListViewItem(new[] { d.ErpType is null ? "(ERP değil)" : "okunuyor…", d.ErpType is null ? "—" : "✓ " + d.ErpLabel, d.Name })
                { Tag = d, UseItemStyleForSubItems = false };
                if (d.ErpType is null) it.ForeColor = Theme.Muted;
                else
                {
                    it.Font = Theme.Bold;
                    it.SubItems[1].ForeColor = Theme.Green;
                    it.SubItems[1].Font = Theme.Bold;
                    it.SubItems[2].ForeColor = Theme.Muted;
                }
                _list.Items.Add(it);
            }
            if (dbs.Count == 0) ShowError("Bu hesapla erişilebilen veritabanı bulunamadı.");
            else if (!dbs.Any(d => d.ErpType is not null))
                _info.Show("Logo ya da Nebim tabloları olan bir veritabanı bulunamadı. Doğru SQL Server'ı seçtiğinizden emin olun (Logo için L_CAPIFIRM tablosu olan veritabanı).", Callout.Kind.Warning);

            // pre-select: the one the admin connected to, else the first ERP-looking one
            int idx = dbs.FindIndex(d => d.Name == Host.Backend.Database);
            // If the connected database is not in the list, the first ERP row is used; if there is
            // none, nothing is selected.
            if (idx < 0) idx = dbs.FindIndex(d => d.ErpType is not null);
            // Setting Selected raises SelectedIndexChanged, so this also starts detection for the
            // preselected row.
            if (idx >= 0) { _list.Items[idx].Selected = true; _list.EnsureVisible(idx); }

            // fill in the description of each ERP database in the background
            _ = DescribeAllAsync(key);
        }
        catch (Exception ex) { _loadedFor = null; ShowError("Veritabanı listesi alınamadı: " + SqlProvisioner.Friendly(ex)); }
        finally { Host.SetBusy(false); }
    }

    /// <summary>
    /// Works on a snapshot of the items and describes them one at a time. The key is checked before
    /// and after each await, so a reload for another server stops the pass. A failed description
    /// falls back to the database name.
    /// </summary>
    private async Task DescribeAllAsync(string key)
    {
        foreach (ListViewItem it in _list.Items.Cast<ListViewItem>().ToList())
        {
            if (_loadedFor != key) return;
            if (it.Tag is not DbInfo d || d.ErpType is null) continue;
            string desc;
            try { desc = await Host.Backend.DescribeAsync(d.Name); }
            catch { desc = d.Name; }
            if (_loadedFor == key) it.Text = desc;
        }
    }

    private async Task OnSelectAsync()
    {
        // The pattern both skips an empty selection and binds the row and its DbInfo tag.
        if (_list.SelectedItems.Count == 0 || _list.SelectedItems[0] is not { Tag: DbInfo db } item) return;
        // State is reset before the await, so during detection _erp is null and RefreshButtons
        // leaves Next disabled.
        int seq = ++_detectSeq;
        _erp = null;
        _firm.Visible = _firmLabel.Visible = false;
        _info.Visible = false;
        HideError();
        _detected.ForeColor = Theme.Muted;
        _detected.Text = db.Name + " inceleniyor…";
        Host.RefreshButtons();
        try
        {
            var erp = await Host.Backend.DetectAsync(db.Name);
            if (seq != _detectSeq) return;   // the admin has moved on
            // A non-ERP database leaves _erp null, so Next stays disabled and the reason is shown
            // in red.
            if (erp.ErpType is null)
            {
                _detected.ForeColor = Theme.Red;
                _detected.Text = db.Name + ": " + erp.Label + ". Logo ya da Nebim veritabanı seçin.";
                Host.RefreshButtons();
                return;
            }
            _erp = erp;
            _detected.ForeColor = Theme.Green;
            // For example, two firms with 3 and 1 periods give "2 firma, 4 dönem". Other ERPs show
            // the row text, which may still be the placeholder if its description has not arrived.
            _detected.Text = erp.ErpType == "logo"
                ? $"✓ {erp.Label} — {erp.LogoFirms.Count} firma, {erp.LogoFirms.Sum(f => f.Periods.Count)} dönem bulundu"
                : $"✓ {erp.Label} — {item.Text}";
            if (erp.ErpType == "logo" && erp.LogoFirms.Count > 0)
            {
                _firm.Items.Clear();
                foreach (var f in erp.LogoFirms)
                    _firm.Items.Add($"{f.Firm}  {f.Name}   (dönemler: {string.Join(", ", f.Periods.Select(p => p.Period + (p.Active ? " aktif" : "")))})");
                // FindIndex returns -1 when the stored firm is absent, so Math.Max falls back to
                // the first firm. Setting SelectedIndex fires the handler, which writes that firm
                // to the backend.
                int pick = Math.Max(0, erp.LogoFirms.ToList().FindIndex(f => f.Firm == Host.Backend.LogoFirm));
                _firm.SelectedIndex = pick;
                _firm.Visible = _firmLabel.Visible = true;
            }
            // Shown only in automatic read-only login mode when the database reports no grant
            // right; Next stays enabled.
            if (Host.Backend.Mode == CredentialMode.AutoReadOnlyLogin && !db.CanGrant)
                _info.Show("Bu hesabın bu veritabanında kullanıcı oluşturma yetkisi görünmüyor; kurulumda hata alırsanız sa ile tekrar deneyin.", Callout.Kind.Warning);
        }
        catch (Exception ex)
        {
            // A stale failure is dropped too, so it cannot overwrite the status of a newer
            // selection.
            if (seq != _detectSeq) return;
            _detected.ForeColor = Theme.Red;
            _detected.Text = "İncelenemedi: " + SqlProvisioner.Friendly(ex);
        }
        // Reached after success and after a current failure, so Next follows the final _erp.
        Host.RefreshButtons();
    }

    /// <summary>
    /// Next needs a detection that found an ERP type.
    /// </summary>
    public override bool CanGoNext => _erp?.ErpType is not null;
}
