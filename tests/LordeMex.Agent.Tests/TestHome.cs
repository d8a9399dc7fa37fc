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
