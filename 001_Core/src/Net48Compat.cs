// Yalnız net48 (Mono altındaki yönetim uygulaması) için derlenir: .NET 10'da hazır olup net48 başvuru
// derlemelerinde ve Polyfill'de bulunmayan üyeler. Microsoft.Data.SqlClient adları Mono'nun yönetilen
// System.Data.SqlClient'ına bağlanır (Microsoft.Data.SqlClient burada net48'e hizmet edemiyor).
global using ApplicationIntent = System.Data.SqlClient.ApplicationIntent;
global using SqlCommand = System.Data.SqlClient.SqlCommand;
global using SqlConnection = System.Data.SqlClient.SqlConnection;
global using SqlConnectionStringBuilder = System.Data.SqlClient.SqlConnectionStringBuilder;
global using SqlDataReader = System.Data.SqlClient.SqlDataReader;
global using SqlException = System.Data.SqlClient.SqlException;
global using SqlParameter = System.Data.SqlClient.SqlParameter;
global using SqlTransaction = System.Data.SqlClient.SqlTransaction;
using System.Data;
using System.Data.Common;
using System.Text;

namespace Microsoft.Data.SqlClient
{
    /// <summary>System.Data.SqlClient'ın Encrypt'i bool: Mandatory ve Strict şifreli, Optional değil.</summary>
    public sealed class SqlConnectionEncryptOption
    {
        private readonly bool _encrypt;
        private SqlConnectionEncryptOption(bool encrypt) => _encrypt = encrypt;

        public static SqlConnectionEncryptOption Optional { get; } = new(false);
        public static SqlConnectionEncryptOption Mandatory { get; } = new(true);
        public static SqlConnectionEncryptOption Strict { get; } = new(true);

        public static implicit operator bool(SqlConnectionEncryptOption o) => o._encrypt;
    }
}

namespace LordeMex.Agent
{
    internal static class Net48Compat
    {
        public static Task<DbTransaction> BeginTransactionAsync(this DbConnection c, IsolationLevel level, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(c.BeginTransaction(level));
        }

        public static Task RollbackAsync(this DbTransaction t, CancellationToken ct)
        {
            t.Rollback();
            return Task.CompletedTask;
        }

        public static ValueTask DisposeAsync(this DbConnection c)
        {
            c.Dispose();
            return default;
        }

        public static string Replace(this string s, string oldValue, string? newValue, StringComparison comparison)
        {
            var sb = new StringBuilder();
            int at = 0, i;
            while ((i = s.IndexOf(oldValue, at, comparison)) >= 0)
            {
                sb.Append(s, at, i - at).Append(newValue);
                at = i + oldValue.Length;
            }
            return sb.Append(s, at, s.Length - at).ToString();
        }
    }
}
