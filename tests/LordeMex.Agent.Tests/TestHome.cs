using LordeMex.Agent.Core;

// Paths ve StatusWriter süreç genelinde tek: test sınıfları sırayla çalışır.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LordeMex.Agent.Tests;

/// <summary>Her test için boş bir PP_AGENT_HOME klasörü.</summary>
public abstract class TestHome : IDisposable
{
    protected readonly string Home = Directory.CreateTempSubdirectory("ajan-test-").FullName;

    protected TestHome() => Paths.OverrideForTests(Home);

    public virtual void Dispose()
    {
        try { Directory.Delete(Home, recursive: true); } catch { }
    }

    /// <summary>Program.Main'i çalıştırır; çıkış kodu ve konsol çıktısı.</summary>
    protected static async Task<(int Code, string Output)> Cli(params string[] args)
    {
        var prev = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { return (await Program.Main(args), sw.ToString()); }
        finally { Console.SetOut(prev); }
    }
}

/// <summary>stubs/ altındaki bir stand-in'i ayrı süreç olarak, boş bir loopback portunda başlatır.</summary>
public sealed class StubProcess : IDisposable
{
    public int Port { get; }
    private readonly System.Diagnostics.Process _p;

    public StubProcess(string name, params string[] args) : this(name, FreePort(), args) { }

    public StubProcess(string name, int port, params string[] args)
    {
        Port = port;
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "SolvaNo.sln"))) dir = Path.GetDirectoryName(dir)!;
        var dll = Directory.GetFiles(Path.Combine(dir, "stubs"), name + ".dll", SearchOption.AllDirectories)
            .Where(f => f.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar))
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--port", Port.ToString() }.Concat(args)) psi.ArgumentList.Add(a);
        _p = System.Diagnostics.Process.Start(psi)!;
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new System.Net.Sockets.TcpClient("127.0.0.1", Port); return; }
            catch (System.Net.Sockets.SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException(name + " başlamadı");
    }

    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        try { _p.Kill(entireProcessTree: true); _p.WaitForExit(5000); } catch { }
        _p.Dispose();
    }
}
