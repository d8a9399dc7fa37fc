// STAND-IN, NOT THE REAL SQL SERVER. Yedeğin verisi: veri klasöründe veritabanı başına bir SQLite dosyası
// (<AD>.db); master.db girişleri, veritabanı kullanıcılarını, rol üyeliklerini ve DENY'leri tutar. İlk
// açılışta seed/<AD>.sql dosyalarından veritabanları kurulur. Güvenlik ifadeleri (CREATE/ALTER LOGIN,
// CREATE USER, ALTER ROLE ... ADD MEMBER, DENY) ve izin işlevleri bu tablolara göre çalışır.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStub;

/// <summary>SQL Server'ın istemciye gönderdiği hata (numara, sınıf, metin).</summary>
public sealed class SqlError(int number, byte cls, string message) : Exception(message)
{
    public int Number { get; } = number;
    public byte Class { get; } = cls;
}

public sealed record Login(string Name, bool Windows, string SrvRoles)
{
    public bool Has(string role) => SrvRoles.Split(',').Contains(role, StringComparer.OrdinalIgnoreCase);
    public bool Sysadmin => Has("sysadmin");
}

public sealed class Store
{
    static readonly string[] DbRoles = ["db_owner", "db_datareader", "db_datawriter", "db_ddladmin", "public"];
    readonly string _dir;
    readonly SqliteConnection _master;

    public Store(string dir, string saPassword)
    {
        _dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(_dir);
        foreach (var seed in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "seed"), "*.sql"))
        {
            var file = FileOf(Path.GetFileNameWithoutExtension(seed));
            if (File.Exists(file)) continue;
            using var c = Open(file);
            Exec(c, File.ReadAllText(seed));
        }
        _master = Open(FileOf("master"));
        Exec(_master, """
            CREATE TABLE IF NOT EXISTS logins(name TEXT PRIMARY KEY COLLATE NOCASE, password TEXT, windows INT NOT NULL DEFAULT 0, srvroles TEXT NOT NULL DEFAULT '');
            CREATE TABLE IF NOT EXISTS users(db TEXT COLLATE NOCASE, name TEXT COLLATE NOCASE, login TEXT COLLATE NOCASE, PRIMARY KEY(db, name));
            CREATE TABLE IF NOT EXISTS members(db TEXT COLLATE NOCASE, role TEXT COLLATE NOCASE, name TEXT COLLATE NOCASE, PRIMARY KEY(db, role, name));
            CREATE TABLE IF NOT EXISTS denies(db TEXT COLLATE NOCASE, perm TEXT COLLATE NOCASE, name TEXT COLLATE NOCASE, PRIMARY KEY(db, perm, name));
            """);
        Exec(_master, "INSERT INTO logins(name, password, srvroles) VALUES('sa', $a, 'sysadmin') ON CONFLICT(name) DO UPDATE SET password = $a", saPassword);
    }

    string FileOf(string db) => Path.Combine(_dir, db + ".db");

    public static SqliteConnection Open(string file)
    {
        var c = new SqliteConnection($"Data Source={file};Pooling=False");
        c.Open();
        return c;
    }

    public SqliteConnection OpenDb(string db) => Open(FileOf(db));

    static void Exec(SqliteConnection c, string sql, params object[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + (char)('a' + i), args[i]);
        cmd.ExecuteNonQuery();
    }

    List<object?[]> Rows(string sql, params object[] args)
    {
        lock (_master)
        {
            using var cmd = _master.CreateCommand();
            cmd.CommandText = sql;
            for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + (char)('a' + i), args[i]);
            using var r = cmd.ExecuteReader();
            var list = new List<object?[]>();
            while (r.Read())
            {
                var row = new object?[r.FieldCount];
                for (var i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                list.Add(row);
            }
            return list;
        }
    }

    void Write(string sql, params object[] args) { lock (_master) Exec(_master, sql, args); }

    /// <summary>master 1, ötekiler ada göre 5'ten başlayarak (2-4 SQL Server'ın sistem veritabanlarına ayrılmış).</summary>
    public List<(string Name, int Id)> Databases()
    {
        var names = Directory.GetFiles(_dir, "*.db").Select(f => Path.GetFileNameWithoutExtension(f)!)
            .Where(n => n != "master").Order(StringComparer.OrdinalIgnoreCase).ToList();
        return [("master", 1), .. names.Select((n, i) => (n, i + 5))];
    }

    public string? Database(string name) =>
        Databases().Select(d => d.Name).FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));

    public Login? FindLogin(string name) =>
        Rows("SELECT name, windows, srvroles FROM logins WHERE name = $a", name)
            .Select(r => new Login((string)r[0]!, (long)r[1]! == 1, (string)r[2]!)).FirstOrDefault();

    public Login? CheckPassword(string name, string password) =>
        Rows("SELECT 1 FROM logins WHERE name = $a AND windows = 0 AND password = $b", name, password).Count == 1
            ? FindLogin(name) : null;

    public List<Login> Logins() =>
        Rows("SELECT name, windows, srvroles FROM logins").Select(r => new Login((string)r[0]!, (long)r[1]! == 1, (string)r[2]!)).ToList();

    public string? UserOf(string db, string login) =>
        Rows("SELECT name FROM users WHERE db = $a AND login = $b", db, login).Select(r => (string?)r[0]).FirstOrDefault();

    public List<(string Name, bool Windows)> Users(string db) =>
        Rows("SELECT u.name, l.windows FROM users u JOIN logins l ON l.name = u.login WHERE u.db = $a", db)
            .Select(r => ((string)r[0]!, (long)r[1]! == 1)).ToList();

    public bool InRole(string db, string user, string role) =>
        role.Equals("public", StringComparison.OrdinalIgnoreCase)
        || Rows("SELECT 1 FROM members WHERE db = $a AND name = $b AND role = $c", db, user, role).Count > 0;

    public bool Denied(string db, string user, string perm) =>
        Rows("SELECT 1 FROM denies WHERE db = $a AND name = $b AND perm = $c", db, user, perm).Count > 0;

    /// <summary>HAS_PERMS_BY_NAME: sysadmin her şeye; DENY alır; db_owner hepsini, db_datareader SELECT,
    /// db_datawriter INSERT/UPDATE/DELETE, db_ddladmin ALTER verir. Sunucu düzeyi: ALTER ANY LOGIN securityadmin'de de.</summary>
    public long? HasPerms(Login who, string currentDb, string? securable, string? cls, string perm)
    {
        perm = perm.ToUpperInvariant();
        if (cls is null || cls.Equals("SERVER", StringComparison.OrdinalIgnoreCase))
            return who.Sysadmin || (perm == "ALTER ANY LOGIN" && who.Has("securityadmin")) ? 1 : 0;
        if (Database(securable ?? currentDb) is not { } db) return null;
        if (who.Sysadmin) return 1;
        if (UserOf(db, who.Name) is not { } user) return 0;
        if (Denied(db, user, perm)) return 0;
        if (InRole(db, user, "db_owner")) return 1;
        var role = perm switch
        {
            "SELECT" => "db_datareader",
            "INSERT" or "UPDATE" or "DELETE" => "db_datawriter",
            "ALTER" => "db_ddladmin",
            _ => null,
        };
        return role is not null && InRole(db, user, role) ? 1 : 0;
    }

    public bool CanOpen(Login who, string db) => who.Sysadmin || db == "master" || UserOf(db, who.Name) is not null;

    /// <summary>Sunucu ve veritabanı asıllarının listesi (sys.server_principals / sys.database_principals).</summary>
    public IEnumerable<(string Name, string Type)> ServerPrincipals() =>
        Logins().Select(l => (l.Name, l.Windows ? "U" : "S")).Concat([("sysadmin", "R"), ("securityadmin", "R")]);

    public IEnumerable<(string Name, string Type)> DatabasePrincipals(string db) =>
        Users(db).Select(u => (u.Name, u.Windows ? "U" : "S")).Concat([("dbo", "S"), ("guest", "S")])
            .Concat(DbRoles.Select(r => (r, "R")));

    // ===== Güvenlik ifadeleri ===============================================

    const string N = @"\[((?:[^\]]|\]\])+)\]";
    const string S = @"N?'((?:[^']|'')*)'";
    static readonly RegexOptions Ro = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    static readonly Regex CreateLogin = new($@"^CREATE\s+LOGIN\s+{N}\s+(?:WITH\s+PASSWORD\s*=\s*{S}|(FROM\s+WINDOWS))", Ro);
    static readonly Regex AlterLogin = new($@"^ALTER\s+LOGIN\s+{N}\s+WITH\s+PASSWORD\s*=\s*{S}", Ro);
    static readonly Regex CreateUser = new($@"^CREATE\s+USER\s+{N}\s+(?:FOR|FROM)\s+LOGIN\s+{N}\s*;?$", Ro);
    static readonly Regex AlterRole = new($@"^ALTER\s+ROLE\s+\[?(\w+)\]?\s+ADD\s+MEMBER\s+{N}\s*;?$", Ro);
    static readonly Regex Deny = new($@"^DENY\s+([\w\s,]+?)\s+TO\s+{N}\s*;?$", Ro);

    static string Name(Group g) => g.Value.Replace("]]", "]");

    /// <summary>İfade bir güvenlik ifadesiyse uygular ve true döner; değilse false (SQLite'a gider).</summary>
    public bool TrySecurity(string text, Login who, string db)
    {
        Match m;
        if (!Regex.IsMatch(text, @"^(CREATE\s+(LOGIN|USER)|ALTER\s+(LOGIN|ROLE)|DENY)\s", Ro)) return false;
        if (!who.Sysadmin && !who.Has("securityadmin"))
            throw new SqlError(15247, 16, "User does not have permission to perform this action.");
        if ((m = CreateLogin.Match(text)).Success)
        {
            var name = Name(m.Groups[1]);
            if (FindLogin(name) is not null) throw new SqlError(15025, 16, $"The server principal '{name}' already exists.");
            var windows = m.Groups[3].Success;
            Write("INSERT INTO logins(name, password, windows) VALUES($a, $b, $c)", name,
                windows ? DBNull.Value : m.Groups[2].Value.Replace("''", "'"), windows ? 1 : 0);
        }
        else if ((m = AlterLogin.Match(text)).Success)
        {
            var name = Name(m.Groups[1]);
            if (FindLogin(name) is null)
                throw new SqlError(15151, 16, $"Cannot alter the login '{name}', because it does not exist or you do not have permission.");
            Write("UPDATE logins SET password = $b WHERE name = $a", name, m.Groups[2].Value.Replace("''", "'"));
        }
        else if ((m = CreateUser.Match(text)).Success)
        {
            var (user, login) = (Name(m.Groups[1]), Name(m.Groups[2]));
            if (FindLogin(login) is null) throw new SqlError(15007, 16, $"'{login}' is not a valid login or you do not have permission.");
            if (DatabasePrincipals(db).Any(p => p.Name.Equals(user, StringComparison.OrdinalIgnoreCase)) || UserOf(db, login) is not null)
                throw new SqlError(15023, 16, $"User, group, or role '{user}' already exists in the current database.");
            Write("INSERT INTO users(db, name, login) VALUES($a, $b, $c)", db, user, login);
        }
        else if ((m = AlterRole.Match(text)).Success)
        {
            var (role, user) = (m.Groups[1].Value, Name(m.Groups[2]));
            if (!DbRoles.Contains(role, StringComparer.OrdinalIgnoreCase) || !Users(db).Any(u => u.Name.Equals(user, StringComparison.OrdinalIgnoreCase)))
                throw new SqlError(15151, 16, $"Cannot add the principal '{user}', because it does not exist or you do not have permission.");
            Write("INSERT OR IGNORE INTO members(db, role, name) VALUES($a, $b, $c)", db, role, user);
        }
        else if ((m = Deny.Match(text)).Success)
        {
            var user = Name(m.Groups[2]);
            if (!Users(db).Any(u => u.Name.Equals(user, StringComparison.OrdinalIgnoreCase)))
                throw new SqlError(15151, 16, $"Cannot find the user '{user}', because it does not exist or you do not have permission.");
            foreach (var perm in m.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                Write("INSERT OR IGNORE INTO denies(db, perm, name) VALUES($a, $b, $c)", db, perm.ToUpperInvariant(), user);
        }
        else throw new SqlError(102, 15, "Incorrect syntax (the stand-in knows only the security statements listed in its README).");
        return true;
    }
}
