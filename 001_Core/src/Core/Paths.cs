/*
 * Resolves every on-disk location from two bases: Home holds configuration, state and update
 * files, and Root holds logs and the status folder. When PP_AGENT_HOME is non-empty, both bases
 * become that folder's full path. Otherwise Windows uses folders under common application data,
 * and other systems use a folder in the user profile.
 */
namespace LordeMex.Agent.Core;

public static class Paths
{
    public const string ServiceExeName = "SolvaNo.exe";
    public const string GuiExeName = "SolvaNoYonetim.exe";

    /// <summary>PP_AGENT_HOME tanımlıysa tüm veri bu klasöre toplanır.</summary>
    private static string? Env =>
        Environment.GetEnvironmentVariable("PP_AGENT_HOME") is { Length: > 0 } h ? Path.GetFullPath(h) : null;

    private static string ResolveHome() =>
        Env ?? (OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LordeMex", "Ajan")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lordemex-ajan"));

    /// <summary>
    /// On Windows, Root is the parent of Home, so logs and status sit beside the agent folder. On
    /// other systems, Root equals Home.
    /// </summary>
    private static string ResolveRoot() =>
        Env ?? (OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LordeMex")
            : ResolveHome());

    /// <summary>
    /// Both are computed once when the type initializes, so later changes to PP_AGENT_HOME are not
    /// seen. Only OverrideForTests replaces them, setting both to the same folder.
    /// </summary>
    public static string Home { get; private set; } = ResolveHome();
    public static string Root { get; private set; } = ResolveRoot();

    internal static void OverrideForTests(string home) => Home = Root = home;

    public static string ConfigFile => Path.Combine(Home, "config.json");
    public static string StateFile => Path.Combine(Home, "state.json");
    public static string VersionsFile => Path.Combine(Home, "template-versions.json");
    public static string EventsQueueFile => Path.Combine(Home, "bekleyen-olaylar.json");
    public static string UpdatesDir => Path.Combine(Home, "guncelleme");
    public static string UpdateResultFile => Path.Combine(UpdatesDir, "sonuc.json");
    public static string UpdateBlocklistFile => Path.Combine(UpdatesDir, "basarisiz-surumler.json");
    public static string LogDir => Path.Combine(Root, "logs");

    /// <summary>GUI'nin servis süreciyle konuştuğu dosyalar (servis yazar, GUI okur).</summary>
    public static string StatusDir => Path.Combine(Root, "durum");
    public static string StatusFile => Path.Combine(StatusDir, "status.json");

    /// <summary>
    /// On Windows this ignores PP_AGENT_HOME and uses Program Files. Elsewhere it follows Home.
    /// </summary>
    public static string InstallDir => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LordeMex", "Ajan")
        : Path.Combine(Home, "bin");

    /// <summary>
    /// The updates folder is not created here. CreateDirectory leaves existing folders untouched.
    /// </summary>
    public static void EnsureHome()
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(LogDir);
        Directory.CreateDirectory(StatusDir);
    }
}
