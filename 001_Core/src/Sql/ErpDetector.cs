using Microsoft.Data.SqlClient;

namespace LordeMex.Agent.Sql;

/// <summary>
/// Veritabanındaki tablo imzasından ERP programını tanır: Logo (L_CAPIFIRM + L_CAPIPERIOD, LG_ tabloları)
/// ya da Nebim V3 (cdCompany, cdOffice, trInvoiceHeader). Logo'da firma ve dönemleri de okur.
/// </summary>
public static class ErpDetector
{
    const string SignatureSql = """
        SELECT DB_NAME(), @@VERSION,
               COALESCE(SUM(CASE WHEN name LIKE 'LG\_%' ESCAPE '\' THEN 1 ELSE 0 END), 0),
               COALESCE(SUM(CASE WHEN name IN ('L_CAPIFIRM', 'L_CAPIPERIOD') THEN 1 ELSE 0 END), 0),
               COALESCE(SUM(CASE WHEN name IN ('cdCompany', 'cdOffice', 'trInvoiceHeader') THEN 1 ELSE 0 END), 0)
        FROM sys.tables
        """;

    public static async Task<ErpDetection> DetectAsync(SqlConnection conn, CancellationToken ct)
    {
        string db, version;
        int lg, logo, nebim;
        using (var cmd = new SqlCommand(SignatureSql, conn) { CommandTimeout = 30 })
        using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            await r.ReadAsync(ct);
            db = r.GetString(0);
            version = r.GetString(1).Split('\n')[0].Trim();
            (lg, logo, nebim) = (Convert.ToInt32(r.GetValue(2)), Convert.ToInt32(r.GetValue(3)), Convert.ToInt32(r.GetValue(4)));
        }

        if (logo == 2)
            return new ErpDetection("logo", "Logo (Tiger / Go)", version, db, lg, await LoadLogoFirmsAsync(conn, ct));
        if (nebim == 3)
            return new ErpDetection("nebim", "Nebim V3", version, db, lg, []);
        return new ErpDetection(null!, "Bilinmiyor", version, db, lg, []);
    }

    public static async Task<IReadOnlyList<LogoFirm>> LoadLogoFirmsAsync(SqlConnection conn, CancellationToken ct)
    {
        var periods = new List<(int Firm, LogoPeriod Period)>();
        using (var cmd = new SqlCommand("SELECT FIRMNR, NR, ACTIVE, BEGDATE, ENDDATE FROM L_CAPIPERIOD ORDER BY FIRMNR, NR", conn) { CommandTimeout = 30 })
        using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
                periods.Add((Convert.ToInt32(r.GetValue(0)), new LogoPeriod(
                    Convert.ToInt32(r.GetValue(1)).ToString("00"),
                    !r.IsDBNull(2) && Convert.ToInt32(r.GetValue(2)) == 1,
                    r.IsDBNull(3) ? null : r.GetDateTime(3),
                    r.IsDBNull(4) ? null : r.GetDateTime(4))));

        var firms = new List<LogoFirm>();
        using (var cmd = new SqlCommand("SELECT NR, NAME FROM L_CAPIFIRM ORDER BY NR", conn) { CommandTimeout = 30 })
        using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
            {
                var nr = Convert.ToInt32(r.GetValue(0));
                firms.Add(new LogoFirm(nr.ToString("000"), r.IsDBNull(1) ? "" : r.GetString(1).Trim(),
                    periods.Where(p => p.Firm == nr).Select(p => p.Period).ToList()));
            }
        return firms;
    }

    /// <summary>Nebim V3 ofisleri (kod, Türkçe açıklama).</summary>
    public static async Task<IReadOnlyList<(string Ofisi, string Adi)>> LoadNebimCompaniesAsync(SqlConnection conn, CancellationToken ct)
    {
        const string sql = """
            SELECT o.OfficeCode, COALESCE(d.OfficeDescription, o.OfficeCode)
            FROM cdOffice o LEFT JOIN cdOfficeDesc d ON d.OfficeCode = o.OfficeCode AND d.LangCode = 'TR'
            ORDER BY o.OfficeCode
            """;
        var list = new List<(string, string)>();
        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add((r.GetString(0), r.GetString(1)));
        return list;
    }

    /// <summary>
    /// Varsayılan firma/dönem: firma verilmemişse ilk firma; dönem verilmemiş ya da "auto" ise en son aktif
    /// dönem (aktif yoksa en son dönem). Verilen firma ya da dönem yoksa null.
    /// </summary>
    public static (string firm, string period)? DefaultLogoFirmPeriod(IReadOnlyList<LogoFirm> firms, string? firm, string? period)
    {
        var f = string.IsNullOrWhiteSpace(firm)
            ? firms.FirstOrDefault()
            : firms.FirstOrDefault(x => x.Firm == firm.Trim().PadLeft(3, '0'));
        if (f is null || f.Periods.Count == 0) return null;

        if (!string.IsNullOrWhiteSpace(period) && period.Trim() != "auto")
        {
            var p = period.Trim().PadLeft(2, '0');
            return f.Periods.Any(x => x.Period == p) ? (f.Firm, p) : null;
        }
        var pick = f.Periods.Where(x => x.Active).MaxBy(x => x.Period) ?? f.Periods.MaxBy(x => x.Period)!;
        return (f.Firm, pick.Period);
    }

    /// <summary>Kısa özet: Logo'da firma adları ve dönemleri, Nebim'de ofisler; en çok <paramref name="max"/> kayıt.</summary>
    public static string Summary(ErpDetection erp, IReadOnlyList<(string Ofisi, string Adi)>? companies, int max)
    {
        IReadOnlyList<string> items = erp.ErpType switch
        {
            "logo" => erp.LogoFirms.Select(f =>
            {
                var name = string.IsNullOrWhiteSpace(f.Name) ? "Firma " + f.Firm : f.Name;
                if (f.Periods.Count == 0) return $"{name} (dönem yok)";
                var range = f.Periods.Count == 1 ? f.Periods[0].Period : $"{f.Periods[0].Period}–{f.Periods[^1].Period}";
                var active = f.Periods.Where(p => p.Active).MaxBy(p => p.Period) is { } p
                    ? $", aktif {p.Period}{(p.Begin is { } b ? $" ({b.Year})" : "")}"
                    : "";
                return $"{name} (dönem {range}{active})";
            }).ToList(),
            "nebim" => (companies ?? []).Select(c => $"{c.Adi} ({c.Ofisi})").ToList(),
            _ => [],
        };
        if (items.Count == 0) return erp.Label;
        var text = string.Join(" · ", items.Take(max));
        return items.Count > max ? $"{text} · +{items.Count - max} daha" : text;
    }
}
