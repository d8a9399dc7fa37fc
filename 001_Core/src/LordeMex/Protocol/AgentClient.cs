// GEÇİCİ İSKELET — helper-2 gerçek kodla değiştirecek.
using Microsoft.Extensions.Logging;
using LordeMex.Agent.Core;

namespace LordeMex.Agent.Protocol;

public sealed class AgentClient(Uri url, ILogger log, bool extended = false) : IAsyncDisposable
{
    public Task ConnectAsync(CancellationToken ct) => throw new NotImplementedException();
    public Task<long> EnrollAsync(string token, KeyPair key, EnrollInfo info, CancellationToken ct) => throw new NotImplementedException();
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
