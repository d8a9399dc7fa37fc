using System.IO.Compression;
using System.Text.Json;
using LordeMex.Agent.Core;

namespace LordeMex.Agent.Update;

/// <summary>Güncelleyici ↔ servis arasındaki küçük dosyalar: sonuç ve engelli sürüm listesi.</summary>
public sealed class UpdateResult
{
    public bool Ok { get; set; }
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public DateTimeOffset At { get; set; } = DateTimeOffset.Now;
    public string? Error { get; set; }
    public bool RolledBack { get; set; }
}

internal static class UpdateFiles
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static HashSet<string> LoadBlocklist()
    {
        try
        {
            return File.Exists(Paths.UpdateBlocklistFile)
                ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(Paths.UpdateBlocklistFile)) ?? []
                : [];
        }
        catch
        {
            return [];
        }
    }

    public static void Block(string version)
    {
        var set = LoadBlocklist();
        set.Add(version);
        SecureFile.WriteAllText(Paths.UpdateBlocklistFile, JsonSerializer.Serialize(set, Json));
    }

    public static void WriteResult(UpdateResult r) => SecureFile.WriteAllText(Paths.UpdateResultFile, JsonSerializer.Serialize(r, Json));

    /// <summary>Sonucu al ve sil.</summary>
    public static UpdateResult? TakeResult()
    {
        try
        {
            if (!File.Exists(Paths.UpdateResultFile))
            {
                return null;
            }
            var r = JsonSerializer.Deserialize<UpdateResult>(File.ReadAllText(Paths.UpdateResultFile));
            File.Delete(Paths.UpdateResultFile);
            return r;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Yol kaçırma ve bomba (zip bomb) korumasıyla açar.</summary>
    public static void SafeExtract(string zipPath, string destDir)
    {
        if (Directory.Exists(destDir))
        {
            Directory.Delete(destDir, recursive: true);
        }
        Directory.CreateDirectory(destDir);
        var root = Path.GetFullPath(destDir) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(zipPath);
        long total = 0;
        foreach (var entry in zip.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Paket klasör dışına dosya içeriyor: " + entry.FullName);
            }
            total += entry.Length;
            if (total > 1_073_741_824) // 1 GB
            {
                throw new InvalidDataException("Paket açılınca çok büyük");
            }
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }
}
