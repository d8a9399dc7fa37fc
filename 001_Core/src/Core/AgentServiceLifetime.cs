/*
 * Extends the Windows service lifetime so that custom commands from the service manager are logged
 * and handed to AgentControl.Handle. Handle turns them into a reconnect or an update check.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LordeMex.Agent.Core;

/// <summary>
/// WindowsServiceLifetime üzerine SCM özel komutlarını ekler.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AgentServiceLifetime : WindowsServiceLifetime
{
    private readonly ILogger _log;

    public AgentServiceLifetime(IHostEnvironment env, IHostApplicationLifetime life, ILoggerFactory lf,
                                IOptions<HostOptions> hostOptions,
                                IOptions<WindowsServiceLifetimeOptions> svcOptions)
        : base(env, life, lf, hostOptions, svcOptions)
    {
        _log = lf.CreateLogger("LordeMex.Ajan.Durum");
    }

    /// <summary>
    /// Every command number is logged, but only the two numbers AgentControl defines change
    /// anything. Other numbers leave the service as it was.
    /// </summary>
    protected override void OnCustomCommand(int command)
    {
        _log.LogInformation("Servis komutu alındı: {Command}", command);
        AgentControl.Handle(command);
    }
}
