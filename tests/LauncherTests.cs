/*
 * Tests the launcher's config loading and its self-update checks against a local StoreServer. Each
 * test gets its own temporary folder, which Dispose deletes. The config test is the exception: it
 * briefly overwrites the shipped launcher.json beside the test binaries and puts the original
 * bytes back afterwards.
 */
using Lorvinor.Patching;
using TorreRio;

namespace Lorvinor.Tests;

/// <summary>The launcher's own rules, from its non-WPF files compiled into this project.</summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// This file is shared by every test run, not kept per test, so it must come back unchanged.
    /// </summary>
    private static readonly string ConfigFile = Path.Combine(AppContext.BaseDirectory, "launcher.json");
    private readonly string _root = Directory.CreateTempSubdirectory("lorvinor-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Load_reads_the_shipped_config_with_a_store_override_and_falls_back_when_malformed()
    {
        // The --store argument overrides the store URL, while the channels still come from the
        // shipped file.
        var config = LauncherConfig.Load(["--store", "http://127.0.0.1:8000/"]);
        Assert.Equal("http://127.0.0.1:8000/", config.Store);
        Assert.Equal(["stable", "beta"], config.Channels.Select(c => c.Id));
        Assert.NotEmpty(config.VersionLabel);

        var shipped = File.ReadAllBytes(ConfigFile);
        try
        {
            // Truncated JSON must not throw: Load falls back to the default store and an empty
            // channel list.
            File.WriteAllText(ConfigFile, "{ \"store\": ");
            var fallback = LauncherConfig.Load([]);
            Assert.Equal(LauncherConfig.DefaultStore, fallback.Store);
            Assert.Empty(fallback.Channels);
        }
        finally
        {
            // Restored in finally, so later loads see the shipped file even if an assertion above
            // fails.
            File.WriteAllBytes(ConfigFile, shipped);
        }
    }

    // Each case returns before the EXE swap, which would rename the test host's own executable.
    [Fact]
    public async Task TryUpdate_returns_false_when_updated_without_a_launcher_channel_and_when_not_newer()
    {
        var store = Path.Combine(_root, "store");
        using var server = new StoreServer(store);
        var source = new HttpContentSource(server.Url);

        // With --updated, false comes back without a single request reaching the server.
        Assert.False(await SelfUpdater.TryUpdateAsync(source, ["--updated"], null, default));
        Assert.Empty(server.Requests);

        // The store is still empty here, so there is no launcher channel and the result is false.
        Assert.False(await SelfUpdater.TryUpdateAsync(source, [], null, default));

        var build = Directory.CreateDirectory(Path.Combine(_root, "build")).FullName;
        File.WriteAllText(Path.Combine(build, "TorreRio.exe"), "launcher");
        // The published launcher carries the running launcher's own version, so it is not newer.
        ReleasePublisher.Publish(new PublishOptions(build, store, SelfUpdater.Channel, LauncherConfig.LauncherVersion, "TorreRio.exe"));
        Assert.False(await SelfUpdater.TryUpdateAsync(source, [], null, default));
        // A build that is not newer is turned down before any manifest is fetched.
        Assert.DoesNotContain(server.Requests, r => r.Path.StartsWith("manifests/"));
    }
}
