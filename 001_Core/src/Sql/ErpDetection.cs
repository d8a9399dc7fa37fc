namespace LordeMex.Agent.Sql;

/// ERP'de Logo olup olmadığı.
public sealed record ErpDetection(
    string ErpType,
    string Label,
    string SqlVersion,
    string DbName,
    int LogoTableCount,
    IReadOnlyList<LogoFirm> LogoFirms);
