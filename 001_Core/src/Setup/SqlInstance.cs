namespace LordeMex.Agent.Setup;

/// <summary>
/// Bu makineye kurulmuş/çalışan bir SQL Server örneği.
/// </summary>
public sealed record SqlInstance(
    string DataSource,     // SqlSettings.DataSource'a doğrudan yazılacak değer
    string Display,        // sihirbaz listesinde gösterilecek etiket
    string Source,         // "kayıt defteri" / "SQL Browser" — yalnız tanılamada
    string? Version = null);   // sürüm dizgisi; bilinmiyorsa null
