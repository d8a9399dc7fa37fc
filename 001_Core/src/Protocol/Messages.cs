using LordeMex.Agent.Core;
using LordeMex.Agent.Sql;

namespace LordeMex.Agent.Protocol;

/// <summary>Enroll sırasında ajanın yerel keşfinden gönderdiği meta.</summary>
public sealed record EnrollInfo(string ErpType, string SqlVersion, string? ErpVersion);

/// <summary>Token reddedildiğinde fırlatılır.</summary>
public sealed class AuthFailedException(string error, string? message) : Exception(message ?? error)
{
    public string Error { get; } = error;
    /// <summary>
    /// ServerMessage stays null when no message was given, even though Exception.Message then falls
    /// back to Error.
    /// </summary>
    public string? ServerMessage { get; } = message;
}
