// STAND-IN, NOT THE REAL SQL SERVER. TDS belirteçleri (DONE, ERROR, ENVCHANGE, COLMETADATA, ROW),
// RPC parametre değerlerinin okunması ve T-SQL'in SQLite'a uyarlanması (N'…', @@VERSION, @@SERVERNAME).
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStub;

/// <summary>Küçük endian yazıcı; cevap belirteçleri önce buna yazılır, sonra paketlere bölünür.</summary>
public sealed class W
{
    readonly MemoryStream _m = new();
    public byte[] ToArray() => _m.ToArray();
    public void U8(int v) => _m.WriteByte((byte)v);
    public void U16(int v) { U8(v); U8(v >> 8); }
    public void U16BE(int v) { U8(v >> 8); U8(v); }
    public void U32(uint v) { U16((int)v); U16((int)(v >> 16)); }
    public void U64(ulong v) { U32((uint)v); U32((uint)(v >> 32)); }
    public void Bytes(ReadOnlySpan<byte> b) => _m.Write(b);
    public void BVarChar(string s) { U8(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void Done(byte token, int status, long rows) { U8(token); U16(status); U16(0xC1); U64((ulong)rows); }

    public void EnvChange(int type, Action<W> values)
    {
        var inner = new W();
        inner.U8(type);
        values(inner);
        var b = inner.ToArray();
        U8(0xE3); U16(b.Length); Bytes(b);
    }

    public void Error(int number, byte cls, string message, string server)
    {
        message = message.Length > 2000 ? message[..2000] : message;
        var inner = new W();
        inner.U32((uint)number); inner.U8(1); inner.U8(cls);
        inner.UsVarChar(message); inner.BVarChar(server); inner.BVarChar(""); inner.U32(1);
        var b = inner.ToArray();
        U8(0xAA); U16(b.Length); Bytes(b);
    }
}

public static class Tds
{
    static readonly DateTime Base1900 = new(1900, 1, 1);
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];   // SQL_Latin1_General_CP1_CI_AS

    static string DateText(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    static ulong Le(ReadOnlySpan<byte> b) { ulong v = 0; for (var i = b.Length - 1; i >= 0; i--) v = v << 8 | b[i]; return v; }

    /// <summary>Bir RPC parametresinin TYPE_INFO'su ve değeri → SQLite'a bağlanacak değer.</summary>
    public static object? ReadValue(byte[] d, ref int p)
    {
        var t = d[p++];
        switch (t)
        {
            case 0x26 or 0x68 or 0x6D or 0x6F:   // INTN, BITN, FLTN, DATETIMN
            {
                p++;
                int len = d[p++];
                if (len == 0) return null;
                var b = d.AsSpan(p, len);
                p += len;
                return t switch
                {
                    0x26 => len switch { 1 => b[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(b), 4 => BinaryPrimitives.ReadInt32LittleEndian(b), _ => BinaryPrimitives.ReadInt64LittleEndian(b) },
                    0x68 => b[0] != 0 ? 1L : 0L,
                    0x6D => len == 4 ? BinaryPrimitives.ReadSingleLittleEndian(b) : BinaryPrimitives.ReadDoubleLittleEndian(b),
                    _ => DateText(len == 4
                        ? Base1900.AddDays(BinaryPrimitives.ReadUInt16LittleEndian(b)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(b[2..]))
                        : Base1900.AddDays(BinaryPrimitives.ReadInt32LittleEndian(b)).AddMilliseconds(Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(b[4..]) * 10 / 3.0))),
                };
            }
            case 0x6A or 0x6C:   // DECIMALN, NUMERICN
            {
                p += 2;
                var scale = d[p++];
                int len = d[p++];
                if (len == 0) return null;
                var mag = new BigInteger(d.AsSpan(p + 1, len - 1), isUnsigned: true);
                var v = (double)mag / Math.Pow(10, scale) * (d[p] == 1 ? 1 : -1);
                p += len;
                return v;
            }
            case 0x2A:   // DATETIME2N
            {
                var scale = d[p++];
                int len = d[p++];
                if (len == 0) return null;
                var time = Le(d.AsSpan(p, len - 3));
                var days = (int)Le(d.AsSpan(p + len - 3, 3));
                p += len;
                return DateText(DateTime.MinValue.AddDays(days).AddTicks((long)time * (long)Math.Pow(10, 7 - scale)));
            }
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5:   // NVARCHAR, NCHAR, VARCHAR, CHAR, VARBINARY
            {
                var max = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p));
                p += t == 0xA5 ? 2 : 7;
                byte[]? bytes;
                if (max == 0xFFFF)   // PLP (MAX)
                {
                    var total = BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(p));
                    p += 8;
                    if (total == ulong.MaxValue) return null;
                    var ms = new MemoryStream();
                    for (int n; (n = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(p))) > 0; p += n) { p += 4; ms.Write(d, p, n); }
                    p += 4;
                    bytes = ms.ToArray();
                }
                else
                {
                    var len = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p));
                    p += 2;
                    if (len == 0xFFFF) return null;
                    bytes = d[p..(p + len)];
                    p += len;
                }
                return t == 0xA5 ? bytes : (t is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
            }
            case 0x63 or 0x23:   // NTEXT, TEXT
            {
                p += 4 + 5;
                var len = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(p));
                p += 4;
                if (len < 0) return null;
                var s = (t == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(d, p, len);
                p += len;
                return s;
            }
            default:
                throw new SqlError(8016, 16, $"The stand-in does not know parameter type 0x{t:X2}.");
        }
    }

    /// <summary>N'…' → '…', @@VERSION ve @@SERVERNAME → metin; dize içlerine dokunulmaz.</summary>
    public static string Rewrite(string sql, string serverName)
    {
        var sb = new StringBuilder(sql.Length);
        var inString = false;
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            if (c == '\'') inString = !inString;
            else if (!inString && c is 'N' or 'n' && i + 1 < sql.Length && sql[i + 1] == '\'' && (i == 0 || !char.IsLetterOrDigit(sql[i - 1]) && sql[i - 1] != '_'))
                continue;
            else if (!inString && c == '@' && Regex.Match(sql[i..], @"^@@(VERSION|SERVERNAME)\b", RegexOptions.IgnoreCase) is { Success: true } m)
            {
                var text = m.Groups[1].Value.Equals("VERSION", StringComparison.OrdinalIgnoreCase)
                    ? $"Microsoft SQL Server 2022 (RTM) - {StubServer.Version} (X64) \n\tSolvaNo stand-in (SQLite), not the real SQL Server"
                    : serverName;
                sb.Append('\'').Append(text.Replace("'", "''")).Append('\'');
                i += m.Length - 1;
                continue;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    enum Kind { Int1, Int2, Int4, Int8, Bit, Float, Dec, Date, NVarChar, Binary }

    static (Kind, byte Scale) KindOf(string decl, IEnumerable<object?> values)
    {
        var d = decl.ToUpperInvariant();
        if (d.Contains("BIGINT") || d == "INTEGER") return (Kind.Int8, 0);
        if (d.Contains("SMALLINT")) return (Kind.Int2, 0);
        if (d.Contains("TINYINT")) return (Kind.Int1, 0);
        if (d.Contains("INT")) return (Kind.Int4, 0);
        if (d.Contains("BIT")) return (Kind.Bit, 0);
        if (d.Contains("FLOAT") || d.Contains("REAL") || d.Contains("DOUBLE")) return (Kind.Float, 0);
        if (d.Contains("DEC") || d.Contains("NUMERIC") || d.Contains("MONEY"))
            return (Kind.Dec, Regex.Match(d, @",\s*(\d+)\s*\)") is { Success: true } m ? byte.Parse(m.Groups[1].Value) : (byte)4);
        if (d.Contains("DATE")) return (Kind.Date, 0);
        if (d != "BLOB") return (Kind.NVarChar, 0);
        return (values.FirstOrDefault(v => v is not null) switch { long => Kind.Int8, double => Kind.Float, byte[] => Kind.Binary, _ => Kind.NVarChar }, 0);
    }

    /// <summary>Bir sonuç kümesi: COLMETADATA, ROW'lar, DONE (sayım geçerli + devamı var).</summary>
    public static void WriteResult(SqliteDataReader r, W w, byte doneToken)
    {
        var rows = new List<object?[]>();
        var decl = Enumerable.Range(0, r.FieldCount).Select(r.GetDataTypeName).ToArray();
        while (r.Read())
        {
            var row = new object?[r.FieldCount];
            for (var i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(row);
        }
        var kinds = decl.Select((t, i) => KindOf(t, rows.Select(row => row[i]))).ToArray();
        w.U8(0x81); w.U16(kinds.Length);
        for (var i = 0; i < kinds.Length; i++)
        {
            w.U32(0); w.U16(0x01);
            switch (kinds[i].Item1)
            {
                case Kind.Int1: w.U8(0x26); w.U8(1); break;
                case Kind.Int2: w.U8(0x26); w.U8(2); break;
                case Kind.Int4: w.U8(0x26); w.U8(4); break;
                case Kind.Int8: w.U8(0x26); w.U8(8); break;
                case Kind.Bit: w.U8(0x68); w.U8(1); break;
                case Kind.Float: w.U8(0x6D); w.U8(8); break;
                case Kind.Dec: w.U8(0x6A); w.U8(17); w.U8(38); w.U8(kinds[i].Scale); break;
                case Kind.Date: w.U8(0x6F); w.U8(8); break;
                case Kind.NVarChar: w.U8(0xE7); w.U16(8000); w.Bytes(Collation); break;
                case Kind.Binary: w.U8(0xA5); w.U16(8000); break;
            }
            w.BVarChar(r.GetName(i));
        }
        var inv = CultureInfo.InvariantCulture;
        foreach (var row in rows)
        {
            w.U8(0xD1);
            for (var i = 0; i < row.Length; i++)
            {
                var (kind, scale) = kinds[i];
                var v = row[i];
                if (v is null) { if (kind is Kind.NVarChar or Kind.Binary) w.U16(0xFFFF); else w.U8(0); continue; }
                switch (kind)
                {
                    case Kind.Int1 or Kind.Int2 or Kind.Int4 or Kind.Int8:
                        var size = kind switch { Kind.Int1 => 1, Kind.Int2 => 2, Kind.Int4 => 4, _ => 8 };
                        w.U8(size);
                        var l = Convert.ToInt64(v, inv);
                        for (var b = 0; b < size; b++) w.U8((int)(l >> (8 * b)));
                        break;
                    case Kind.Bit: w.U8(1); w.U8(Convert.ToInt64(v, inv) != 0 ? 1 : 0); break;
                    case Kind.Float: w.U8(8); w.U64((ulong)BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, inv))); break;
                    case Kind.Dec:
                        var dec = Math.Round(Convert.ToDecimal(v, inv), scale);
                        var mag = (UInt128)(BigInteger.Abs(new BigInteger(dec * (decimal)Math.Pow(10, scale))));
                        w.U8(17); w.U8(dec < 0 ? 0 : 1); w.U64((ulong)mag); w.U64((ulong)(mag >> 64));
                        break;
                    case Kind.Date:
                        var dt = v is string s ? DateTime.Parse(s, inv) : Convert.ToDateTime(v, inv);
                        w.U8(8); w.U32((uint)(dt.Date - Base1900).Days); w.U32((uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3));
                        break;
                    case Kind.NVarChar:
                        var text = v is double x ? x.ToString("R", inv) : Convert.ToString(v, inv)!;
                        if (text.Length > 4000) text = text[..4000];
                        w.U16(text.Length * 2); w.Bytes(Encoding.Unicode.GetBytes(text));
                        break;
                    case Kind.Binary:
                        var bin = v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, inv)!);
                        w.U16(Math.Min(bin.Length, 8000)); w.Bytes(bin.AsSpan(0, Math.Min(bin.Length, 8000)));
                        break;
                }
            }
        }
        w.Done(doneToken, 0x11, rows.Count);
    }
}
