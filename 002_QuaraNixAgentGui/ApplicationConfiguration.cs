using System.Runtime.CompilerServices;

namespace LordeMex.Agent.Gui;

/// <summary>
///     .NET 6+ WinForms SDK'sının ürettiği ya da sağladığı üyelerin net48 karşılıkları
///     (<c>ApplicationConfiguration.Initialize</c>, <c>Application.SetDefaultFont</c>, <c>TextBox.PlaceholderText</c>).
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (Type.GetType("Mono.Runtime") != null) Application.Idle += (_, _) => WrapLabels(Application.OpenForms.Cast<Control>());
    }

    /// <summary>
    ///     Mono'da AutoSize etiket MaximumSize genişliğinde alt satıra geçmiyor, metnin kalanı kesiliyor:
    ///     böyle etiketler sabit boyuta alınır ve boyutları her metin değişiminde ölçülerek ayarlanır.
    /// </summary>
    private static void WrapLabels(IEnumerable<Control> controls)
    {
        foreach (var c in controls)
        {
            if (c is Label { AutoSize: true, MaximumSize.Width: > 0 } label)
            {
                label.AutoSize = false;
                label.TextChanged += (_, _) => Fit(label);
                Fit(label);
            }
            WrapLabels(c.Controls.Cast<Control>());
        }
    }

    private static void Fit(Label label)
    {
        var size = TextRenderer.MeasureText(label.Text, label.Font, new Size(label.MaximumSize.Width, 0), TextFormatFlags.WordBreak);
        label.Size = new Size(Math.Min(size.Width + 4, label.MaximumSize.Width), size.Height + 2);
    }
}

internal static class WinFormsCompat
{
    private static readonly ConditionalWeakTable<TextBox, Label> Cues = new();

    extension(Application)
    {
        /// <summary>
        ///     net48'de uygulama geneli varsayılan yazı tipi ayarlanamaz; bu uygulamanın her penceresi
        ///     yazı tipini kendisi <see cref="Ui.Theme"/>'den aldığından yapılacak iş yoktur.
        /// </summary>
        public static void SetDefaultFont(Font font)
        {
        }
    }

    extension(TextBox box)
    {
        /// <summary>Kutu boşken gösterilen soluk ipucu metni (kutunun içindeki bir etiket).</summary>
        public string PlaceholderText
        {
            get => Cues.TryGetValue(box, out var cue) ? cue.Text : "";
            set => Cues.GetValue(box, Cue).Text = value;
        }
    }

    private static Label Cue(TextBox box)
    {
        var cue = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Location = new Point(1, 1), Cursor = Cursors.IBeam };
        cue.Click += (_, _) => box.Focus();
        box.TextChanged += (_, _) => cue.Visible = box.TextLength == 0;
        box.Controls.Add(cue);
        return cue;
    }
}
