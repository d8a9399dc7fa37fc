using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;

namespace LordeMex.Agent.Setup;

/// <summary>
/// Kurulumun yüklendiği makinede çalışan SQL Server örneklerini bulur.
///
/// Örnekler kayıt defterinden ve yerel SQL Server Browser'dan toplanır, aynı
/// sunucunun farklı yazılışları tekilleştirilir.
/// </summary>
public static class SqlInstanceDiscovery
{
    public static async Task<List<SqlInstance>> DiscoverAsync(CancellationToken ct)
    {
        var list = new List<SqlInstance>();

        if (OperatingSystem.IsWindows()) list.AddRange(FromRegistry());

        // Every failure here is swallowed, caller cancellation included, so registry results are
        // still returned.
        try { list.AddRange(await FromBrowserAsync(IPAddress.Loopback, TimeSpan.FromSeconds(2), ct)); }
        catch { /* ağ kapalıysa/engelliyse sessizce geç, kayıt defteri zaten geldi */ }

        return Merge(list);
    }

    /// <summary>
    /// Aynı örnek iki kaynaktan da gelebilir (ör. `localhost\LOGO` hem kayıt
    /// defterinde hem Browser'da). Sürüm bilgisi olan kayıt kazansın,
    /// gösterilenler `localhost` ve `LOCALHOST` diye iki satır olmasın.
    /// </summary>
    internal static List<SqlInstance> Merge(IEnumerable<SqlInstance> items)
    {
        var byName = new Dictionary<string, SqlInstance>(StringComparer.OrdinalIgnoreCase);
        foreach (var i in items)
        {
            var key = Normalize(i.DataSource);
            // The first entry for a key wins. A later one replaces it only when it brings a
            // version the first lacked, so between two versioned duplicates the first stays.
            if (!byName.TryGetValue(key, out var existing) || (existing.Version is null && i.Version is not null))
                byName[key] = i;
        }
        return byName.Values
            .OrderBy(i => i.DataSource.Contains('\\') ? 1 : 0)   // varsayılan örnek önce, adlı örnekler sonra
            .ThenBy(i => i.DataSource, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    internal static string Normalize(string ds)
    {
        // Yerel sunucunun birkaç farklı yazılışı var (localhost, ., (local), 127.0.0.1,
        // MAKINE-ADI) ve hepsi AYNI sunucu; hepsi tek bir anahtara indirgenir.
        var t = ds.Trim();
        foreach (var local in new[] { "(local)", "localhost", "127.0.0.1", ".", Environment.MachineName })
        {
            if (t.Equals(local, StringComparison.OrdinalIgnoreCase)) return ".";
            // For example, "MYPC\logo" on machine MYPC becomes ".\LOGO", the same key as
            // "localhost\LOGO".
            if (t.StartsWith(local + "\\", StringComparison.OrdinalIgnoreCase))
                return ".\\" + t[(local.Length + 1)..].ToUpperInvariant();
        }
        return t.ToUpperInvariant();
    }

    /// <summary>
    /// Browser'ın "InstanceName" alanı her zaman saf isim (ör. LOGO, MSSQLSERVER).
    /// Varsayılan örnek (MSSQLSERVER) için `localhost`, adlı örnekler için
    /// `localhost\ÖRNEK` döner.
    /// </summary>
    public static string DataSourceFor(string instanceName)
        => instanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
            ? "localhost"
            : $@"localhost\{instanceName}";

    [SupportedOSPlatform("windows")]
    static IEnumerable<SqlInstance> FromRegistry()
    {
        var list = new List<SqlInstance>();
        // 64-bit makinede 32-bit SQL örneği WOW6432Node'da; ikisine de bak.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var names = local.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                if (names is null) continue;
                foreach (var name in names.GetValueNames())
                {
                    string? version = null;
                    // The Setup key can only be found when the value is a string. Otherwise the
                    // version stays null.
                    if (names.GetValue(name) is string sub)
                    {
                        using var setup = local.OpenSubKey(
                            $@"SOFTWARE\Microsoft\Microsoft SQL Server\{sub}\Setup");
                        version = setup?.GetValue("Version") as string;
                    }
                    var ds = DataSourceFor(name);
                    list.Add(new(ds, Describe(ds, version), "kayıt defteri", version));
                }
            }
            catch { /* bu görünüm yoksa sıradakine geç */ }
        }
        return list;
    }

    /// <summary>
    /// SQL Server Resolution Protocol: 0x03 ile istenir, UDP 1434'ten gelir. Cevap
    /// `tcpPort;Name;InstanceName;Section;Value;...;;tcpPort;...;;` biçiminde.
    /// </summary>
    public static async Task<List<SqlInstance>> FromBrowserAsync(IPAddress host, TimeSpan timeout, CancellationToken ct)
    {
        using var udp = new UdpClient(host.AddressFamily);
        await udp.SendAsync(new byte[] { 0x03 }, 1, new IPEndPoint(host, 1434));

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            // Only the first datagram is read. Cancellation by the caller also lands in the catch
            // below and returns an empty list.
            var res = await udp.ReceiveAsync(cts.Token);
            return ParseSsrp(res.Buffer);
        }
        catch (OperationCanceledException)
        {
            return new();   // zaman aşımı = yalnız cevap yok, hata değil
        }
    }

    // Sürümün ana numarası SQL Server'ın yıl adıyla gösterilir (ör. `16.0.x` → SQL Server 2022).
    internal static string Describe(string ds, string? version)
    {
        // An unrecognised or empty major number still gets the generic "SQL Server" label.
        var year = version is null ? null : version.Split('.')[0] switch
        {
            "10" => "SQL Server 2008",
            "11" => "SQL Server 2012",
            "12" => "SQL Server 2014",
            "13" => "SQL Server 2016",
            "14" => "SQL Server 2017",
            "15" => "SQL Server 2019",
            "16" => "SQL Server 2022",
            "17" => "SQL Server 2025",
            _ => "SQL Server",
        };
        // Sürümü bilinmiyorsa etiket eklenmez.
        return year is null ? ds : $"{ds}  ({year})";
    }

    internal static List<SqlInstance> ParseSsrp(byte[] buf)
    {
        var list = new List<SqlInstance>();
        // A reply must start with 0x05 and hold the 3-byte header. Anything else yields an empty
        // list.
        if (buf.Length < 3 || buf[0] != 0x05) return list;

        // The length is little-endian in bytes 1 and 2, so 0x2A, 0x01 gives 298. It is capped at
        // the bytes actually received, so a truncated datagram is parsed as far as it goes instead
        // of throwing.
        var payloadLen = buf[1] | (buf[2] << 8);
        var payload = Encoding.ASCII.GetString(buf, 3, Math.Min(payloadLen, buf.Length - 3));

        // Her örnek ";;" ile biter, içindeki alanlar ";" ile ayrılıyor.
        foreach (var entry in payload.Split(";;", StringSplitOptions.RemoveEmptyEntries))
        {
            var f = entry.Split(';');
            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Fields are read as alternating key/value pairs. A trailing unpaired field is
            // dropped, and a repeated key keeps its last value.
            for (var i = 0; i + 1 < f.Length; i += 2) kv[f[i]] = f[i + 1];

            // Entries without a non-empty InstanceName are skipped because no data source can be
            // built.
            if (!kv.TryGetValue("InstanceName", out var inst) || inst.Length == 0) continue;
            kv.TryGetValue("Version", out var version);
            var ds = DataSourceFor(inst);
            list.Add(new(ds, Describe(ds, version), "SQL Browser", version));
        }
        return list;
    }
}
