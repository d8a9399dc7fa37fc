using System.Text.RegularExpressions;

/// Sorgu metni için savunma katmanı: yorum ve literaller temizlendikten sonra yalnız tek
/// bir SELECT/WITH ifadesine izin verir; yazma/yönetim anahtar kelimeleri ve
/// xp_/sp_ önekli prosedürler reddedilir.
namespace LordeMex.Agent.Sql;

public static class SqlGuard
{
    public static readonly string[] Forbidden =
    [
        "INSERT", "UPDATE", "DELETE", "MERGE", "EXEC", "EXECUTE", "DROP", "ALTER", "CREATE",
        "TRUNCATE", "GRANT", "REVOKE", "DENY", "BACKUP", "RESTORE", "SHUTDOWN", "DBCC",
        "OPENROWSET", "OPENQUERY", "OPENDATASOURCE", "OPENXML", "BULK", "INTO", "WAITFOR",
        "DECLARE", "SET", "USE", "KILL", "RECONFIGURE", "CHECKPOINT", "UPDATETEXT", "WRITETEXT",
    ];

    static readonly Regex BlockComment = new(@"/\*.*?\*/", RegexOptions.Singleline | RegexOptions.CultureInvariant);
    static readonly Regex LineComment = new(@"--[^\n]*", RegexOptions.CultureInvariant);
    static readonly Regex Literal = new(@"N?'(?:[^']|'')*'", RegexOptions.CultureInvariant);
    // Literal ve yorumlar tek geçişte, soldan sağa: literal içindeki "--" ya da "/*" yorum sayılmaz.
    static readonly Regex LiteralOrComment = new($"{Literal}|{BlockComment}|{LineComment}", RegexOptions.Singleline | RegexOptions.CultureInvariant);
    static readonly Regex FirstWord = new(@"^\s*(SELECT|WITH)(?![A-Za-z0-9_])", Opt);
    const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    const string W = "[A-Za-z0-9_]";
    static readonly Regex ForbiddenRe = new($@"(?<!{W})({string.Join('|', Forbidden)})(?!{W})", Opt);
    // xp_/sp_ önekli sistem prosedürleri, kelime sınırıyla.
    static readonly Regex SysProc = new($@"(?<!{W})(xp_|sp_){W}+", Opt);

    /// Yorum/literal temizlenmiş SQL'i inceler. Engel yoksa null, varsa sebep döner.
    public static string? Check(string sql)
    {
        var cleaned = Strip(sql).Trim().TrimEnd(';', ' ', '\t', '\r', '\n');
        if (cleaned.Length == 0) return "Boş sorgu";
        if (cleaned.Contains(';')) return "Birden fazla ifade yasak";
        if (!FirstWord.IsMatch(cleaned)) return "Sorgu SELECT veya WITH ile başlamalı";
        if (ForbiddenRe.Match(cleaned) is { Success: true } m) return $"Yasak anahtar kelime: {m.Groups[1].Value.ToUpperInvariant()}";
        if (SysProc.Match(cleaned) is { Success: true } s) return $"Sistem prosedürü yasak: {s.Value}";
        return null;
    }

    public static string Strip(string sql) =>
        LiteralOrComment.Replace(sql, m => m.Value[0] is '-' or '/' ? " " : "''");
}
