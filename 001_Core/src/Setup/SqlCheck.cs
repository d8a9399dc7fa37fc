using Microsoft.Data.SqlClient;
using LordeMex.Agent.Core;
using LordeMex.Agent.Sql;

namespace LordeMex.Agent.Setup;

/// <summary>
/// Kurulum sonunda "gerçekten bağlanıp işe yarıyor mu" sınaması yapar. Bunu
/// yapmadan, hatalı bir connection string ile kurulum biter, servis logu hatayla
/// dolar ve kullanıcı bunun neden olduğunu anlamaz.
/// </summary>
public static class SqlCheck
{
    public sealed record Result(ErpDetection Erp, PermissionReport Perms);

    const string PermSql = """
        SELECT SUSER_SNAME(),
               HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'SELECT'),
               IS_SRVROLEMEMBER('sysadmin'), IS_MEMBER('db_owner'), IS_MEMBER('db_datawriter'),
               HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'INSERT'), HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'UPDATE'),
               HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'DELETE'), HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'ALTER')
        """;

    /// <summary>
    /// Bağlı kullanıcının okuma/yazma yetkileri ve rol üyelikleri.
    /// </summary>
    public static async Task<PermissionReport> PermissionsAsync(SqlConnection conn, CancellationToken ct)
    {
        using var cmd = new SqlCommand(PermSql, conn) { CommandTimeout = 15 };
        using var r = await cmd.ExecuteReaderAsync(ct);
        await r.ReadAsync(ct);
        static bool Flag(int i, SqlDataReader r) => !r.IsDBNull(i) && Convert.ToInt32(r.GetValue(i)) == 1;
        return new PermissionReport(
            r.IsDBNull(0) ? "?" : r.GetString(0),
            Flag(1, r), Flag(2, r), Flag(3, r), Flag(4, r),
            Flag(5, r), Flag(6, r), Flag(7, r), Flag(8, r));
    }

    /// <summary>
    /// Veritabanına hiç yazmadan önce hedef makinenin DB'ye gerçekten ulaşıp
    /// ulaşmadığını gösterir. Ağ/DNS sorunu burada anlaşılır.
    /// </summary>
    public static async Task<List<string>> DatabasesAsync(SqlSettings s, CancellationToken ct)
    {
        using var conn = new SqlConnection(s.BuildConnectionString("master"));
        await conn.OpenAsync(ct);
        using var cmd = new SqlCommand(
            "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1 ORDER BY name", conn)
        { CommandTimeout = 15 };
        using var r = await cmd.ExecuteReaderAsync(ct);
        var list = new List<string>();
        while (await r.ReadAsync(ct)) list.Add(r.GetString(0));
        return list;
    }

    public static async Task<Result> TestAsync(SqlSettings s, CancellationToken ct)
    {
        using var conn = new SqlConnection(s.BuildConnectionString(null));
        await conn.OpenAsync(ct);
        var perms = await PermissionsAsync(conn, ct);
        var erp = await ErpDetector.DetectAsync(conn, ct);
        return new Result(erp, perms);
    }

    /// <summary>SQL kapsayıcı hatasına değil, anlaşılır bir Türkçe cümleye çevirir.</summary>
    public static string Friendly(SqlException e) => e.Number switch
    {
        18456 => "Kullanıcı adı veya parola hatalı (SQL hata 18456). SQL Server'da 'SQL Server and Windows Authentication mode' açık olmalı.",
        4060 => "Veritabanı bulunamadı ya da bu kullanıcının erişimi yok (4060).",
        -1 or 2 or 26 or 53 => "SQL Server'a ulaşılamadı. Sunucu adı/örnek adı (ör. SUNUCU\\LOGO), SQL Browser servisi ve TCP/IP protokolünü kontrol edin.",
        _ => $"SQL hata {e.Number}: {e.Message}",
    };
}
