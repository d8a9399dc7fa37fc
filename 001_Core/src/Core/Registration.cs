/*
 * Turns server authentication error codes into a next state, a message, a retry wait and which
 * stored data to discard. It also handles enrollment codes: Normalize checks their shape,
 * ApplyNewCode stores a valid code after deleting the old state, and Reset deletes the state and
 * optionally the code.
 */
namespace LordeMex.Agent.Core;

/// <summary>Bağlantı kodu (ppenr_) ve sunucunun kimlik doğrulama yanıtlarına göre kayıt işlemleri.</summary>
public static class Registration
{
    /// <summary>
    /// Decide fills this record. Revoked, invalid-code and code-in-use errors go to WaitingCode
    /// with a one-minute wait and drop the code, and revoked also drops the registration.
    /// Unauthorized waits ten minutes and erp_mismatch thirty, keeping both. An unknown code gives
    /// Error with zero wait and the code appended to the text.
    /// </summary>
    public sealed record AuthDecision(
        string State,
        string Text,
        TimeSpan Wait,
        bool ClearRegistration,
        bool ClearCode);

    /// <summary>Sunucunun döndürdüğü hata koduna göre ajanın durumu, bekleme süresi ve
    /// silinecek kayıt bilgileri.</summary>
    public static AuthDecision Decide(string error, string serverMessage) => error switch
    {
        "revoked" => new AuthDecision(
            AgentStatus.WaitingCode,
            "Bu bilgisayarın bağlantısı panelden kaldırıldı. Paneldeki yeni bağlantı kodunu girin.",
            TimeSpan.FromMinutes(1),
            ClearRegistration: true,
            ClearCode: true),
        "invalid_or_expired_token" => new AuthDecision(
            AgentStatus.WaitingCode,
            "Bağlantı kodu geçersiz (panelde yenilenmiş ya da silinmiş olabilir). Paneldeki güncel kodu girin.",
            TimeSpan.FromMinutes(1),
            ClearRegistration: false,
            ClearCode: true),
        "code_in_use" => new AuthDecision(
            AgentStatus.WaitingCode,
            serverMessage ?? "Bu kod başka bir bilgisayara bağlı. Önce panelden bağlantıyı kesin.",
            TimeSpan.FromMinutes(1),
            ClearRegistration: false,
            ClearCode: true),
        "unauthorized" => new AuthDecision(
            AgentStatus.Error,
            "Sunucu bu bilgisayarı tanımadı. Sorun sürerse paneldeki bağlantı kodunu yeniden girin.",
            TimeSpan.FromMinutes(10),
            ClearRegistration: false,
            ClearCode: false),
        "erp_mismatch" => new AuthDecision(
            AgentStatus.Error,
            serverMessage ?? "Bu üyelik farklı bir muhasebe programına bağlı.",
            TimeSpan.FromMinutes(30),
            ClearRegistration: false,
            ClearCode: false),
        _ => new AuthDecision(AgentStatus.Error, "Sunucu bağlantıyı kabul etmedi (" + error + ")",
            TimeSpan.Zero, ClearRegistration: false, ClearCode: false),
    };

    public const string CodePrefix = "ppenr_";

    /// <summary>
    /// Null is treated as empty. The input is trimmed and must start with the case-sensitive
    /// prefix. The body that follows must be 20 to 64 ASCII letters, digits, hyphens or
    /// underscores, so a body of 19 characters returns null. A valid code is returned trimmed,
    /// prefix included.
    /// </summary>
    public static string? Normalize(string code)
    {
        var c = (code ?? "").Trim();
        if (!c.StartsWith(CodePrefix, StringComparison.Ordinal)) return null;
        var body = c[CodePrefix.Length..];
        return body.Length is >= 20 and <= 64 && body.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_')
            ? c : null;
    }

    /// <summary>Wizard'dan gelen yeni bağlantı kodu: eski kayıt silinir, kod yapılandırmaya yazılır.</summary>
    public static bool ApplyNewCode(string code, string? configPath = null, string? statePath = null)
    {
        var normalized = Normalize(code);
        // A malformed code or a missing configuration file returns false before anything is
        // touched, so the old enrollment survives a bad code.
        if (normalized is null || !AgentConfig.Exists(configPath)) return false;
        var cfg = AgentConfig.Load(configPath);
        // Deleting the state first removes the old key pair and agent id, so nothing from the
        // previous enrollment stays beside the new code.
        AgentState.Delete(statePath);
        cfg.EnrollToken = normalized;
        cfg.Save(configPath);
        return true;
    }

    public static void Reset(bool clearCode, string? configPath = null, string? statePath = null)
    {
        AgentState.Delete(statePath);
        // The state is deleted in every case. The code is cleared only when asked and when a
        // configuration file exists to edit.
        if (!clearCode || !AgentConfig.Exists(configPath)) return;
        var cfg = AgentConfig.Load(configPath);
        cfg.EnrollToken = null;
        cfg.Save(configPath);
    }
}

/// <summary>Yeni bağlantı kodu beklendiğini bildiren hata.</summary>
public sealed class WaitingForCodeException(string message) : Exception(message);
