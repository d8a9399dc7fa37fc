using System.Drawing.Drawing2D;

namespace LordeMex.Agent.Gui.Ui;

/// <summary>Düz düğme: birincil (turuncu), çerçeveli ya da çerçevesiz.</summary>
internal sealed class FlatButton : Button
{
    public FlatButton(string text, bool primary = false, bool outline = true)
    {
        Text = text;
        Font = Theme.Bold;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MinimumSize = new Size(80, 38);
        Padding = new Padding(4, 0, 4, 0);
        Cursor = Cursors.Hand;
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
        BackColor = primary ? Theme.Orange : outline ? Color.White : Theme.Soft;
        ForeColor = primary ? Color.White : Theme.Navy;
        FlatAppearance.BorderSize = outline || primary ? 1 : 0;
        FlatAppearance.BorderColor = primary ? Theme.Orange : Theme.Border;
        // Metin değişip genişlik değişince yanındaki düğmeler yeniden yerleşsin.
        SizeChanged += (_, _) => Parent?.PerformLayout();
    }
}

/// <summary>Renkli sol çizgili bilgi / başarı / uyarı / hata kutusu; yüksekliği metne göre.</summary>
internal sealed class Callout : Control
{
    public enum Kind { Info, Success, Warning, Error }

    private Kind _kind;

    public Callout(string text, Kind kind)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Font = Theme.Body;
        Text = text;
        _kind = kind;
        Fit();
    }

    public void Show(string text, Kind kind)
    {
        Text = text;
        _kind = kind;
        Fit();
        Visible = true;
        Invalidate();
    }

    private Color Accent => _kind switch
    {
        Kind.Success => Theme.Green,
        Kind.Warning => Theme.Amber,
        Kind.Error => Theme.Red,
        _ => Theme.NavySoft,
    };

    private const TextFormatFlags Flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;

    private void Fit()
    {
        var size = TextRenderer.MeasureText(Text, Font, new Size(Math.Max(100, Width - 32), 0), Flags);
        Height = Math.Max(40, size.Height + 22);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (Width > 0 && Dock is not (DockStyle.Fill or DockStyle.Left or DockStyle.Right)) Fit();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var bg = new SolidBrush(Color.FromArgb(24, Accent));
        using var bar = new SolidBrush(Accent);
        e.Graphics.Clear(Color.White);
        e.Graphics.FillRectangle(bg, ClientRectangle);
        e.Graphics.FillRectangle(bar, 0, 0, 4, Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(16, 11, Width - 28, Height - 16), Theme.Text, Flags);
    }
}

/// <summary>Durum noktası.</summary>
internal sealed class Dot : Control
{
    private Color _color = Theme.Muted;

    public Dot() => SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);

    public Color DotColor
    {
        get => _color;
        set { _color = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Color.White);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var b = new SolidBrush(_color);
        e.Graphics.FillEllipse(b, 1, 1, Width - 3, Height - 3);
    }
}

/// <summary>Renkli daire içinde beyaz işaret (✓ / ✗).</summary>
internal static class Glyph
{
    public enum Kind { Check, Cross }

    public static void Draw(Graphics g, RectangleF r, Kind kind, Color color)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var fill = new SolidBrush(color);
        g.FillEllipse(fill, r);
        using var pen = new Pen(Color.White, Math.Max(2f, r.Width / 9f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        float x = r.X, y = r.Y, w = r.Width, h = r.Height;
        if (kind == Kind.Check)
            g.DrawLines(pen, new[] { new PointF(x + w * .28f, y + h * .52f), new PointF(x + w * .44f, y + h * .68f), new PointF(x + w * .73f, y + h * .36f) });
        else
        {
            g.DrawLine(pen, x + w * .33f, y + h * .33f, x + w * .67f, y + h * .67f);
            g.DrawLine(pen, x + w * .67f, y + h * .33f, x + w * .33f, y + h * .67f);
        }
    }
}

/// <summary>Kurulum adımı satırı: sürüyor (turuncu halka), tamam (✓) ya da başarısız (✗) ve açıklaması.</summary>
internal sealed class StepRow : Control
{
    private enum St { Running, Done, Failed }

    private St _st = St.Running;
    private string? _detail;

    public StepRow(string text)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Text = text;
        Dock = DockStyle.Top;
        Height = 52;
        Font = Theme.Bold;
    }

    public void SetRunning() => Set(St.Running, null);
    public void SetDone(string? detail) => Set(St.Done, detail);
    public void SetFailed(string? detail) => Set(St.Failed, detail);

    private void Set(St st, string? detail)
    {
        _st = st;
        _detail = detail;
        var lines = detail is null ? 0 : TextRenderer.MeasureText(detail, Theme.Body, new Size(Math.Max(200, Width - 48), 0), TextFormatFlags.WordBreak).Height;
        Height = Math.Max(52, 32 + lines);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Color.White);
        var icon = new RectangleF(2, 6, 22, 22);
        if (_st == St.Running)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(Theme.Orange, 3);
            g.DrawEllipse(pen, icon.X + 2, icon.Y + 2, icon.Width - 4, icon.Height - 4);
        }
        else Glyph.Draw(g, icon, _st == St.Done ? Glyph.Kind.Check : Glyph.Kind.Cross, _st == St.Done ? Theme.Green : Theme.Red);

        TextRenderer.DrawText(g, Text, Font, new Point(36, 8), _st == St.Failed ? Theme.Red : Theme.Navy);
        if (_detail is { Length: > 0 })
            TextRenderer.DrawText(g, _detail, Theme.Body, new Rectangle(36, 29, Width - 48, Height - 30),
                _st == St.Failed ? Theme.Red : Theme.Muted, TextFormatFlags.WordBreak);
    }
}
