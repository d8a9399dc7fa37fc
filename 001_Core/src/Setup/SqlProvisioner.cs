using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using LordeMex.Agent.Diagnostics;
using LordeMex.Agent.Core;
using LordeMex.Agent.Sql;

namespace LordeMex.Agent.Setup;

/// <summary>Ajanın SQL Server'a hangi kimlikle bağlanacağı.</summary>
public enum CredentialMode { AutoReadOnlyLogin, ServiceAccount, ExistingLogin }

public sealed record ServiceAccountResult(string Account, bool HasWrite);

/// <summary>
/// Kurulumda yönetici hesabıyla yapılan SQL işleri: yetki denetimi, veritabanı listesi, yalnız okuma
/// yetkili girişin (ya da servis hesabının) hazırlanması. Her komut tek bir T-SQL ifadesidir.
/// </summary>
public static class SqlProvisioner
{
    public static SqlConnectionStringBuilder AdminConnection(string server, string? user, string? password, string db)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = server,
            InitialCatalog = db,
            ApplicationName = "SolvaNo/" + AgentInfo.Version + " kurulum",
            ConnectTimeout = 15,
            Encrypt = SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = true,
        };
        if (user is null) b.IntegratedSecurity = true;
        else { b.UserID = user; b.Password = password ?? ""; }
        return b;
    }

    /// <summary>Sunucu bu makinede mi (localhost, ., (local), 127.0.0.1, ::1, makine adı; örnek adı ve port hariç).</summary>
    public static bool IsLocalServer(string server)
    {
        var host = server.Trim();
        if (host.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) host = host[4..];
        host = host.Split('\\', ',')[0].Trim();
        return host is "." or "(local)" or "127.0.0.1" or "::1" or "[::1]"
               || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    static SqlConnectionStringBuilder For(SqlConnectionStringBuilder cs, string db) =>
        new(cs.ConnectionString) { InitialCatalog = db };

    static async Task<SqlConnection> OpenAsync(SqlConnectionStringBuilder cs, CancellationToken ct)
    {
        var conn = new SqlConnection(cs.ConnectionString);
        try { await conn.OpenAsync(ct); }
        catch { await conn.DisposeAsync(); throw; }
        return conn;
    }

    static async Task<object?> ScalarAsync(SqlConnection conn, string sql, CancellationToken ct, string? name = null)
    {
        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
        if (name is not null) cmd.Parameters.Add(new SqlParameter("@n", System.Data.SqlDbType.NVarChar, 128) { Value = name });
        var v = await cmd.ExecuteScalarAsync(ct);
        return v is DBNull ? null : v;
    }

    static string Q(string name) => "[" + name.Replace("]", "]]") + "]";

    public static async Task<AdminProbe> ProbeAsync(SqlConnectionStringBuilder cs, CancellationToken ct)
    {
        const string sql = """
            SELECT SUSER_SNAME(), IS_SRVROLEMEMBER('sysadmin'), IS_SRVROLEMEMBER('securityadmin'),
                   HAS_PERMS_BY_NAME(NULL, NULL, 'ALTER ANY LOGIN'),
                   CAST(SERVERPROPERTY('IsIntegratedSecurityOnly') AS int),
                   CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)),
                   CAST(SERVERPROPERTY('ServerName') AS nvarchar(256))
            """;
        using var conn = await OpenAsync(cs, ct);
        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 15 };
        using var r = await cmd.ExecuteReaderAsync(ct);
        await r.ReadAsync(ct);
        bool Flag(int i) => !r.IsDBNull(i) && Convert.ToInt32(r.GetValue(i)) == 1;
        var version = r.IsDBNull(5) ? "" : r.GetString(5);
        return new AdminProbe(r.IsDBNull(0) ? "?" : r.GetString(0), Flag(1), Flag(2), Flag(3), Flag(4),
            int.TryParse(version.Split('.')[0], out var major) ? major : 0, version, r.IsDBNull(6) ? "" : r.GetString(6));
    }

    /// <summary>Erişilebilen kullanıcı veritabanları, ERP türleri ve yöneticinin orada kullanıcı açıp açamayacağı.</summary>
    public static async Task<List<DbInfo>> ListDatabasesAsync(SqlConnectionStringBuilder cs, CancellationToken ct)
    {
        var names = new List<(string Name, bool CanGrant)>();
        using (var conn = await OpenAsync(For(cs, "master"), ct))
        using (var cmd = new SqlCommand(
            "SELECT name, HAS_PERMS_BY_NAME(name, 'DATABASE', 'ALTER ANY USER') FROM sys.databases WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1 ORDER BY name", conn)
            { CommandTimeout = 15 })
        using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
                names.Add((r.GetString(0), !r.IsDBNull(1) && Convert.ToInt32(r.GetValue(1)) == 1));

        var list = new List<DbInfo>();
        foreach (var (name, canGrant) in names)
        {
            string? erp = null;
            try
            {
                using var conn = await OpenAsync(For(cs, name), ct);
                erp = (await ErpDetector.DetectAsync(conn, ct)).ErpType;
            }
            catch (SqlException) { /* açılamayan veritabanı ERP'siz görünür */ }
            list.Add(new DbInfo(name, erp!, canGrant));
        }
        return list;
    }

    /// <summary>
    /// <paramref name="login"/> girişini rastgele parolayla oluşturur (varsa parolasını yeniler), veritabanında
    /// kullanıcısını açıp yalnız db_datareader verir, sonra o girişle bağlanıp yetkileri ve ERP'yi doğrular.
    /// </summary>
    public static async Task<ProvisionResult> ProvisionAsync(SqlConnectionStringBuilder cs, string database, string? password,
        string login, Action<string> log, CancellationToken ct)
    {
        password ??= RandomPassword();
        bool existed;
        using (var master = await OpenAsync(For(cs, "master"), ct))
        {
            existed = Convert.ToInt32(await ScalarAsync(master, "SELECT COUNT(*) FROM sys.server_principals WHERE name = @n", ct, login)) > 0;
            var pw = "N'" + password.Replace("'", "''") + "'";
            await ScalarAsync(master, existed
                ? $"ALTER LOGIN {Q(login)} WITH PASSWORD = {pw}"
                : $"CREATE LOGIN {Q(login)} WITH PASSWORD = {pw}, DEFAULT_DATABASE = {Q(database)}", ct);
            log(existed ? $"{login} girişi vardı; parolası yenilendi" : $"{login} girişi oluşturuldu");
        }

        await GrantReaderAsync(cs, database, login, log, ct);

        var check = new SqlConnectionStringBuilder(cs.ConnectionString)
        {
            InitialCatalog = database, IntegratedSecurity = false, UserID = login, Password = password, Pooling = false,
        };
        using var conn = await OpenAsync(check, ct);
        var perms = await SqlCheck.PermissionsAsync(conn, ct);
        if (!perms.CanSelect)
            throw new InvalidOperationException($"{login} ile bağlanıldı ama {database} veritabanında SELECT yetkisi görünmüyor.");
        var erp = await ErpDetector.DetectAsync(conn, ct);
        log($"{login} ile bağlanıldı: yalnız okuma, {erp.Label}");
        return new ProvisionResult(login, password, perms, erp, existed);
    }

    /// <summary>Windows hesabına (ör. NT AUTHORITY\SYSTEM) giriş, veritabanı kullanıcısı ve db_datareader verir.</summary>
    public static async Task<ServiceAccountResult> ProvisionServiceAccountAsync(SqlConnectionStringBuilder cs, string database,
        string account, Action<string>? log, CancellationToken ct)
    {
        log ??= _ => { };
        bool sysadmin;
        using (var master = await OpenAsync(For(cs, "master"), ct))
        {
            if (Convert.ToInt32(await ScalarAsync(master, "SELECT COUNT(*) FROM sys.server_principals WHERE name = @n", ct, account)) == 0)
            {
                await ScalarAsync(master, $"CREATE LOGIN {Q(account)} FROM WINDOWS", ct);
                log($"{account} girişi oluşturuldu");
            }
            sysadmin = Convert.ToInt32(await ScalarAsync(master, "SELECT IS_SRVROLEMEMBER('sysadmin', @n)", ct, account) ?? 0) == 1;
        }

        await GrantReaderAsync(cs, database, account, log, ct);

        using var conn = await OpenAsync(For(cs, database), ct);
        using var cmd = new SqlCommand("SELECT IS_ROLEMEMBER('db_owner', @n), IS_ROLEMEMBER('db_datawriter', @n)", conn) { CommandTimeout = 30 };
        cmd.Parameters.Add(new SqlParameter("@n", System.Data.SqlDbType.NVarChar, 128) { Value = account });
        using var r = await cmd.ExecuteReaderAsync(ct);
        await r.ReadAsync(ct);
        var writer = Enumerable.Range(0, 2).Any(i => !r.IsDBNull(i) && Convert.ToInt32(r.GetValue(i)) == 1);
        return new ServiceAccountResult(account, sysadmin || writer);
    }

    /// <summary>Veritabanında girişin kullanıcısı yoksa açılır; db_datareader rolüne eklenir.</summary>
    static async Task GrantReaderAsync(SqlConnectionStringBuilder cs, string database, string login, Action<string> log, CancellationToken ct)
    {
        using var db = await OpenAsync(For(cs, database), ct);
        if (Convert.ToInt32(await ScalarAsync(db, "SELECT COUNT(*) FROM sys.database_principals WHERE name = @n", ct, login)) == 0)
        {
            await ScalarAsync(db, $"CREATE USER {Q(login)} FOR LOGIN {Q(login)}", ct);
            log($"{database} veritabanında {login} kullanıcısı oluşturuldu");
        }
        await ScalarAsync(db, $"ALTER ROLE db_datareader ADD MEMBER {Q(login)}", ct);
        log($"{login} → {database}: db_datareader");
    }

    /// <summary>SQL Server parola kuralına uyan (büyük/küçük harf, rakam, simge) 24 karakterlik rastgele parola.</summary>
    static string RandomPassword()
    {
        const string upper = "ABCDEFGHJKLMNPQRSTUVWXYZ", lower = "abcdefghijkmnpqrstuvwxyz", digits = "23456789", symbols = "-_.!#%+";
        var all = upper + lower + digits + symbols;
        var chars = new[] { upper, lower, digits, symbols }.Select(set => set[RandomNumberGenerator.GetInt32(set.Length)])
            .Concat(Enumerable.Range(0, 20).Select(_ => all[RandomNumberGenerator.GetInt32(all.Length)])).ToArray();
        RandomNumberGenerator.Shuffle(chars.AsSpan());
        return new string(chars);
    }

    /// <summary>Sihirbazın dar kutularında gösterilecek ileti: ilk satır, en çok 160 karakter (bazı sürücü
    /// iletileri — Mono'da Kerberos gibi — ardından açıklama ve yığın dökümü taşır).</summary>
    public static string Friendly(Exception e) =>
        Scrubber.Scrub((e is SqlException s ? SqlCheck.Friendly(s) : e.Message).Split('\n')[0].TrimEnd(), 160);
}
