using System.Text.RegularExpressions;

namespace LordeMex.Agent.Diagnostics;

/// <summary>Günlüklere, durum dosyasına ve sunucuya giden metinlerden parolaları ve bağlantı kodlarını siler.</summary>
public static class Scrubber
{
    private static readonly Regex PasswordRe = new(@"(?i)\b(password|pwd|parola)\s*=\s*(""[^""]*""|'[^']*'|[^;\s]*)", RegexOptions.Compiled);
    private static readonly Regex CodeRe = new(@"ppenr_[A-Za-z0-9_-]+", RegexOptions.Compiled);
    private static readonly HashSet<string> Secrets = new(StringComparer.Ordinal);

    /// <summary>Bu süreçte metinlerden ayrıca silinecek gizli değer (ör. oluşturulan SQL parolası).</summary>
    public static void RegisterSecret(string? secret)
    {
        if (string.IsNullOrEmpty(secret) || secret.Length < 4) return;
        lock (Secrets) Secrets.Add(secret);
    }

    public static string Scrub(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var s = PasswordRe.Replace(text, m => m.Groups[1].Value + "=***");
        s = CodeRe.Replace(s, "ppenr_***");
        lock (Secrets)
            foreach (var secret in Secrets) s = s.Replace(secret, "***");
        return s.Length <= max ? s : s[..max] + "…";
    }
}
