/*
 * Verifies a signed update envelope and decides whether its version should be installed. Verify
 * parses the JSON envelope, decodes the base64 manifest and 64-byte signature, and picks candidate
 * 32-byte public keys. It checks the signature over a fixed prefix plus the manifest bytes, and
 * only then deserializes the manifest and validates its product, version, file name, hash and
 * size. Failures come back as short error codes rather than exceptions. ShouldInstall takes an
 * already verified manifest and compares its version against the running version, a block list and
 * MinFrom.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LordeMex.Agent.Core;
using LordeMex.Agent.Protocol;

namespace LordeMex.Agent.Update;

/// <summary>Bir OTA paketinin imzalı manifestini doğrular; paket hash'i
/// imzalı manifeste sabitlenir.</summary>
public static class UpdateVerifier
{
    /// <summary>Ajan ikilisine gömülü güncelleme imza açık anahtarı.</summary>
    public const string ProductionPublicKey = "3iRgXm65o4JqXi8kgDFAmlIF9t4sVBxMd0LMuxH0Gpo=";

    public const string Product = "SolvaNo";
    /// <summary>Tek paket üst sınırı: disk dolumu kasıtlı paketle kurban edilemez.</summary>
    public const long MaxPackageBytes = 300L * 1024 * 1024;

    /// <summary>
    /// The signature covers these prefix bytes followed by the manifest bytes, so a signature made
    /// over the bare manifest bytes does not verify.
    /// </summary>
    private static readonly byte[] Prefix = Encoding.UTF8.GetBytes("PP-UPDATE-v1\n");
    public static readonly Regex PackageFileRe = new(
        @"^SolvaNo-Guncelleme-\d+\.\d+\.\d+(?:-[0-9A-Za-z.]+)?\.zip$",
        RegexOptions.Compiled);

    /// <summary>zarfı doğrular; (manifest, null) veya (null, hata).
    /// <paramref name="publicKeys"/> verilmezse gömülü üretim anahtarı kullanılır;
    /// key_id varsa anahtarlar ona göre süzülür.</summary>
    public static (UpdateManifest? Manifest, string? Error) Verify(string envelopeJson,
        IEnumerable<string>? publicKeys = null)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(envelopeJson); }
        catch (JsonException) { return (null, "bad_json"); }

        // The manifest is later deserialized from envBytes, not from doc, so nothing returned
        // depends on the disposed document.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || RequestHandler.Str(root, "format") != "pp-update-v1")
                return (null, "bad_format");

            byte[] envBytes, sig;
            try
            {
                envBytes = Convert.FromBase64String(RequestHandler.Str(root, "manifest") ?? "");
                sig = Convert.FromBase64String(RequestHandler.Str(root, "signature") ?? "");
            }
            catch (FormatException) { return (null, "bad_format"); }
            // The signature must be exactly 64 bytes, and the manifest must be non-empty and at
            // most 65,536 bytes. These checks run before any key work.
            if (sig.Length != 64 || envBytes.Length == 0 || envBytes.Length > 64 * 1024)
                return (null, "bad_signature");

            var wantedKeyId = RequestHandler.Str(root, "key_id");
            // Without key_id, every supplied key of 32 bytes is tried. With key_id, only keys
            // whose TemplateVerifier.KeyId matches it are kept.
            var keys = (publicKeys ?? new[] { ProductionPublicKey })
                .Select(Convert.FromBase64String)
                .Where(k => k.Length == 32
                            && (wantedKeyId == null || TemplateVerifier.KeyId(k) == wantedKeyId))
                .ToList();
            if (keys.Count == 0) return (null, "unknown_key");

            var message = Prefix.Concat(envBytes).ToArray();
            // One matching key is enough.
            if (!keys.Any(k => KeyPair.Verify(k, message, sig)))
                return (null, "bad_signature");

            UpdateManifest? manifest;
            try { manifest = JsonSerializer.Deserialize<UpdateManifest>(envBytes); }
            catch (JsonException) { return (null, "bad_manifest"); }
            // Deserialize returns null for a JSON null literal, and that case is reported as
            // wrong_product.
            if (manifest == null || manifest.Product != Product)
                return (null, "wrong_product");
            if (!SemVer.TryParse(manifest.Version, out _))
                return (null, "bad_version");
            // The regex is anchored at both ends and allows only the fixed prefix, three
            // dot-separated numbers, an optional pre-release tag and ".zip". This leaves no room
            // for path separators.
            if (!PackageFileRe.IsMatch(manifest.Package.File))
                return (null, "bad_package_name");
            // Only lowercase hex is accepted, so an uppercase digest is rejected.
            if (!Regex.IsMatch(manifest.Package.Sha256, "^[a-f0-9]{64}$"))
                return (null, "bad_package_hash");
            // The size limit is 300 × 1024 × 1024 = 314,572,800 bytes.
            if (manifest.Package.Size <= 0 || manifest.Package.Size > MaxPackageBytes)
                return (null, "bad_package_size");
            return (manifest, null);
        }
    }

    /// <summary>Bu ajan için kurulmalı mı: sürüm ileri, yasaklı değil, min_from
    /// karşılanıyor.</summary>
    public static bool ShouldInstall(UpdateManifest m, string currentVersion,
        IReadOnlyCollection<string> blocked)
    {
        if (!SemVer.TryParse(m.Version, out var target) || !SemVer.TryParse(currentVersion, out var current))
            return false;
        // Equal versions are not installed. The block list is matched against the string that
        // SemVer formats the target version into.
        if (!(target > current) || blocked.Contains(target.ToString())) return false;
        // A MinFrom value that fails to parse is ignored. For example, with current 1.2.0 and
        // MinFrom 1.3.0, the method returns false.
        if (!string.IsNullOrEmpty(m.MinFrom) && SemVer.TryParse(m.MinFrom, out var min) && current < min)
            return false;
        return true;
    }
}
