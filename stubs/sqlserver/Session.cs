// STAND-IN, NOT THE REAL SQL SERVER. Bir istemci bağlantısı: MS-TDS 7.4'ün Microsoft.Data.SqlClient'ın
// burada kullandığı alt kümesi (PRELOGIN şifresiz, LOGIN7, SQLBatch, sp_executesql RPC, işlem yöneticisi,
// attention). İfadeler oturumun SQLite bağlantısında çalışır; T-SQL işlevleri ve sys şeması oraya eklenir.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStub;

public sealed class Session(StubServer server, TcpClient tcp)
{
    readonly NetworkStream _s = tcp.GetStream();
    int _packetSize = 4096;
    Login _who = null!;
    string _db = "master", _loginDb = "master";
    SqliteConnection? _conn;
    SqliteTransaction? _tx;
    long _txId;
    readonly Dictionary<string, long> _objects = new(StringComparer.OrdinalIgnoreCase);
    Store St => server.Store;
    string ServerName => server.Instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
        ? Environment.MachineName : $@"{Environment.MachineName}\{server.Instance}";

    public void Run()
    {
        try
        {
            using (tcp)
                while (Read() is { } m)
                {
                    var w = new W();
                    if ((m.Status & 0x08) != 0) Reset(w);
                    switch (m.Type)
                    {
                        case 0x12: Prelogin(w); break;
                        case 0x10: if (!Login7(m.Data, w)) { Send(w); return; } break;
                        case 0x01: Batch(m.Data, w); break;
                        case 0x03: Rpc(m.Data, w); break;
                        case 0x0E: Transaction(m.Data, w); break;
                        case 0x06: w.Done(0xFD, 0x20, 0); break;
                        default: continue;
                    }
                    Send(w);
                }
        }
        catch (Exception e)
        {
            if (e is not (IOException or SocketException or ObjectDisposedException)) Console.Error.WriteLine($"Bağlantı kapatıldı: {e.Message}");
        }
        finally { _conn?.Dispose(); }
    }

    // ===== Paketler =========================================================

    (byte Type, byte Status, byte[] Data)? Read()
    {
        var body = new MemoryStream();
        var head = new byte[8];
        byte type = 0, status = 0;
        for (var first = true; ; first = false)
        {
            if (!Fill(head)) return null;
            if (first) (type, status) = (head[0], head[1]);
            var part = new byte[BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2)) - 8];
            if (!Fill(part)) return null;
            body.Write(part);
            if ((head[1] & 0x01) != 0) return (type, status, body.ToArray());
        }
    }

    bool Fill(byte[] b)
    {
        for (var n = 0; n < b.Length;)
        {
            var k = _s.Read(b, n, b.Length - n);
            if (k == 0) return false;
            n += k;
        }
        return true;
    }

    void Send(W w)
    {
        var data = w.ToArray();
        byte id = 1;
        for (var at = 0; at < data.Length || at == 0; id++)
        {
            var len = Math.Min(_packetSize - 8, data.Length - at);
            var head = new byte[8];
            head[0] = 0x04;
            head[1] = (byte)(at + len >= data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(head.AsSpan(2), (ushort)(len + 8));
            head[6] = id;
            _s.Write(head);
            _s.Write(data, at, len);
            at += len;
            if (len == 0) break;
        }
    }

    // ===== Oturum açma ======================================================

    void Prelogin(W w)
    {
        // VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, THREADID, MARS; seçenek başlıkları 5 bayt, sonra 0xFF.
        (byte Token, byte[] Data)[] opts = [(0, [16, 0, 0x03, 0xE8, 0, 0]), (1, [0x02]), (2, [0]), (3, [0, 0, 0, 0]), (4, [0])];
        var at = opts.Length * 5 + 1;
        foreach (var (token, data) in opts) { w.U8(token); w.U16BE(at); w.U16BE(data.Length); at += data.Length; }
        w.U8(0xFF);
        foreach (var (_, data) in opts) w.Bytes(data);
    }

    bool Login7(byte[] d, W w)
    {
        string Str(int at, bool password = false)
        {
            var (off, len) = (BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at)), BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at + 2)));
            var bytes = d.AsSpan(off, len * 2).ToArray();
            if (password) for (var i = 0; i < bytes.Length; i++) { var b = bytes[i] ^ 0xA5; bytes[i] = (byte)((b << 4) | (b >> 4)); }
            return Encoding.Unicode.GetString(bytes);
        }
        _packetSize = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(8)), 512, 32767);
        var user = Str(40);
        if ((d[25] & 0x80) != 0)
            return Fail(w, 18452, 14, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.");
        if (St.CheckPassword(user, Str(44, true)) is not { } who)
            return Fail(w, 18456, 14, $"Login failed for user '{user}'.");
        var asked = Str(68);
        var db = St.Database(asked.Length == 0 ? "master" : asked);
        if (db is null || !St.CanOpen(who, db))
            return Fail(w, 4060, 11, $"Cannot open database \"{asked}\" requested by the login. The login failed.");
        _who = who;
        _loginDb = db;
        Use(db);
        w.EnvChange(1, w2 => { w2.BVarChar(db); w2.BVarChar("master"); });
        w.EnvChange(7, w2 => { w2.U8(5); w2.Bytes(Tds.Collation); w2.U8(0); });
        var prog = "Microsoft SQL Server";
        w.U8(0xAD); w.U16(1 + 4 + 1 + prog.Length * 2 + 4);
        w.U8(1); w.Bytes([0x74, 0x00, 0x00, 0x04]); w.BVarChar(prog); w.Bytes([16, 0, 0x03, 0xE8]);
        w.EnvChange(4, w2 => { w2.BVarChar(_packetSize.ToString(CultureInfo.InvariantCulture)); w2.BVarChar("4096"); });
        w.Done(0xFD, 0, 0);
        Console.WriteLine($"Oturum açıldı: {who.Name} → {db}");
        return true;
    }

    bool Fail(W w, int number, byte cls, string message)
    {
        w.Error(number, cls, message, ServerName);
        w.Done(0xFD, 0x02, 0);
        Console.WriteLine($"Oturum reddedildi ({number}): {message}");
        return false;
    }

    void Use(string db)
    {
        _conn?.Dispose();
        _tx = null;
        _db = db;
        _conn = St.OpenDb(db);
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = """
            ATTACH ':memory:' AS sys;
            CREATE TABLE sys.databases(name TEXT COLLATE NOCASE, database_id INT, state INT);
            CREATE TABLE sys.tables(name TEXT COLLATE NOCASE, object_id INT);
            CREATE TABLE sys.server_principals(name TEXT COLLATE NOCASE, type TEXT);
            CREATE TABLE sys.database_principals(name TEXT COLLATE NOCASE, type TEXT);
            """;
        cmd.ExecuteNonQuery();
        var c = _conn;
        c.CreateFunction("SUSER_SNAME", () => _who.Name);
        c.CreateFunction("DB_NAME", () => _db);
        c.CreateFunction("IS_SRVROLEMEMBER", (string r) => _who.Has(r) ? 1L : 0L);
        c.CreateFunction("IS_SRVROLEMEMBER", (string r, string login) => St.FindLogin(login) is { } l ? (l.Has(r) ? 1L : 0L) : (long?)null);
        c.CreateFunction("IS_MEMBER", (string r) => (_who.Sysadmin
            ? r.Equals("db_owner", StringComparison.OrdinalIgnoreCase) || r.Equals("public", StringComparison.OrdinalIgnoreCase)
            : St.UserOf(_db, _who.Name) is { } u && St.InRole(_db, u, r)) ? 1L : 0L);
        c.CreateFunction("IS_ROLEMEMBER", (string r, string user) =>
            St.Users(_db).Any(u => u.Name.Equals(user, StringComparison.OrdinalIgnoreCase)) ? (St.InRole(_db, user, r) ? 1L : 0L) : (long?)null);
        c.CreateFunction("HAS_PERMS_BY_NAME", (string? sec, string? cls, string perm) => St.HasPerms(_who, _db, sec, cls, perm));
        c.CreateFunction("HAS_DBACCESS", (string db) => St.Database(db) is { } d ? (St.CanOpen(_who, d) ? 1L : 0L) : (long?)null);
        c.CreateFunction("OBJECT_ID", (string name) =>
            _objects.TryGetValue(Regex.Replace(name, @"^(\[?dbo\]?\.)|[\[\]]", ""), out var id) ? id : (long?)null);
        c.CreateFunction("SERVERPROPERTY", (string p) => p.ToUpperInvariant() switch
        {
            "PRODUCTVERSION" => StubServer.Version,
            "PRODUCTMAJORVERSION" => "16",
            "ISINTEGRATEDSECURITYONLY" => "0",
            "SERVERNAME" => ServerName,
            "MACHINENAME" => Environment.MachineName,
            "INSTANCENAME" => server.Instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? null : server.Instance,
            "EDITION" => "Developer Edition (64-bit)",
            _ => null,
        });
    }

    void Reset(W w)
    {
        _tx?.Dispose();
        _tx = null;
        if (_db != _loginDb) Use(_loginDb);
        w.EnvChange(18, w2 => { w2.U8(0); w2.U8(0); });
    }

    /// <summary>sys şeması her ifadeden önce güncel durumla doldurulur.</summary>
    void RefreshCatalog()
    {
        void Put(string table, IEnumerable<object[]> rows)
        {
            using var cmd = _conn!.CreateCommand();
            cmd.CommandText = $"DELETE FROM sys.{table}";
            cmd.ExecuteNonQuery();
            foreach (var row in rows)
            {
                cmd.CommandText = $"INSERT INTO sys.{table} VALUES({string.Join(",", row.Select((_, i) => "$" + i))})";
                cmd.Parameters.Clear();
                for (var i = 0; i < row.Length; i++) cmd.Parameters.AddWithValue("$" + i, row[i]);
                cmd.ExecuteNonQuery();
            }
        }
        _objects.Clear();
        using (var cmd = _conn!.CreateCommand())
        {
            cmd.CommandText = "SELECT name, rowid FROM main.sqlite_master WHERE type IN ('table', 'view')";
            using var r = cmd.ExecuteReader();
            while (r.Read()) _objects[r.GetString(0)] = 1000 + r.GetInt64(1);
        }
        Put("databases", St.Databases().Select(d => new object[] { d.Name, d.Id, 0 }));
        Put("tables", _objects.Select(o => new object[] { o.Key, o.Value }));
        Put("server_principals", St.ServerPrincipals().Select(p => new object[] { p.Name, p.Type }));
        Put("database_principals", St.DatabasePrincipals(_db).Select(p => new object[] { p.Name, p.Type }));
    }

    // ===== İstekler =========================================================

    static int Headers(byte[] d) => BinaryPrimitives.ReadInt32LittleEndian(d);

    void Batch(byte[] d, W w)
    {
        var at = Headers(d);
        Execute(Encoding.Unicode.GetString(d, at, d.Length - at), [], w, false);
    }

    void Rpc(byte[] d, W w)
    {
        var p = Headers(d);
        var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p));
        p += 2;
        if (nameLen != 0xFFFF || BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p)) != 10)
        {
            w.Error(2812, 16, "Could not find stored procedure (the stand-in knows only sp_executesql).", ServerName);
            w.Done(0xFE, 0x02, 0);
            return;
        }
        p += 4;   // ProcID + OptionFlags
        string stmt = "";
        var ps = new List<SqliteParameter>();
        for (var i = 0; p < d.Length; i++)
        {
            var name = Encoding.Unicode.GetString(d, p + 1, d[p] * 2);
            p += 1 + d[p] * 2 + 1;   // ad, durum baytı
            var value = Tds.ReadValue(d, ref p);
            if (i == 0) stmt = (string)value!;
            else if (i > 1) ps.Add(new SqliteParameter(name, value ?? DBNull.Value));
        }
        Execute(stmt, ps, w, true);
    }

    void Transaction(byte[] d, W w)
    {
        var p = Headers(d);
        var old = BitConverter.GetBytes(_txId);
        switch (BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p)))
        {
            case 5:
                _tx = _conn!.BeginTransaction(deferred: true);
                var id = BitConverter.GetBytes(++_txId);
                w.EnvChange(8, w2 => { w2.U8(8); w2.Bytes(id); w2.U8(0); });
                break;
            case 7:
                _tx?.Commit(); _tx = null;
                w.EnvChange(9, w2 => { w2.U8(0); w2.U8(8); w2.Bytes(old); });
                break;
            case 8:
                _tx?.Rollback(); _tx = null;
                w.EnvChange(10, w2 => { w2.U8(0); w2.U8(8); w2.Bytes(old); });
                break;
        }
        w.Done(0xFD, 0, 0);
    }

    void Execute(string text, List<SqliteParameter> ps, W w, bool rpc)
    {
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        text = text.Trim();
        try
        {
            if (!St.TrySecurity(text, _who, _db))
            {
                RefreshCatalog();
                using var cmd = _conn!.CreateCommand();
                cmd.CommandText = Tds.Rewrite(text, ServerName);
                cmd.Transaction = _tx;
                cmd.Parameters.AddRange(ps);
                using var r = cmd.ExecuteReader();
                do
                {
                    if (r.FieldCount > 0) Tds.WriteResult(r, w, done);
                } while (r.NextResult());
            }
            if (rpc) { w.U8(0x79); w.U32(0); }
            w.Done(rpc ? (byte)0xFE : (byte)0xFD, 0, 0);
        }
        catch (Exception e) when (e is SqlError or SqliteException)
        {
            var (num, cls) = e is SqlError se ? (se.Number, se.Class)
                : e.Message.Contains("no such table") ? (208, (byte)16)
                : e.Message.Contains("no such column") ? (207, (byte)16) : (102, (byte)16);
            w.Error(num, cls, e.Message, ServerName);
            w.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
        }
    }
}
