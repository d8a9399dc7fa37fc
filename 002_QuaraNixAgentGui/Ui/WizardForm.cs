/*
 * Hosts the five setup pages in a fixed-size form with a painted header, a step indicator and
 * footer buttons. Go shows one page and calls its OnShown, and RefreshButtons derives the Next,
 * Back and Cancel state from that page's properties plus the busy flag. Pages call SetBusy around
 * long work, which disables navigation and blocks closing. NextAsync awaits the page's OnNextAsync
 * and then advances; on the install page it marks the run complete and closes. Closing early asks
 * for confirmation and then calls Backend.ForgetAdmin. WizardPage supplies the shared title,
 * subtitle, content and error layout plus the hooks the form calls.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using LordeMex.Agent.Core;
using LordeMex.Agent.Gui.Pages;
using TextRenderer = System.Windows.Forms.TextRenderer;

namespace LordeMex.Agent.Gui.Ui;

internal sealed class WizardForm : Form
{
    private readonly List<WizardPage> _pages;
    private readonly Panel _header;
    private readonly Panel _body;
    private readonly Panel _footer;
    private readonly FlatButton _next;
    private readonly FlatButton _back;
    private readonly LinkLabel _cancel;
    private readonly Label _busy;
    private int _index;
    /// <summary>
    /// Changed only through SetBusy. It makes Go ignore calls unless forced, makes NextAsync
    /// return, disables the footer buttons and cancels closing.
    /// </summary>
    private bool _isBusy;

    public ISetupBackend Backend { get; }
    /// <summary>
    /// Set only after Next succeeds on InstallPage; it lets the form close without a prompt or
    /// ForgetAdmin.
    /// </summary>
    public bool Completed { get; private set; }

    public WizardForm(ISetupBackend backend)
    {
        Backend = backend;
        Text = "LordeMex Ajanı — Kurulum";
        Icon = Theme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(840, 600);
        BackColor = Color.White;
        Font = Theme.Body;

        _header = new Panel { Dock = DockStyle.Top, Height = 124, BackColor = Theme.Navy };
        _header.Paint += PaintHeader;
        _footer = new Panel { Dock = DockStyle.Bottom, Height = 68, BackColor = Theme.Soft };
        _footer.Paint += (_, e) =>
        {
            using var p = new Pen(Theme.Border);
            e.Graphics.DrawLine(p, 0, 0, _footer.Width, 0);
        };
        _body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(40, 24, 40, 8), BackColor = Color.White };

        _next = new FlatButton("İleri", true) { Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
        _back = new FlatButton("Geri") { Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
        _cancel = new LinkLabel { Text = "İptal", AutoSize = true, LinkColor = Theme.Muted, ActiveLinkColor = Theme.Orange, Font = Theme.Body };
        _busy = new Label { Text = "", AutoSize = true, ForeColor = Theme.Muted, Font = Theme.Body, Visible = false };

        _footer.Controls.AddRange(new Control[] { _next, _back, _cancel, _busy });
        _footer.Resize += (_, _) => LayoutFooter();
        _next.Click += async (_, _) => await NextAsync();
        // Go ignores index -1 on the first page and any call while busy.
        _back.Click += (_, _) => Go(_index - 1);
        _cancel.LinkClicked += (_, _) => Close();
        // Enter in any page triggers the same Next path as a click.
        AcceptButton = _next;

        // Fill is added first and Top/Bottom after, because WinForms docks later-added controls
        // first; this way the header and footer claim their edges and the body fills the rest.
        Controls.Add(_body);
        Controls.Add(_footer);
        Controls.Add(_header);

        // The order must match StepNames, since the header uses _index for both.
        _pages =
        [
            new WelcomePage(this),
            new TokenPage(this),
            new SqlServerPage(this),
            new DatabasePage(this),
            new InstallPage(this),
        ];
        foreach (var p in _pages)
        {
            p.Dock = DockStyle.Fill;
            p.Visible = false;
            _body.Controls.Add(p);
        }

        // The first page's OnShown runs only once the form is on screen, so its async loading can
        // use SetBusy.
        Shown += (_, _) => Go(0);
        FormClosing += OnClosing;
    }

    /// <summary>
    /// Returns the first page of that type; First throws if none exists.
    /// </summary>
    public T Page<T>() where T : WizardPage => _pages.OfType<T>().First();

    public int Index => _index;

    private void LayoutFooter()
    {
        // Next sits 40 px from the right edge and Back 12 px left of it; for example, in an 840 px
        // footer Next starts at 800 minus its width.
        _next.Location = new Point(_footer.Width - 40 - _next.Width, 15);
        _back.Location = new Point(_next.Left - 12 - _back.Width, 15);
        _cancel.Location = new Point(40, 25);
        _busy.Location = new Point(110, 25);
    }

    public void Go(int i, bool force = false)
    {
        // An out-of-range index is ignored. force lets a caller switch pages even while busy.
        if (i < 0 || i >= _pages.Count || (_isBusy && !force)) return;
        foreach (var p in _pages) p.Visible = false;
        _index = i;
        var page = _pages[i];
        page.Visible = true;
        page.OnShown();
        RefreshButtons();
        _header.Invalidate();
    }

    public void RefreshButtons()
    {
        var page = _pages[_index];
        _next.Text = page.NextText;
        // Next needs both an idle form and the page's own consent; Back is only shown after the
        // first page.
        _next.Enabled = !_isBusy && page.CanGoNext;
        _back.Visible = _index > 0 && page.CanGoBack;
        _back.Enabled = !_isBusy;
        _cancel.Visible = !page.HideCancel;
        _cancel.Enabled = !_isBusy;
        LayoutFooter();
    }

    public void SetBusy(bool busy, string? text = null)
    {
        _isBusy = busy;
        // A null text falls back to the default wait message; the label is hidden again when busy
        // ends.
        _busy.Text = text ?? "Lütfen bekleyin…";
        _busy.Visible = busy;
        UseWaitCursor = busy;
        RefreshButtons();
    }

    private async Task NextAsync()
    {
        if (_isBusy) return;
        var page = _pages[_index];
        bool ok;
        try { ok = await page.OnNextAsync(); }
        catch (Exception ex) { SetBusy(false); page.ShowError(ex.Message); ok = false; }
        if (!ok) { RefreshButtons(); return; }
        if (page is InstallPage) { Completed = true; Close(); return; }
        Go(_index + 1);
    }

    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // A completed run or demo capture closes without a prompt and without ForgetAdmin.
        if (Completed || DemoCapture) return;
        if (_isBusy) { e.Cancel = true; return; }
        // The prompt is skipped only on the last page with the install finished; answering
        // anything but Yes cancels the close.
        if (_index < _pages.Count - 1 || !Page<InstallPage>().Finished)
        {
            if (MessageBox.Show(this, "Kurulum tamamlanmadı. Çıkmak istiyor musunuz?", "LordeMex Ajanı",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            { e.Cancel = true; return; }
        }
        Backend.ForgetAdmin();
    }

    public bool DemoCapture { get; set; }
    public Task PressNextAsync() => NextAsync();

    /// <summary>
    /// One name per page, in _pages order.
    /// </summary>
    private static readonly string[] StepNames = { "Hoş geldiniz", "Panel kodu", "SQL Server", "Veritabanı", "Kurulum" };

    private void PaintHeader(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.DrawImage(Theme.Logo, 36, 14, Theme.Logo.Width, Theme.Logo.Height);
        TextRenderer.DrawText(g, $"Ajan kurulumu · sürüm {AgentInfo.Version}", Theme.Small,
            new Point(_header.Width - 250, 22), Color.FromArgb(160, 174, 200));

        // step indicator
        int n = StepNames.Length, left = 64, right = _header.Width - 64, y = 84;
        // The step is the spacing between circles; for example, a 840 px header gives left 64 and
        // right 776, so 712 / 4 = 178 px.
        float step = (right - left) / (n - 1f);
        using (var track = new Pen(Theme.NavySoft, 2))
            g.DrawLine(track, left, y, right, y);
        using (var done = new Pen(Theme.Orange, 2))
            if (_index > 0) g.DrawLine(done, left, y, left + step * Math.Min(_index, n - 1), y);
        for (int i = 0; i < n; i++)
        {
            float x = left + step * i;
            var rect = new RectangleF(x - 11, y - 11, 22, 22);
            // A step counts as done when it is before the current one, or when it is the last step
            // and the install page reports Finished.
            bool isDone = i < _index || (i == n - 1 && _pages.Count > 0 && Page<InstallPage>().Finished);
            using var bg = new SolidBrush(isDone ? Theme.Green : (i == _index ? Theme.Orange : Theme.Navy));
            using var pen = new Pen(isDone ? Theme.Green : (i == _index ? Theme.Orange : Theme.NavySoft), 2);
            g.FillEllipse(bg, rect);
            g.DrawEllipse(pen, rect);
            if (isDone) Glyph.Draw(g, rect, Glyph.Kind.Check, Theme.Green);
            else TextRenderer.DrawText(g, (i + 1).ToString(), Theme.F(8.5f, FontStyle.Bold), Rectangle.Round(rect), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            string label = StepNames[i];
            var sz = TextRenderer.MeasureText(label, Theme.Small);
            // Clamp keeps centred labels inside the header; a 60 px label at x = 64 would start at
            // 34, and near the right edge it is pushed left.
            int tx = (int)Math.Clamp(x - sz.Width / 2f, 0, _header.Width - sz.Width);
            TextRenderer.DrawText(g, label, Theme.Small, new Point(tx, y + 15), i == _index ? Color.White : Color.FromArgb(160, 174, 200));
        }
    }
}

/// <summary>
/// Base for each wizard step, giving the title, subtitle, scrollable content and bottom error box,
/// plus the overridable hooks WizardForm reads.
/// </summary>
internal abstract class WizardPage : UserControl
{
    protected readonly WizardForm Host;
    protected readonly Label TitleLabel;
    protected readonly Label SubtitleLabel;
    protected readonly Panel Content;
    protected readonly Callout ErrorBox;

    protected WizardPage(WizardForm host, string title, string subtitle)
    {
        Host = host;
        BackColor = Color.White;

        TitleLabel = new Label { Text = title, Font = Theme.H1, ForeColor = Theme.Navy, Dock = DockStyle.Top, Height = 38 };
        SubtitleLabel = new Label { Text = subtitle, Font = Theme.Body, ForeColor = Theme.Muted, Dock = DockStyle.Top, Height = 44 };
        ErrorBox = new Callout("", Callout.Kind.Error) { Dock = DockStyle.Bottom, Visible = false };
        Content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0), AutoScroll = true };

        // Content (Fill) is added first so the error box docks to the bottom and the title docks
        // above the subtitle before Content takes the remaining space.
        Controls.Add(Content);
        Controls.Add(ErrorBox);
        Controls.Add(SubtitleLabel);
        Controls.Add(TitleLabel);
    }

    public virtual string NextText => "İleri";
    public virtual bool CanGoNext => true;
    public virtual bool CanGoBack => true;
    public virtual bool HideCancel => false;
    public virtual void OnShown() { }
    /// <summary>
    /// The default accepts Next at once; pages override it to validate or do work and return false
    /// to stay.
    /// </summary>
    public virtual Task<bool> OnNextAsync() => Task.FromResult(true);

    public void ShowError(string msg) => ErrorBox.Show(msg, Callout.Kind.Error);
    public void HideError() => ErrorBox.Visible = false;

    /// <summary>
    /// Builds an auto-sized label that wraps at 740 px, defaulting to the body font and text
    /// colour.
    /// </summary>
    protected static Label Text(string s, Font? f = null, Color? c = null)
        => new() { Text = s, Font = f ?? Theme.Body, ForeColor = c ?? Theme.Text, AutoSize = true, MaximumSize = new Size(740, 0) };
}
