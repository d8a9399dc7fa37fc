using System.Drawing.Drawing2D;
using LordeMex.Agent.Core;

namespace LordeMex.Agent.Gui.Ui;

/// <summary>Pencerelerin ortak yazı tipleri, renkleri ve görselleri.</summary>
internal static class Theme
{
    // Segoe UI / Consolas Windows'ta var; yoksa (Mono) sistemin sans-serif / monospace yazı tipi.
    private static readonly FontFamily Sans = Family("Segoe UI") ?? FontFamily.GenericSansSerif;
    private static readonly FontFamily Fixed = Family("Consolas") ?? FontFamily.GenericMonospace;

    private static FontFamily? Family(string name) =>
        FontFamily.Families.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static Font F(float size, FontStyle style = FontStyle.Regular) => new(Sans, size, style);

    public static readonly Font Body = F(9.75f);
    public static readonly Font Small = F(8.5f);
    public static readonly Font Bold = F(9.75f, FontStyle.Bold);
    public static readonly Font H1 = F(16f, FontStyle.Bold);
    public static readonly Font Mono = new(Fixed, 10.5f);

    public static readonly Color Navy = Color.FromArgb(20, 33, 61);
    public static readonly Color NavySoft = Color.FromArgb(52, 69, 104);
    public static readonly Color Orange = Color.FromArgb(242, 140, 40);
    public static readonly Color Green = Color.FromArgb(34, 150, 90);
    public static readonly Color Red = Color.FromArgb(208, 59, 59);
    public static readonly Color Amber = Color.FromArgb(214, 152, 0);
    public static readonly Color Muted = Color.FromArgb(107, 114, 128);
    public static readonly Color Text = Color.FromArgb(31, 41, 55);
    public static readonly Color Soft = Color.FromArgb(245, 246, 248);
    public static readonly Color Border = Color.FromArgb(222, 226, 232);

    /// <summary>Logo görseli henüz yok: başlıklarda yerini tutan boş (saydam) bir resim.</summary>
    public static readonly Image Logo = new Bitmap(180, 40);

    /// <summary>Lacivert zemin üzerinde turuncu nokta.</summary>
    public static readonly Icon AppIcon = MakeIcon();

    private static Icon MakeIcon()
    {
        using var bmp = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var navy = new SolidBrush(Navy);
            using var orange = new SolidBrush(Orange);
            g.FillEllipse(navy, 1, 1, 30, 30);
            g.FillEllipse(orange, 10, 10, 12, 12);
        }
        return Icon.FromHandle(bmp.GetHicon());
    }

    /// <summary>status.json'daki durumun rengi.</summary>
    public static Color StateColor(string state) => state switch
    {
        AgentStatus.Connected => Green,
        AgentStatus.Error or AgentStatus.NotConfigured or AgentStatus.Stopped => Red,
        AgentStatus.Connecting or AgentStatus.Starting or AgentStatus.Updating or AgentStatus.WaitingCode => Amber,
        _ => Muted,
    };
}
