/*
 * Maps service-control command numbers to two actions, cancelling the current reconnect token or
 * raising the update-check event. Any other number is ignored.
 */
namespace LordeMex.Agent.Core;

/// <summary>
/// SCM özel komutlarını servis içindeki işlere dağıtır.
/// </summary>
public static class AgentControl
{
    /// <summary>Sunucu bağlantısını hemen yeniden kurar.</summary>
    public const int ReconnectCommand = 128;

    public const int CheckUpdateCommand = 129;

    public static event System.Action? UpdateCheckRequested;

    private static CancellationTokenSource _reconnect = new();
    public static CancellationToken ReconnectToken => _reconnect.Token;

    public static void RequestReconnect()
    {
        // The new source is swapped in first, so holders of the old token wake up while later
        // ReconnectToken readers get an uncancelled one.
        var old = Interlocked.Exchange(ref _reconnect, new CancellationTokenSource());
        try { old.Cancel(); } catch { }
    }

    public static void RequestUpdateCheck() => UpdateCheckRequested?.Invoke();

    public static void Handle(int command)
    {
        if (command == ReconnectCommand) RequestReconnect();
        else if (command == CheckUpdateCommand) RequestUpdateCheck();
    }
}
