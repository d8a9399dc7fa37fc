/*
 * Opens a real form with sample data, drives it to a scene, and saves a screenshot as PNG. Run
 * picks the form: NewCodeForm with an apply that always succeeds, StatusForm fed a fixed status
 * and the state "4  RUNNING", or WizardForm on a DemoBackend. When the form is shown, the handler
 * steps the wizard via Drive, waits for rendering, captures with DrawToBitmap and closes the form,
 * so Application.Run returns. The exit code is 0 only when the PNG was written.
 */
using LordeMex.Agent.Core;
using LordeMex.Agent.Gui.Pages;

namespace LordeMex.Agent.Gui.Ui;

/// <summary>
///     <c>SolvaNoYonetim.exe onizleme &lt;sahne&gt; &lt;png&gt;</c>: gerçek pencereleri örnek verilerle
///     açıp görüntülerini PNG olarak kaydeder.
/// </summary>
internal static class Preview
{
    internal static readonly string[] Scenes =
    {
        "hosgeldin", "kod", "sql", "sql-yonetici", "veritabani", "kurulum-hazir", "kurulum-bitti", "kurulum-hata",
        "durum-bagli", "durum-hata", "durum-kod", "yeni-kod",
    };

    public static int Run(string[] args)
    {
        // Fewer than two arguments or an unknown scene prints the scene list; extra arguments
        // after the first two are allowed.
        if (args.Length < 2 || !Scenes.Contains(args[0]))
        {
            Console.Error.WriteLine("sahneler: " + string.Join(", ", Scenes));
            return 2; // yanlış kullanım
        }
        var scene = args[0];
        var output = Path.GetFullPath(args[1]);
        // "--bekle" anywhere in the arguments raises the wait before capture from 900 to 2500 ms
        // and keeps the window open 2500 ms longer afterwards.
        var holdMs = args.Contains("--bekle") ? 2500 : 900;

        // Arm order matters: "durum-kod" must come before the StartsWith("durum") arm, or it would
        // become a plain status demo. "durum-hata" gives StatusDemo(true), and every other scene
        // goes to the wizard.
        Form form = scene switch
        {
            "yeni-kod" => NewCodeDemo(),
            "durum-kod" => StatusDemo(false, waiting: true),
            _ when scene.StartsWith("durum") => StatusDemo(scene == "durum-hata"),
            _ => WizardDemo(scene),
        };

        form.StartPosition = FormStartPosition.Manual;
        form.Location = new Point(40, 30);
        var saved = false;

        // An async void handler, so all errors are caught and printed here; the form still closes
        // and saved stays false, giving exit code 1.
        form.Shown += async (_, _) =>
        {
            try
            {
                if (form is WizardForm wizard) await Drive(wizard, scene);
                await Task.Delay(holdMs); // asenkron sayfa çizimlerinin (ör. servis durumu) gerçekleşmesi için
                form.Refresh();
                using var bmp = new Bitmap(form.Width, form.Height);
                // The bitmap has the form's outer size, so the capture includes the title bar and
                // border.
                form.DrawToBitmap(bmp, new Rectangle(Point.Empty, form.Size));
                // The path was made absolute earlier, so it has a directory part to create.
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                bmp.Save(output, System.Drawing.Imaging.ImageFormat.Png);
                saved = true;
                // --bekle ile pencere bir süre daha açık kalır.
                if (args.Contains("--bekle")) await Task.Delay(2500);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
            form.Close();
        };

        Application.Run(form);
        return saved ? 0 : 1;
    }

    /// <summary>
    /// Each failure flag is true only for its own scene, so every other scene runs the successful
    /// path.
    /// </summary>
    private static WizardForm WizardDemo(string scene) => new(new DemoBackend
    {
        FailWindows = scene == "sql-yonetici",
        FailInstall = scene == "kurulum-hata",
    }) { DemoCapture = true };

    /// <summary>
    /// Next presses per scene: hosgeldin 0, kod 1, sql 2, sql-yonetici and veritabani 3,
    /// kurulum-hazir 4, and kurulum-bitti and kurulum-hata 5, the last ending with a wait for the
    /// demo install.
    /// </summary>
    private static async Task Drive(WizardForm w, string scene)
    {
        await Task.Delay(200); // ilk render
        if (scene == "hosgeldin") return;
        await w.PressNextAsync();
        if (scene == "kod")
        {
            // The "kod" scene shows a shortened example, while later scenes fill a full-length
            // code before moving on.
            w.Page<TokenPage>().DemoFill("ppenr_7Hq2…(örnek)");
            return;
        }
        w.Page<TokenPage>().DemoFill("ppenr_ORNEKKODORNEKKODORNEKKODORNEKKOD12");
        await w.PressNextAsync();
        await Task.Delay(300);
        if (scene == "sql") return;
        if (scene == "sql-yonetici")
        {
            await w.PressNextAsync();
            w.Page<SqlServerPage>().DemoAdmin("OFIS\\kullanici ile bağlanıldı ama bu hesap SQL kullanıcısı oluşturamıyor.\nsa ya da sysadmin yetkili bir SQL hesabı girin. Bu bilgi kaydedilmez, yalnız kurulum sırasında kullanılır.");
            return;
        }
        await w.PressNextAsync();
        await Task.Delay(700);
        if (scene == "veritabani") return;
        await w.PressNextAsync();
        if (scene == "kurulum-hazir") return;
        await w.PressNextAsync();
        await Task.Delay(1500); // demo kurulum adımları
    }

    private static NewCodeForm NewCodeDemo()
    {
        // Apply always succeeds, so saving in a preview stores nothing.
        var f = new NewCodeForm(_ => true);
        f.Fill("ppenr_OrnekKod-Demo1234567890ab");
        return f;
    }

    private static StatusForm StatusDemo(bool error, bool waiting = false)
    {
        var now = DateTimeOffset.Now;
        if (waiting)
        {
            // Bağlantı panelden kaldırıldı: yeni panel kodu bekleniyor.
            var waitingStatus = new AgentStatus
            {
                State = AgentStatus.WaitingCode, StateText = AgentStatus.TextFor(AgentStatus.WaitingCode),
                Version = AgentInfo.Version, ServerHost = "app.lordemex.example", ErpType = "logo",
                Database = "ORNEKDB",
                LastError = "Bu bilgisayarın bağlantısı panelden kaldırıldı. Paneldeki yeni bağlantı kodunu girin.",
                LastErrorAt = now.AddMinutes(-1), UpdatedAt = now,
            };
            // Both providers return fixed values, so the window shows the same status on every
            // refresh.
            return new StatusForm(() => waitingStatus, () => "4  RUNNING");
        }
        // The error flag switches state, text, connection time, failure count, next retry, last
        // error and update message together, so one scene shows a healthy agent and the other a
        // retrying one.
        var status = new AgentStatus
        {
            State = error ? AgentStatus.Connecting : AgentStatus.Connected, StateText = error ? "Bağlanıyor" : "Bağlı", Version = AgentInfo.Version,
            AgentId = 12, ServerHost = "app.lordemex.example", ErpType = "logo", Database = "LOGODB",
            ConnectedSince = error ? null : now.AddHours(-26).AddMinutes(-14),
            LastQueryAt = now.AddMinutes(-3), QueriesOk = 1284, QueriesFailed = error ? 3 : 0,
            NextRetryAt = error ? now.AddSeconds(42) : null,
            LastError = error ? @"SQL Server'a bağlanılamadı: localhost\LOGO yanıt vermiyor (servis kapalı olabilir)." : null,
            LastErrorAt = error ? now.AddMinutes(-2) : null,
            UpdateMessage = error ? null : $"Güncel (son denetim {now.AddHours(-1):HH:mm})",
            UpdatedAt = now,
        };
        return new StatusForm(() => status, () => "4  RUNNING");
    }
}
