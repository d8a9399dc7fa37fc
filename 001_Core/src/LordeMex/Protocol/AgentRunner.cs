// GEÇİCİ İSKELET — helper-2 gerçek kodla değiştirecek.
using Microsoft.Extensions.Hosting;

namespace LordeMex.Agent.Protocol;

public sealed class AgentRunner : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => throw new NotImplementedException();
}
