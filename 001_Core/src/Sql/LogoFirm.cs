namespace LordeMex.Agent.Sql;

/// Dönem bilgisi.
public sealed record LogoPeriod(string Period, bool Active, DateTime? Begin, DateTime? End);

/// Firma kaydı ve dönemleri.
public sealed record LogoFirm(string Firm, string Name, IReadOnlyList<LogoPeriod> Periods);
