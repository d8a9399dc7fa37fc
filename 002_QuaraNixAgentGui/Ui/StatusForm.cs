/*
 * A window opened from the tray that polls the agent's status and the service state every two
 * seconds while it is visible. Each poll turns them into a headline, a detail line, a coloured
 * dot, a key/value grid and an optional error callout. Both sources are injectable delegates with
 * defaults, so other sources can be supplied. The timer starts when the form is shown or made
 * visible and stops when it is hidden. RefreshStatus sets _waiting, and the reconnect button's
 * click reads it, so one button either restarts the service or opens new-code entry.
 */
using Microsoft.Win32;
using LordeMex.Agent.Core;

namespace LordeMex.Agent.Gui.Ui;

/// <summary>Sistem tepsisinden açılan, ajanın bağlantı durumunu okur.</summary>
internal sealed class StatusForm : Form
{
    /// <summary>
    /// Returns the latest agent status, or null; RefreshStatus calls it on every tick.
    /// </summary>
    private readonly Func<AgentStatus?> _read;
    /// <summary>
    /// Returns the raw service-state text, or null when there is no service.
    /// </summary>
    private readonly Func<string?> _serviceState;
    /// <summary>
    /// Holds the value from the most recent refresh; the click handler relies on it rather than
    /// reading status again.
    /// </summary>
    private bool _waiting;

    /// <summary>
    /// Kapatılınca form yalnız gizlenir; denetimler bir kez kurulup
    /// her açılışta yeniden kullanılır.
    /// </summary>
    public bool KeepAliveOnClose { get; set; }

    private readonly Dot _dot = new() { Size = new Size(18, 18) };
    private readonly Label _state = new() { Font = Theme.F(15f, FontStyle.Bold), ForeColor = Theme.Navy, AutoSize = true };
    private readonly Label _stateSub = new() { Font = Theme.Body, ForeColor = Theme.Muted, AutoSize = true, MaximumSize = new Size(560, 0) };
    private readonly TableLayoutPanel _grid = new() { ColumnCount = 2, AutoSize = true };
    /// <summary>
    /// Keyed by the row keys from the constructor. RefreshStatus indexes these same strings, so
    /// renaming a key in only one place throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, Label> _values = new();
    private readonly Callout _error = new("", Callout.Kind.Error) { Visible = false, Width = 590 };
    private readonly FlatButton _reconnect = new("Yeniden bağlan", true);
    private readonly FlatButton _settings = new("Ayarları değiştir…", false);
    private readonly FlatButton _logs = new("Günlük klasörü", false);
    private readonly LinkLabel _panel = new() { Text = "Paneli aç", AutoSize = true, LinkColor = Theme.Orange };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 2000 };
    /// <summary>
    /// Starting at MinValue means the six-second reconnect grace never applies before the first
    /// click.
    /// </summary>
    private DateTime _reconnectAt = DateTime.MinValue;

    public StatusForm(Func<AgentStatus?>? read = null, Func<string?>? serviceState = null)
    {
        _read = read ?? (() => AgentStatus.TryRead());
        _serviceState = serviceState ?? GuiActions.ServiceState;

        Text = "LordeMex Ajanı — Durum";
        Icon = Theme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(660, 600);
        BackColor = Color.White;
        Font = Theme.Body;

        var header = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = Theme.Navy };
        header.Paint += (_, e) =>
        {
            e.Graphics.DrawImage(Theme.Logo, 28, 12, Theme.Logo.Width, Theme.Logo.Height);
            // The position is recomputed from header.Width on each paint, so the caption stays
            // near the right edge.
            TextRenderer.DrawText(e.Graphics, "Ajan durumu", Theme.Small, new Point(header.Width - 120, 32),
                Color.FromArgb(160, 174, 200));
        };

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(32, 20, 32, 12) };
        _dot.Location = new Point(32, 30);
        _state.Location = new Point(58, 20);
        _stateSub.Location = new Point(60, 54);
        body.Controls.AddRange(new Control[] { _dot, _state, _stateSub });

        _grid.Location = new Point(32, 96);
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420));
        // Each tuple adds two cells, a muted caption and a value label. With ColumnCount 2 they
        // fill the grid row by row.
        foreach (var (key, label) in new[]
        {
            ("version", "Sürüm"), ("agent", "Ajan no"), ("server", "Sunucu"),
            ("db", "Veritabanı"), ("since", "Bağlantı süresi"), ("query", "Son rapor sorgusu"),
            ("update", "Güncelleme"), ("service", "Windows servisi"),
        })
        {
            _grid.Controls.Add(new Label { Text = label, ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(0, 5, 0, 5) });
            var val = new Label { Text = "—", ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 5, 0, 5), MaximumSize = new Size(420, 0) };
            _values[key] = val;
            _grid.Controls.Add(val);
        }
        body.Controls.Add(_grid);

        _error.Location = new Point(32, 362);
        body.Controls.Add(_error);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 68, BackColor = Theme.Soft };
        footer.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        };
        _reconnect.Location = new Point(28, 15);
        footer.Controls.AddRange(new Control[] { _reconnect, _settings, _logs, _panel });
        // Each button is placed from the previous one's Right edge, so the row follows whatever
        // width each button has. The link is kept 28 px from the right edge.
        footer.Layout += (_, _) =>
        {
            _settings.Location = new Point(_reconnect.Right + 10, 15);
            _logs.Location = new Point(_settings.Right + 10, 15);
            _panel.Location = new Point(footer.Width - _panel.Width - 28, 26);
        };

        // The Fill body is added first, so the header and footer added after it dock to their
        // edges first, and the body takes the space left over.
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(header);

        _reconnect.Click += (_, _) =>
        {
            // While a new code is awaited, the button opens code entry and does not set
            // _reconnectAt, so the reconnect grace does not start.
            if (_waiting) { GuiActions.EnterNewCode(this); RefreshStatus(); return; }
            // This timestamp starts the six-second window in which a running service is shown as
            // reconnecting.
            _reconnectAt = DateTime.UtcNow;
            GuiActions.Reconnect(this);
            RefreshStatus();
        };
        _settings.Click += (_, _) => GuiActions.OpenSettings(this);
        _logs.Click += (_, _) => GuiActions.OpenLogs();
        _panel.LinkClicked += (_, _) => GuiActions.OpenPanel();
        _timer.Tick += (_, _) => RefreshStatus();
        Shown += (_, _) => { RefreshStatus(); _timer.Start(); };
        FormClosing += (_, e) =>
        {
            // Only a user-initiated close is turned into a hide; other reasons, such as Windows
            // shutdown, close the form normally.
            if (KeepAliveOnClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };
        VisibleChanged += (_, _) =>
        {
            // Refreshing at once keeps a reopened window from showing values from when it was last
            // hidden.
            if (Visible) { RefreshStatus(); _timer.Start(); } else _timer.Stop();
        };
    }

    public void RefreshStatus()
    {
        var status = _read();
        var service = _serviceState();
        // Case-insensitive match; a null service gives false.
        var running = service?.Contains("RUNNING", StringComparison.OrdinalIgnoreCase) == true;

        string state;
        string detail;
        Color color;

        // The checks run in order. The service state takes precedence over agent status, so a
        // stopped service shows as red even if a fresh status file exists. A null service with a
        // non-null status falls through to the status branches.
        if (service == null && status == null)
        {
            state = "Ajan kurulu değil";
            detail = "\"Ayarları değiştir\" ile kurulum sihirbazını başlatın.";
            color = Theme.Red;
        }
        else if (!running && service != null)
        {
            state = "Servis çalışmıyor";
            detail = "\"Yeniden bağlan\" servisi başlatır (yönetici onayı istenir).";
            color = Theme.Red;
        }
        else if (status == null || !status.IsFresh)
        {
            state = "Durum alınamıyor";
            detail = "Servis yanıt vermiyor; birkaç saniye bekleyin ya da \"Yeniden bağlan\"a basın.";
            color = Theme.Amber;
        }
        else
        {
            color = Theme.StateColor(status.State);
            state = status.State switch
            {
                AgentStatus.Connected => "Bağlı",
                AgentStatus.Connecting => "Bağlanıyor…",
                AgentStatus.Updating => "Güncelleniyor…",
                AgentStatus.NotConfigured => "Kurulum tamamlanmamış",
                AgentStatus.WaitingCode => "Yeni bağlantı kodu bekleniyor",
                AgentStatus.Error => "Bağlantı hatası",
                _ => status.StateText,
            };
            // A Connecting retry time still in the future shows whole seconds, never below 1. For
            // example, 0.4 s ahead truncates to 0 and is shown as 1.
            detail = status.State switch
            {
                AgentStatus.Connected => "Ajan LordeMex'ye bağlı; raporlar bu bilgisayar üzerinden çalışıyor.",
                AgentStatus.Connecting when status.NextRetryAt is { } r && r > DateTimeOffset.Now =>
                    $"Yeniden deneme: {Math.Max(1, (int)(r - DateTimeOffset.Now).TotalSeconds)} sn",
                AgentStatus.Connecting => "Sunucuya bağlanılıyor.",
                AgentStatus.Updating => status.UpdateMessage ?? "Yeni sürüm kuruluyor.",
                _ => status.LastError ?? "",
            };
        }

        // Yeni kod bekleniyorsa düğme yeni kod girişini açar.
        _waiting = status != null && status.IsFresh && status.State == AgentStatus.WaitingCode;
        _reconnect.Text = _waiting ? "Yeni kod gir…" : "Yeniden bağlan";

        // "Yeniden bağlan" servisi kısa durdurup başlatıyor; bunu da "Servis
        // çalışmıyor" diye göstermek kullanıcıyı yeniden basmaya itiyordu.
        if (DateTime.UtcNow - _reconnectAt < TimeSpan.FromSeconds(6) && running)
        {
            state = "Yeniden bağlanıyor…";
            color = Theme.Amber;
        }

        _dot.DotColor = color;
        _state.Text = state;
        _stateSub.Text = detail;

        // When the service's version differs from this window's, both are shown. With no status,
        // only this window's version is shown.
        _values["version"].Text = status?.Version != null
            ? status.Version + (status.Version != AgentInfo.Version ? $"  (bu pencere {AgentInfo.Version})" : "")
            : AgentInfo.Version;
        _values["agent"].Text = status?.AgentId is { } id ? id.ToString() : "—";
        _values["server"].Text = status?.ServerHost ?? "—";
        // The two known ERP tags are mapped to display names; any other tag is shown as it is.
        _values["db"].Text = status?.Database != null
            ? $"{status.Database}  ({(status.ErpType == "nebim" ? "Nebim V3" : status.ErpType == "logo" ? "Logo" : status.ErpType)})"
            : "—";
        // The duration appears only in the Connected state; otherwise a dash is shown even if
        // ConnectedSince is set.
        _values["since"].Text = status?.ConnectedSince is { } since && status.State == AgentStatus.Connected
            ? Human(DateTimeOffset.Now - since) + $"  ({since.LocalDateTime:dd.MM.yyyy HH:mm})"
            : "—";
        // The failed-query count is appended only when it is above zero.
        _values["query"].Text = status?.LastQueryAt is { } q
            ? $"{q.LocalDateTime:dd.MM.yyyy HH:mm:ss}  ·  {status!.QueriesOk} başarılı"
            + (status.QueriesFailed > 0 ? $", {status.QueriesFailed} hatalı" : "")
            : "Henüz yok";
        _values["update"].Text = status?.UpdateMessage ?? "Otomatik (6 saatte bir denetlenir)";
        // Null means no service, text containing RUNNING gets a fixed description, and any other
        // state string is shown raw.
        _values["service"].Text = service switch
        {
            null => "kurulu değil",
            var s when s.Contains("RUNNING") => "Çalışıyor (otomatik başlar, çökerse yeniden başlar)",
            var s => s,
        };

        // The callout needs both the error text and its time. Outside Connected it always shows as
        // an error. While Connected it shows as a warning only if the error is less than 24 hours
        // old.
        if (status?.LastError is { } err && status.LastErrorAt is { } at
            && (status.State != AgentStatus.Connected || DateTimeOffset.Now - at < TimeSpan.FromHours(24)))
        {
            _error.Show($"Son hata ({at.LocalDateTime:dd.MM.yyyy HH:mm}): {err}",
                status.State != AgentStatus.Connected ? Callout.Kind.Error : Callout.Kind.Warning);
        }
        else _error.Visible = false;
    }

    /// <summary>
    /// Examples: 45 s gives "az önce", 90 min gives "1 sa 30 dk", and 26 h gives "1 gün 2 sa". The
    /// larger unit is truncated, and the smaller unit comes from the TimeSpan's component.
    /// </summary>
    internal static string Human(TimeSpan t)
    {
        if (t.TotalMinutes < 1) return "az önce";
        if (t.TotalHours < 1) return $"{(int)t.TotalMinutes} dk";
        if (t.TotalDays < 1) return $"{(int)t.TotalHours} sa {t.Minutes} dk";
        return $"{(int)t.TotalDays} gün {t.Hours} sa";
    }
}
