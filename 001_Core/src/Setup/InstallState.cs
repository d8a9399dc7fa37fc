namespace LordeMex.Agent.Setup;

/// <summary>Kurulum sihirbazının bağlantı aşamasının sonucu.</summary>
public sealed record ConnectOutcome(bool Connected, bool CanProvision, string Message, AdminProbe? Probe = null);

/// <summary>Kurulum sihirbazının bir adımı.</summary>
public sealed record InstallStep(int Index, string Text, bool? Ok = null, string? Detail = null);
