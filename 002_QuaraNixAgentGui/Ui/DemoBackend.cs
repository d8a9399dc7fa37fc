/*
 * Runs the setup flow with fixed sample data and short delays, so the GUI screens can be exercised
 * without any SQL Server or panel connection. Three init flags pick failure paths: Existing makes
 * an earlier enrollment appear to exist, FailWindows makes a Windows-authentication connect
 * succeed without the right to create a SQL user, and FailInstall aborts the install at its second
 * step. ConnectAsync and DetectAsync store the server and database they receive, so later reads of
 * Server and Database show what the user picked.
 */
using System.Threading;
using System.Threading.Tasks;
using LordeMex.Agent.Setup;
using LordeMex.Agent.Sql;

namespace LordeMex.Agent.Gui.Ui;

/// <summary>
/// Kurulum akışını gerçek bağlantı OLMADAN çalıştırır — GUI katmanını el ile
/// denemek içindir.
/// </summary>
internal sealed class DemoBackend : ISetupBackend
{
    public bool Existing { get; init; }
    public bool FailWindows { get; init; }
    public bool FailInstall { get; init; }

    public bool HasExistingEnrollment => Existing;
    /// <summary>
    /// Tied to the Existing flag, so it is null exactly when HasExistingEnrollment is false.
    /// </summary>
    public long? ExistingAgentId => Existing ? 12 : null;
    public string CurrentWindowsUser => @"ORNEK\muhasebe";

    public bool KeepEnrollment { get; set; } = false;
    public string Token { get; set; }
    public string Server { get; private set; } = @"localhost\LOGO";
    public bool IsLocalSql => true;
    public CredentialMode Mode { get; private set; }
    public string Database { get; private set; } = "LOGODB";
    public string? LogoFirm { get; set; } = "001";
    public string? Warning => null;
    public long? AgentId => 12;

    /// <summary>
    /// Any non-blank text is accepted; a null result means valid, and a non-null result is the
    /// message to show.
    /// </summary>
    public string? ValidateToken(string t) =>
        string.IsNullOrWhiteSpace(t) ? "Panelden aldığınız kodu yapıştırın." : null;

    public Task<List<SqlInstance>> DiscoverAsync(CancellationToken ct) =>
        Task.FromResult(new List<SqlInstance>
        {
            new(@"localhost\LOGO", @"localhost\LOGO  (SQL Server 2019)", "kayıt defteri", "15.0.2000.5"),
            new("localhost", "localhost  (SQL Server 2014)", "kayıt defteri", "12.0.6024.0"),
        });

    public async Task<ConnectOutcome> ConnectAsync(string? server, string? user, string? password, CancellationToken ct)
    {
        // The delay lets the UI's busy state show. If the token is cancelled, the await throws
        // before Server is changed.
        await Task.Delay(300, ct);
        // The null-forgiving operator only silences the compiler; a null server is stored as null.
        Server = server!;
        // A null user stands for Windows authentication. With FailWindows set, the first two
        // arguments are true and false: the connection works, but this account cannot create a SQL
        // user.
        if (FailWindows && user == null)
            return new ConnectOutcome(true, false,
                @"ORNEK\muhasebe ile bağlanıldı ama bu hesap SQL kullanıcısı oluşturamıyor. sa ya da sysadmin yetkili bir SQL hesabı girin.");
        // If no SQL user is given, the message names the current Windows account instead.
        return new ConnectOutcome(true, true,
            (user ?? CurrentWindowsUser) + " ile bağlanıldı. Yalnız okuma yetkili kullanıcı otomatik oluşturulacak.");
    }

    /// <summary>
    /// Returns at once with no delay. It ignores server and password and leaves Server unchanged,
    /// unlike ConnectAsync.
    /// </summary>
    public Task<ConnectOutcome> ConnectExistingAsync(string? server, string? user, string? password, CancellationToken ct) =>
        Task.FromResult(new ConnectOutcome(true, true, user + " ile bağlanıldı."));

    /// <summary>
    /// Two entries carry an ERP tag and two carry null, so the list has both detected and
    /// undetected databases.
    /// </summary>
    public Task<List<DbInfo>> LoadDatabasesAsync(CancellationToken ct) =>
        Task.FromResult(new List<DbInfo>
        {
            new("LOGODB", "logo", true),
            new("LOGODB_2025_ARSIV", "logo", true),
            new("ETIKET", null, true),
            new("PERSONEL_TAKIP", null, true),
        });

    /// <summary>
    /// The choice rests on a case-sensitive substring match on the database name; every other name
    /// gets the two-company text.
    /// </summary>
    public Task<string> DescribeAsync(string db, CancellationToken ct) =>
        Task.FromResult(db.Contains("ARSIV")
            ? "ÖRNEK TEKSTİL ŞİRKETİ (dönem 01, aktif 01 (2025))"
            : "ÖRNEK TEKSTİL ŞİRKETİ (dönem 01–02, aktif 02 (2026)) · ÖRNEK NAKLİYE ŞİRKETİ (dönem 01, aktif 01 (2026))");

    public Task<ErpDetection> DetectAsync(string db, CancellationToken ct)
    {
        // Recorded before the detection result is built, so Database reflects the last database
        // passed here.
        Database = db;
        List<LogoFirm> firms =
        [
            new("001", "ÖRNEK TEKSTİL ŞİRKETİ",
                [new LogoPeriod("01", false, null, null), new LogoPeriod("02", true, null, null)]),
            new("002", "ÖRNEK NAKLİYE ŞİRKETİ", [new LogoPeriod("01", true, null, null)]),
        ];
        // Apart from echoing db, the result is the same for every database.
        return Task.FromResult(new ErpDetection("logo", "Logo (Tiger / Go)",
            "Microsoft SQL Server 2019 (RTM) - 15.0.2000.5 (X64)", db, 812, firms));
    }

    public async Task RunAsync(IProgress<InstallStep> progress, CancellationToken ct)
    {
        var steps = new[]
        {
            "Yalnız okuma yetkili SQL kullanıcısı oluşturuluyor",
            "LordeMex'ye kaydediliyor",
            "Ayarlar şifrelenerek kaydediliyor",
            "Windows servisi kuruluyor ve başlatılıyor",
            "Bağlantı test ediliyor",
        };
        // Matched to steps by index, so the two arrays must stay the same length.
        var details = new[]
        {
            "lordemex_okuma oluşturuldu — yalnız SELECT, yazma yetkisi yok",
            "ajan no 12",
            "SQL parolası bu bilgisayara özel şifrelendi (DPAPI)",
            "otomatik başlar, çökerse yeniden başlar",
            "Bağlı — ajan no 12",
        };
        for (var i = 0; i < steps.Length; i++)
        {
            // Each step is reported twice: first with no result when it starts, then with its
            // outcome after the delay.
            progress.Report(new InstallStep(i, steps[i]));
            await Task.Delay(120, ct);
            // With FailInstall, step 1 is reported as failed and the method throws. Steps 2–4 are
            // never reported, and the caller sees the exception.
            if (FailInstall && i == 1)
            {
                progress.Report(new InstallStep(i, steps[i], false,
                    "Panel kodu geçersiz, kullanılmış ya da süresi dolmuş. Panelden yeni kod oluşturup tekrar deneyin."));
                throw new InvalidOperationException("token");
            }
            progress.Report(new InstallStep(i, steps[i], true, details[i]));
        }
    }

    /// <summary>
    /// Does nothing here because no admin credentials are ever held.
    /// </summary>
    public void ForgetAdmin() { }
}
