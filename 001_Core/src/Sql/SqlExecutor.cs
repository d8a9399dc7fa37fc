/*
 * Runs one parameterized read query against SQL Server and collects its columns and rows as
 * JSON-friendly values. RunAsync opens a fresh connection through OpenAsync and wraps the command
 * in a ReadUncommitted transaction that the finally block rolls back. It stops reading at maxRows
 * and passes each non-null cell through Convert. AgentRejectException, declared here, carries the
 * short rejection code that ParamBinder throws.
 */
using System.Data;
using System.Diagnostics;
using Microsoft.Data.SqlClient;

/// SQL Server sürücüsü. Okuma-odaklı: her sorgu ReadUncommitted bir transaction
/// içinde çalışır ve sonunda geri alınır.
namespace LordeMex.Agent.Sql;

public sealed class AgentRejectException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed class QueryResult
{
    public List<string> Columns { get; } = [];
    public List<string> ColumnTypes { get; } = [];
    public List<object?[]> Rows { get; } = [];
    public bool Truncated { get; set; }
    public long DurationMs { get; set; }
}

/// <summary>
/// connectionString is invoked on every open, so each query uses the current value.
/// </summary>
public sealed class SqlExecutor(Func<string> connectionString)
{
    public async Task<SqlConnection> OpenAsync(CancellationToken ct)
    {
        // The caller owns the returned open connection and must dispose it.
        var conn = new SqlConnection(connectionString());
        await conn.OpenAsync(ct);
        return conn;
    }

    public async Task<QueryResult> RunAsync(string sql, IEnumerable<SqlParameter> parameters, int timeoutS, int maxRows, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        using var conn = await OpenAsync(ct);
        using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.ReadUncommitted, ct);
        var res = new QueryResult();
        try
        {
            using var cmd = new SqlCommand(sql, conn, tx) { CommandTimeout = timeoutS, CommandType = CommandType.Text };
            foreach (var p in parameters) cmd.Parameters.Add(p);

            try
            {
                using var r = await cmd.ExecuteReaderAsync(CommandBehavior.SingleResult, ct);
                for (var i = 0; i < r.FieldCount; i++) { res.Columns.Add(r.GetName(i)); res.ColumnTypes.Add(r.GetDataTypeName(i)); }
                while (await r.ReadAsync(ct))
                {
                    // Truncation is flagged only after a row beyond maxRows has been read, so
                    // Truncated means more data existed. A maxRows of 0 returns no rows and flags
                    // any non-empty result. Cancel stops the rest of the stream.
                    if (res.Rows.Count >= maxRows) { res.Truncated = true; cmd.Cancel(); break; }
                    var row = new object?[r.FieldCount];
                    for (var i = 0; i < r.FieldCount; i++)
                        if (!r.IsDBNull(i))
                        {
                            try
                            {
                                // DBNull cells are skipped and stay null in the row.
                                row[i] = Convert(r.GetValue(i));
                            }
                            // .NET tipine sığmayan değer → SQL tipinin metin hali.
                            catch (OverflowException) { row[i] = r.GetSqlValue(i).ToString(); }
                        }
                    res.Rows.Add(row);
                }
            }
            catch (SqlException) when (res.Truncated) { /* iptal */ }
        }
        finally { try { await tx.RollbackAsync(CancellationToken.None); } catch { /* yalnız okuma */ } }

        // The elapsed time covers opening, reading and rollback.
        res.DurationMs = sw.ElapsedMilliseconds;
        return res;
    }

    /// Sürücü değerleri → JSON-serileştirilebilir tipler.
    internal static object? Convert(object? v) => v switch
    {
        null => null,
        double x when double.IsNaN(x) || double.IsInfinity(x) => null,
        float x when float.IsNaN(x) || float.IsInfinity(x) => null,
        string or bool or byte or short or int or long or double or decimal or float => v,
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd") : d.ToString("yyyy-MM-dd HH:mm:ss"),
        DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm:ss zzz"),
        TimeSpan t => t.ToString(@"hh\:mm\:ss"),
        Guid g => g.ToString(),
        byte[] b => System.Convert.ToBase64String(b),
        _ => v.ToString(),
    };
}
