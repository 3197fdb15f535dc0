using System.IO;
using System.Reflection;
using System.Text.Json;
using Lorvinor.Patching;

namespace TorreRio;

// One channel the player can pick.
public sealed record ChannelInfo(string Id, string Name, string Description);

// Public launcher configuration. It holds no credentials.
public sealed class LauncherConfig
{
    public const string DefaultStore = "https://patch.lorvinor.example/";

    public string Store { get; init; } = DefaultStore;
    public List<ChannelInfo> Channels { get; init; } = [];
    public string VersionLabel { get; init; } = "";

    public static string LauncherVersion
    {
        get
        {
            Version? V = Assembly.GetExecutingAssembly().GetName().Version;
            return V is null ? "0.0.0" : $"{V.Major}.{V.Minor}.{V.Build}";
        }
    }

    public static LauncherConfig Load(string[] args)
    {
        LauncherConfig Config = new();
        string ConfigFile = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        if (File.Exists(ConfigFile))
            try
            {
                // Malformed JSON keeps the built-in defaults, and a file that deserializes to null
                // keeps them as well.
                Config = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllBytes(ConfigFile), Json.Options) ?? Config;
            }
            catch (JsonException) { }

        // The override applies even without a config file; a trailing --store with no value is
        // ignored.
        int StoreArg = Array.IndexOf(args, "--store");
        if (StoreArg >= 0 && StoreArg + 1 < args.Length)
            Config = Config.With(args[StoreArg + 1]);
        return Config;
    }

    /// <summary>
    /// Copies every other property so the override changes Store alone; a new init property must be
    /// added here too.
    /// </summary>
    private LauncherConfig With(string store) => new() { Store = store, Channels = Channels, VersionLabel = VersionLabel };
}
