/*
 * Holds fixed service names, the protocol number and a version string read once from assembly
 * attributes, plus an OS description built from runtime information on each read.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace LordeMex.Agent.Core;

public static class AgentInfo
{
    public const string ServiceName = "SolvaNo";
    public const string DisplayName = "LordeMex Ajanı";
    public const string EventSource = "SolvaNo";

    /// <summary>Sunucu WebSocket adresi.</summary>
    public const string DefaultServerUrl = "wss://agent-host.example/agent";
    public const int ProtocolVersion = 1;

    public static string Version { get; }

    static AgentInfo()
    {
        // InformationalVersion'daki "+" sonrası derleme eki atılır (ör. "0.3.0+45" → "0.3.0").
        var informational = typeof(AgentInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Only the text before '+' is kept, and a value without '+' is used whole. Without an
        // informational version it falls back to the three-part assembly version, then to "0.0.0".
        Version = informational?.Split('+')[0]
            ?? typeof(AgentInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    public static string OsDescription =>
        $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})";
}
