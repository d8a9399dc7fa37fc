/*
 * Builds a T-SQL script that creates a SQL login and database user, gives it `db_datareader` and
 * denies write and alter rights, with the given database and login names inserted into it.
 */
namespace LordeMex.Agent.Setup;

/// <summary>Yardımcı SQL şablonları.</summary>
public static class SqlScripts
{
    /// <summary>Yalnız okuma yetkili bir SQL kullanıcısı oluşturan betik.</summary>
    public static string ReadOnlyUser(string database = "LOGO_VERITABANI", string login = "lordemex_okuma")
    {
        // A `]` is doubled so each name stays inside its `[...]` identifier, and a `'` is doubled
        // for the `N'...'` literal; with a null argument, `?.` yields null and the slot
        // interpolates as empty.
        var db = database?.Replace("]", "]]");
        var user = login?.Replace("]", "]]");
        var userLiteral = login?.Replace("'", "''");
        return
$"""
-- LordeMex: yalnız OKUMA yetkili SQL kullanıcısı
-- SQL Server Management Studio'da sysadmin yetkili bir hesapla çalıştırın.
-- 1) Parolayı değiştirin  2) [{db}] yerine Logo/Nebim veritabanınızın adını yazın.
USE [master];
CREATE LOGIN [{user}] WITH PASSWORD = N'Buraya-Guclu-Bir-Parola-Yazin!', CHECK_POLICY = ON, DEFAULT_DATABASE = [{db}];
GO
USE [{db}];
CREATE USER [{user}] FOR LOGIN [{user}];
EXEC sp_addrolemember N'db_datareader', N'{userLiteral}';   -- yalnız SELECT
DENY INSERT, UPDATE, DELETE, ALTER TO [{user}];          -- ek güvence: yazma/değiştirme yok
GO
""";
    }
}
