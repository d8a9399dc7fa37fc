// STAND-IN, NOT THE REAL SQL SERVER. Geliştirme ve testler için SQL Server yerine geçen küçük program:
// 127.0.0.1 ve ::1 üzerinde TDS dinler, SQL girişlerini kendi master.db'sinden doğrular, her ifadeyi
// o veritabanının SQLite dosyasına verir; UDP 1434'te SQL Browser cevabı verir. T-SQL motoru değildir.
// Başlatma: dotnet run --project stubs/sqlserver -- --data <klasör> --port 1433 --instance MSSQLSERVER --sa-password <parola>
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStub;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var o = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2) o[args[i].TrimStart('-')] = args[i + 1];
        if (!o.TryGetValue("data", out var data) || !o.TryGetValue("sa-password", out var sa))
        {
            Console.Error.WriteLine("Kullanım: --data <klasör> --port <port> --instance <ad> --sa-password <parola>");
            return 2;
        }
        using var server = new StubServer(data, int.Parse(o.GetValueOrDefault("port", "1433")),
            o.GetValueOrDefault("instance", "MSSQLSERVER"), sa);
        server.Start();
        Console.WriteLine($"SQL Server yedeği (gerçek SQL Server değil) hazır: 127.0.0.1,{server.Port} ve [::1],{server.Port}, örnek {server.Instance}, veri {Path.GetFullPath(data)}");
        await Task.Delay(Timeout.Infinite);
        return 0;
    }
}

/// <summary>Dinleyiciler (TDS TCP, SQL Browser UDP); her bağlantı kendi iş parçacığında bir <see cref="Session"/>.</summary>
public sealed class StubServer(string dataDir, int port, string instance, string saPassword) : IDisposable
{
    public const string Version = "16.0.1000.6";
    public int Port { get; private set; } = port;
    public string Instance { get; } = instance;
    public Store Store { get; } = new(dataDir, saPassword);
    readonly List<IDisposable> _sockets = [];

    public void Start()
    {
        var v4 = new TcpListener(IPAddress.Loopback, Port);
        v4.Start();
        Port = ((IPEndPoint)v4.LocalEndpoint).Port;
        Listen(v4);
        try { var v6 = new TcpListener(IPAddress.IPv6Loopback, Port); v6.Start(); Listen(v6); }
        catch (SocketException e) { Console.Error.WriteLine($"::1 dinlenemedi: {e.Message}"); }
        try
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            _sockets.Add(udp);
            _ = Task.Run(() => Browse(udp));
        }
        catch (SocketException e) { Console.Error.WriteLine($"UDP 1434 (SQL Browser) açılamadı: {e.Message}"); }
    }

    void Listen(TcpListener l)
    {
        _sockets.Add(l.Server);
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var c = l.AcceptTcpClient();
                    new Thread(() => new Session(this, c).Run()) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { /* dinleyici kapandı */ }
        }) { IsBackground = true }.Start();
    }

    /// <summary>SQL Server Resolution Protocol: 0x03 (tüm örnekler) ya da 0x04+ad → 0x05, uzunluk, örnek satırı.</summary>
    async Task Browse(UdpClient udp)
    {
        while (true)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync(); } catch (Exception) { return; }
            if (r.Buffer.Length == 0 || r.Buffer[0] is not (0x03 or 0x04)) continue;
            if (r.Buffer[0] == 0x04 && !Encoding.ASCII.GetString(r.Buffer, 1, r.Buffer.Length - 1).TrimEnd('\0')
                    .Equals(Instance, StringComparison.OrdinalIgnoreCase)) continue;
            var text = Encoding.ASCII.GetBytes(
                $"ServerName;{Environment.MachineName};InstanceName;{Instance};IsClustered;No;Version;{Version};tcp;{Port};;");
            var reply = new byte[3 + text.Length];
            reply[0] = 0x05; reply[1] = (byte)text.Length; reply[2] = (byte)(text.Length >> 8);
            text.CopyTo(reply, 3);
            await udp.SendAsync(reply, r.RemoteEndPoint);
        }
    }

    public void Dispose() { foreach (var s in _sockets) s.Dispose(); }
}
