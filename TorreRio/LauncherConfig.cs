/*
 * Builds the launcher's public configuration from launcher.json beside the executable, keeping
 * defaults when the file is missing or holds invalid JSON. A "--store <value>" argument then
 * replaces the store address while keeping the channels and version label.
 */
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
            Version? version = Assembly.GetExecutingAssembly().GetName().Version;
            return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    public static LauncherConfig Load(string[] args)
    {
        LauncherConfig config = new();
        string configFile = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        if (File.Exists(configFile))
            try
            {
                // A file holding a JSON null deserializes to null, so the defaults are kept;
                // properties absent from the JSON keep their initializer values.
                config = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllBytes(configFile), Json.Options) ?? config;
            }
            catch (JsonException) { }

        // A trailing "--store" with no value after it is ignored.
        int storeArg = Array.IndexOf(args, "--store");
        if (storeArg >= 0 && storeArg + 1 < args.Length)
            config = config.With(args[storeArg + 1]);
        return config;
    }

    /// <summary>
    /// The properties are init-only, so a new instance is built; the same Channels list is reused
    /// rather than copied.
    /// </summary>
    private LauncherConfig With(string store) => new() { Store = store, Channels = Channels, VersionLabel = VersionLabel };
}
