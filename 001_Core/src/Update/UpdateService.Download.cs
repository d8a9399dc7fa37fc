using System.Net;
using System.Net.Http.Headers;

namespace LordeMex.Agent.Update;

public sealed partial class UpdateService
{
    /// <summary>Paketi <c>.indiriliyor</c> ara dosyasına indirir; bağlantı koparsa kaldığı yerden (Range) en çok
    /// <see cref="MaxResumesPerAttempt"/> kez sürdürür. Boyut ve sha256 imzalı manifestle eşleşmezse
    /// ara dosya silinir ve <see cref="InvalidDataException"/> fırlatılır.</summary>
    internal static async Task DownloadVerifiedAsync(HttpClient http, Uri url, string path, UpdatePackage pkg, CancellationToken ct)
    {
        var part = path + ".indiriliyor";
        for (var resumes = 0; ; resumes++)
        {
            var have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have > pkg.Size) { File.Delete(part); have = 0; }
            if (have == pkg.Size) break;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                var append = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                using var src = await resp.Content.ReadAsStreamAsync(ct);
                using var dst = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write);
                var buf = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0 && dst.Length <= pkg.Size)
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
            }
            catch (IOException) when (resumes < MaxResumesPerAttempt && !ct.IsCancellationRequested)
            {
                continue;   // bağlantı koptu: kalan kısım istenir
            }
            if (resumes >= MaxResumesPerAttempt || new FileInfo(part).Length >= pkg.Size) break;
        }

        var size = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (size != pkg.Size)
        {
            File.Delete(part);
            throw new InvalidDataException($"Paket boyutu uyuşmuyor ({size} / {pkg.Size} bayt)");
        }
        var hash = await Sha256FileAsync(part, ct);
        if (!string.Equals(hash, pkg.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new InvalidDataException("Paket sha256 değeri imzalı bildirimle uyuşmuyor");
        }
        File.Move(part, path, overwrite: true);
    }
}
