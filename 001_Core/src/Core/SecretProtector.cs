/*
 * Wraps secret bytes in a tagged string: a machine-scoped DPAPI blob with fixed entropy on
 * Windows, plain Base64 elsewhere. Unprotect reads the tag to pick the reverse step, and the
 * string helpers add UTF-8 conversion.
 */
using System.Security.Cryptography;
using System.Text;

namespace LordeMex.Agent.Core;

/// <summary>
/// Gizli değerleri (anahtarlar, DB şifresi) korur:
/// - Windows: DPAPI LocalMachine (servis ve GUI aynı değeri okuyabilmeli)
/// - Linux/macOS: değer düz (base64) saklanır, koruma dosya sistemi izinlerine kalır
/// </summary>
public static class SecretProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LordeMex.Agent/v1/secret");

    public static string Protect(byte[] data) =>
        OperatingSystem.IsWindows()
            ? "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine))
            : "plain:" + Convert.ToBase64String(data);

    public static byte[] Unprotect(string value)
    {
        if (value.StartsWith("dpapi:", StringComparison.Ordinal))
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("DPAPI yalnız Windows'ta çözülebilir");
            // Both tags are six characters long, so value[6..] is the Base64 payload in either
            // branch.
            return ProtectedData.Unprotect(Convert.FromBase64String(value[6..]), Entropy, DataProtectionScope.LocalMachine);
        }
        if (value.StartsWith("plain:", StringComparison.Ordinal))
        {
            // Each form is readable only on its own platform family. A plain value is refused on
            // Windows, and a DPAPI value throws everywhere else.
            if (OperatingSystem.IsWindows())
                throw new CryptographicException("Windows'ta şifresiz gizli değer kabul edilmez");
            return Convert.FromBase64String(value[6..]);
        }
        // A value with neither tag throws instead of being guessed at.
        throw new CryptographicException("Tanınmayan gizli değer biçimi");
    }

    public static string ProtectString(string s) => Protect(Encoding.UTF8.GetBytes(s));
    public static string UnprotectString(string s) => Encoding.UTF8.GetString(Unprotect(s));
}
