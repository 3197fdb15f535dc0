/*
 * Runs the publish, promote and update round trip end to end. Files are staged in a temporary
 * build folder and published into a store folder. StoreServer serves that store over loopback
 * HTTP, and Updater installs from it into a temporary install folder. Each test has a fresh root
 * that Dispose deletes, so no store, build or install carries over between tests. The helpers
 * stage a four-file first build whose big file spans three chunks, and they compare the install
 * byte for byte against the build.
 */
using Lorvinor.Patching;

namespace Lorvinor.Tests;

public sealed class PatchingTests : IDisposable
{
    /// <summary>
    /// A new root is made per test instance, and xUnit makes a new instance for each test.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lorvinor-").FullName;
    private string Build => Path.Combine(_root, "build");
    private string Store => Path.Combine(_root, "store");
    private string Install => Path.Combine(_root, "install");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The parent folders are created first, so nested paths such as Data/big.bin can be written.
    /// </summary>
    private void Write(string relative, byte[] data)
    {
        var path = Path.Combine(Build, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    /// <summary>
    /// A fixed seed gives the same bytes on every run, and different seeds give files that do not
    /// share chunks.
    /// </summary>
    private static byte[] RandomBytes(int size, int seed)
    {
        var data = new byte[size];
        new Random(seed).NextBytes(data);
        return data;
    }

    private string Notes(string text)
    {
        var path = Path.Combine(_root, "notes.md");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Every publish here uses Game.exe as the executable and this test's Build and Store folders.
    /// </summary>
    private BuildManifest Publish(string channel, string version, string? notes = null) =>
        ReleasePublisher.Publish(new PublishOptions(Build, Store, channel, version, "Game.exe", notes)).Manifest;

    private void StageFirstBuild()
    {
        Write("Game.exe", "game"u8.ToArray());
        // ChunkSize * 2 + 1000 bytes splits into three chunks: two full chunks of 1,048,576 bytes
        // and a last one of 1000 bytes.
        Write("Data/big.bin", RandomBytes(Chunker.ChunkSize * 2 + 1000, 1));
        Write("Data/level1.dat", RandomBytes(5000, 2));
        Write("Data/old.dat", RandomBytes(3000, 3));
    }

    private async Task<Updater> InstallAsync(StoreServer server, string? key = null)
    {
        var updater = new Updater(new HttpContentSource(server.Url, key), Install);
        // Installs the stable channel in two steps: check to get a plan, then apply that plan.
        await updater.ApplyAsync(await updater.CheckAsync("stable"));
        return updater;
    }

    private void AssertInstallMatchesBuild()
    {
        // Only files present in the build are compared, so a leftover file in the install goes
        // unnoticed here and is checked separately.
        foreach (var file in Directory.EnumerateFiles(Build, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Install, Path.GetRelativePath(Build, file))));
    }

    [Fact]
    public async Task Publish_then_update_installs_the_build_over_http()
    {
        StageFirstBuild();
        Publish("stable", "0.1.0", Notes("## 0.1.0\n- First\n"));
        using var server = new StoreServer(Store);
        var updater = new Updater(new HttpContentSource(server.Url), Install);

        Assert.Equal("## 0.1.0\n- First\n", await updater.GetNotesAsync("stable"));
        var plan = await updater.CheckAsync("stable");
        // Against an empty install, all four staged files count as changed.
        Assert.Equal(4, plan.Changed.Count);
        await updater.ApplyAsync(plan);

        AssertInstallMatchesBuild();
        Assert.Equal(Path.Combine(Install, "Game.exe"), updater.InstalledExe());
        Assert.True((await updater.CheckAsync("stable")).UpToDate);
        // No key was given, so no request carried an Authorization header.
        Assert.All(server.Requests, r => Assert.Null(r.Authorization));
    }

    [Fact]
    public async Task Second_build_downloads_only_new_chunks_and_deletes_removed_files()
    {
        StageFirstBuild();
        var first = Publish("stable", "0.1.0");
        using var server = new StoreServer(Store);
        var updater = await InstallAsync(server, key: "key-1");

        var big = File.ReadAllBytes(Path.Combine(Build, "Data/big.bin"));
        // Offset ChunkSize + 10 falls in the second chunk (bytes 1,048,576 to 2,097,151), so the
        // first and last chunks keep their hashes.
        big[Chunker.ChunkSize + 10] ^= 0xFF; // the middle chunk only
        Write("Data/big.bin", big);
        File.Delete(Path.Combine(Build, "Data/old.dat"));
        Write("Data/new.dat", RandomBytes(4000, 4));
        var second = Publish("stable", "0.2.0");
        // Clearing the queue leaves only the second update's requests to be counted.
        server.Requests.Clear();

        var plan = await updater.CheckAsync("stable");
        Assert.Equal(["Data/old.dat"], plan.Removed);
        await updater.ApplyAsync(plan);

        var known = first.Files.SelectMany(f => f.Chunks).Select(c => c.Hash).ToHashSet();
        // Lists the store paths of the second build's chunks whose hashes the first build did not
        // have.
        var fresh = second.Files.SelectMany(f => f.Chunks).Where(c => !known.Contains(c.Hash))
            .Select(c => StorePaths.Chunk(c.Hash)).Order().ToList();
        // Game.exe and level1.dat are unchanged, and new.dat's 4000 bytes make a single chunk.
        Assert.Equal(2, fresh.Count); // big.bin's changed chunk and new.dat
        // The updater fetched exactly the new chunks and none it already had on disk.
        Assert.Equal(fresh, server.Requests.Select(r => r.Path).Where(p => p.StartsWith("chunks/")).Order());
        AssertInstallMatchesBuild();
        Assert.False(File.Exists(Path.Combine(Install, "Data/old.dat")));
        Assert.Equal("0.2.0", updater.LoadState().Version);
        // The key given at install time goes out as a Bearer header on every request of the later
        // update.
        Assert.All(server.Requests, r => Assert.Equal("Bearer key-1", r.Authorization));
    }

    [Fact]
    public async Task Promote_points_a_channel_at_an_existing_build_with_its_notes()
    {
        StageFirstBuild();
        var beta = Publish("beta", "0.2.0", Notes("## 0.2.0\n"));

        // Points stable at the existing beta build and copies beta's notes, without publishing
        // again.
        ReleasePublisher.Promote(Store, beta.BuildId, "stable", notesFrom: "beta");

        using var server = new StoreServer(Store);
        var updater = new Updater(new HttpContentSource(server.Url), Install);
        Assert.Equal(beta.BuildId, (await updater.CheckAsync("stable")).Manifest.BuildId);
        Assert.Equal("## 0.2.0\n", await updater.GetNotesAsync("stable"));
    }

    [Fact]
    public void Publish_skips_debug_and_staging_folders_but_not_files_named_like_them()
    {
        Write("Game.exe", "game"u8.ToArray());
        Write("Game_BurstDebugInformation_DoNotShip/a.pdb", [1]);
        Write("Sub/game_backupthisfolder_butdontshipitwithyourgame/b.txt", [2]);
        // All three of these folders, the .lorvinor one included, are left out of the manifest.
        Write(".lorvinor/state.json", [3]);
        Write("Data/x_BurstDebugInformation_DoNotShip", [4]);

        // A file that only shares a skipped folder's name is kept; the paths use forward slashes
        // and come out in this order.
        Assert.Equal(["Data/x_BurstDebugInformation_DoNotShip", "Game.exe"], Publish("stable", "0.1.0").Files.Select(f => f.Path));
    }

    [Fact]
    public void Publish_and_promote_reject_bad_names_a_missing_exe_and_an_unknown_build()
    {
        Write("Game.exe", "game"u8.ToArray());

        // A channel name containing ".." is rejected.
        Assert.Throws<ArgumentException>(() => Publish("../stable", "0.1.0"));
        Assert.Throws<FileNotFoundException>(
            () => ReleasePublisher.Publish(new PublishOptions(Build, Store, "stable", "0.1.0", "Missing.exe")));
        // A channel name containing a space is rejected as well.
        Assert.Throws<ArgumentException>(() => ReleasePublisher.Promote(Store, "any", "beta 2"));
        // ThrowsAny accepts any IOException subtype for the build id that does not exist.
        Assert.ThrowsAny<IOException>(() => ReleasePublisher.Promote(Store, "no-such-build", "stable"));
        // None of the failed calls left a store folder behind.
        Assert.False(Directory.Exists(Store));
    }

    [Fact]
    public async Task A_tampered_file_that_keeps_its_size_and_time_is_found_only_with_verify()
    {
        StageFirstBuild();
        Publish("stable", "0.1.0");
        using var server = new StoreServer(Store);
        var updater = await InstallAsync(server);

        var path = Path.Combine(Install, "Data/level1.dat");
        var time = File.GetLastWriteTimeUtc(path);
        var bytes = File.ReadAllBytes(path);
        bytes[0] ^= 1;
        File.WriteAllBytes(path, bytes);
        // The old write time is put back, so both the size and the time still match the install
        // state.
        File.SetLastWriteTimeUtc(path, time);

        // Without verify, a matching size and time make the file count as unchanged.
        Assert.True((await updater.CheckAsync("stable")).UpToDate);
        Assert.Equal(["Data/level1.dat"], (await updater.CheckAsync("stable", verify: true)).Changed.Select(f => f.Path));
    }

    [Fact]
    public async Task A_corrupt_chunk_in_the_store_fails_verification()
    {
        StageFirstBuild();
        var chunk = Publish("stable", "0.1.0").Files.Single(f => f.Path == "Data/level1.dat").Chunks[0];
        var stored = Path.Combine(Store, StorePaths.Chunk(chunk.Hash));
        var bytes = File.ReadAllBytes(stored);
        // Flipping the last stored byte corrupts the compressed chunk, so the install must fail
        // with the chunk's hash in the message.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(stored, bytes);
        using var server = new StoreServer(Store);

        var e = await Assert.ThrowsAsync<InvalidDataException>(() => InstallAsync(server));
        Assert.Contains(chunk.Hash, e.Message);
    }

    [Fact]
    public async Task A_channel_with_no_release_has_no_pointer_and_no_notes()
    {
        using var server = new StoreServer(Store);
        var updater = new Updater(new HttpContentSource(server.Url), Install);

        // The channel has no pointer, so CheckAsync throws while GetNotesAsync returns null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.CheckAsync("stable"));
        Assert.Null(await updater.GetNotesAsync("stable"));
    }

    [Fact]
    public void IsNewer_compares_versions_by_number()
    {
        // Versions compare by number: 10 beats 9 even though "0.10.0" sorts before "0.9.3" as
        // text. Equal versions are not newer.
        Assert.True(Versions.IsNewer("0.10.0", "0.9.3"));
        Assert.False(Versions.IsNewer("0.9.3", "0.10.0"));
        Assert.False(Versions.IsNewer("1.0.0", "1.0.0"));
    }
}
