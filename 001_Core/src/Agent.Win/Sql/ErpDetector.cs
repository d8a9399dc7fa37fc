// GEÇİCİ İSKELET — helper-1 gerçek kodla değiştirecek.
using Microsoft.Data.SqlClient;

namespace LordeMex.Agent.Sql;

public static class ErpDetector
{
    public static Task<ErpDetection> DetectAsync(SqlConnection conn, CancellationToken ct) => throw new NotImplementedException();
    public static Task<IReadOnlyList<LogoFirm>> LoadLogoFirmsAsync(SqlConnection conn, CancellationToken ct) => throw new NotImplementedException();
    public static Task<IReadOnlyList<(string Ofisi, string Adi)>> LoadNebimCompaniesAsync(SqlConnection conn, CancellationToken ct) => throw new NotImplementedException();
    public static (string firm, string period)? DefaultLogoFirmPeriod(IReadOnlyList<LogoFirm> firms, string? firm, string? period) => throw new NotImplementedException();
    public static string Summary(ErpDetection erp, IReadOnlyList<(string Ofisi, string Adi)>? companies, int max) => throw new NotImplementedException();
}
