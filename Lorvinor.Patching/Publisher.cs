using System.Security.Cryptography;

namespace Lorvinor.Patching;

public sealed record PublishOptions(
    string BuildDir, // staged full game folder
    string StoreDir,
    string Channel,
    string Version,
    string Exe, // relative to BuildDir, forward slashes
    string? NotesFile = null);

public sealed record PublishResult(
    BuildManifest Manifest,
    int TotalChunks,
    long TotalBytes, // sum of raw file sizes
    int NewChunks,
    long NewStoredBytes); // compressed bytes actually added to the store

public static class ReleasePublisher
{
    /// <summary>
    /// Matched as folder-name suffixes, case-insensitively, on any directory level of a relative
    /// path.
    /// </summary>
    static readonly string[] SkippedDirSuffixes =
        ["_BurstDebugInformation_DoNotShip", "_BackUpThisFolder_ButDontShipItWithYourGame"];

    public static PublishResult Publish(PublishOptions o, Action<string>? log = null)
    {
        var buildDir = Path.GetFullPath(o.BuildDir);
        if (!Directory.Exists(buildDir))
        {
            throw new DirectoryNotFoundException(buildDir);
        }

        if (!File.Exists(Path.Combine(buildDir, o.Exe)))
        {
            throw new FileNotFoundException($"Exe not in build: {o.Exe}");
        }

        // Channel ends up inside store paths, so it is checked before any file is read; Version is
        // not checked here.
        ValidateName(o.Channel, "channel");

        var files =
            Directory.EnumerateFiles(buildDir, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(buildDir, f).Replace('\\', '/'))
                .Where(rel => !IsSkipped(rel))
                .OrderBy(rel => rel, StringComparer.Ordinal) // deterministic output
                .ToList();
        log?.Invoke($"{files.Count} files in {buildDir}");

        var newChunks = 0;
        var totalChunks = 0;
        long newStored = 0, totalBytes = 0;
        // Indexed by position in the sorted list, so parallel workers fill it without locking and
        // the manifest keeps ordinal order.
        var entries = new ManifestFile[files.Count];

        // Chunking, hashing and compressing are independent per file and
        // dominate publish time. Store writes are content-addressed and
        // atomic, so concurrent files are safe.
        Parallel.For(
            0,
            files.Count,
            new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
            i =>
            {
                var f = files[i];
                // Each file's chunk list is built by one worker only, so a plain List is enough.
                var chunks = new List<ManifestChunk>();
                using var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long size = 0;
                using var stream = Hashing.OpenRead(Path.Combine(buildDir, f));
                Chunker.Split(
                    stream,
                    (chunk, _) =>
                    {
                        fileHash.AppendData(chunk);
                        size += chunk.Length;
                        var hash = Hashing.Sha256(chunk);
                        // Two workers may store the same chunk at once; StoreChunk reports it as
                        // new to only one of them, so newChunks is not double counted.
                        var (stored, isNew) = StoreChunk(o.StoreDir, hash, chunk);
                        if (isNew)
                        {
                            Interlocked.Increment(ref newChunks);
                            Interlocked.Add(ref newStored, stored);
                        }

                        chunks.Add(new ManifestChunk(hash, chunk.Length, stored));
                    });
                Interlocked.Add(ref totalChunks, chunks.Count);
                Interlocked.Add(ref totalBytes, size);
                // The whole-file hash is built from the same bytes as the chunks, so it matches
                // the concatenation of the chunks in order.
                entries[i] = new ManifestFile(f, size, Convert.ToHexStringLower(fileHash.GetHashAndReset()), chunks);
            });

        // BuildId must sort newer-last on both filesystems and be unique even
        // when two builds of the same version are published.
        var buildId = $"{o.Version}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(3))}";

        var manifest = new BuildManifest(
            1,
            o.Channel,
            o.Version,
            buildId,
            DateTime.UtcNow,
            o.Exe.Replace('\\', '/'),
            [.. entries]); // `files` is already in ordinal order

        // Manifest and notes land before the pointer: a client following the
        // pointer never sees a half-finished build.
        WriteAtomic(Path.Combine(o.StoreDir, StorePaths.Manifest(buildId)), Json.Bytes(manifest));
        // Without a notes file the channel's existing notes are left as they are.
        if (o.NotesFile != null)
        {
            WriteAtomic(Path.Combine(o.StoreDir, StorePaths.Notes(o.Channel)), File.ReadAllBytes(o.NotesFile));
        }

        // Written last so the pointer only ever names a manifest already in the store.
        WritePointer(o.StoreDir, o.Channel, manifest);

        log?.Invoke(
            $"Build {buildId}: {totalChunks} chunks, {Mb(totalBytes)} total; {newChunks} new chunks, {Mb(newStored)} to upload");
        return new PublishResult(manifest, totalChunks, totalBytes, newChunks, newStored);
    }

    /// <summary>
    /// Points a channel at an existing build. Promotion is just this pointer
    /// write - the build itself is already in the store and is not re-uploaded.
    /// </summary>
    public static BuildManifest Promote(string storeDir, string buildId, string channel, string? notesFrom = null)
    {
        ValidateName(channel, "channel");
        // Throws if the build has no manifest, before notes or the pointer are touched.
        var manifest = Json.Parse<BuildManifest>(File.ReadAllBytes(Path.Combine(storeDir, StorePaths.Manifest(buildId))));
        if (notesFrom != null)
        {
            var notes = Path.Combine(storeDir, StorePaths.Notes(notesFrom));
            // A missing source notes file leaves the target channel's notes unchanged rather than
            // failing the promotion.
            if (File.Exists(notes))
            {
                WriteAtomic(Path.Combine(storeDir, StorePaths.Notes(channel)), File.ReadAllBytes(notes));
            }
        }

        WritePointer(storeDir, channel, manifest);
        return manifest;
    }

    static void WritePointer(string storeDir, string channel, BuildManifest manifest) =>
        WriteAtomic(
            Path.Combine(storeDir, StorePaths.Channel(channel)),
            Json.Bytes(
                new ChannelPointer(
                    channel,
                    manifest.Version,
                    manifest.BuildId,
                    StorePaths.Manifest(manifest.BuildId),
                    DateTime.UtcNow)));

    // Returns the stored (compressed) size either way so progress totals make
    // sense, plus whether this call added anything.
    static (int Stored, bool Added) StoreChunk(string storeDir, string hash, ReadOnlySpan<byte> data)
    {
        var path = Path.Combine(storeDir, StorePaths.Chunk(hash));
        // An existing chunk is trusted by name alone; its size is read back so PublishResult
        // totals still add up.
        if (File.Exists(path))
        {
            return ((int)new FileInfo(path).Length, false);
        }

        var packed = Compression.Compress(data);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Write-to-temp then rename, so a concurrent uploader or a client
        // reading mid-publish never sees a truncated chunk. Chunks are content
        // addressed, so losing a race just means dropping our identical copy.
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(tmp, packed);
        try
        {
            // No overwrite: if another writer got there first the move fails and the filter below
            // treats it as a lost race.
            File.Move(tmp, path, overwrite: false);
            return (packed.Length, true);
        }
        catch (IOException) when (File.Exists(path))
        {
            File.Delete(tmp);
            // Reports the winner's size and Added=false so the chunk counts once.
            return ((int)new FileInfo(path).Length, false);
        }
    }

    internal static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A fixed temp name means two concurrent writes to the same path can collide; callers
        // write each manifest, notes or pointer path from one publisher at a time.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        // Overwrite is needed here because pointers and notes are replaced on each publish or
        // promotion.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// SkipLast drops the file name, so only directory segments are tested; a file named like a
    /// skipped folder still ships.
    /// </summary>
    static bool IsSkipped(string rel) =>
        rel.Split('/').SkipLast(1).Any(
            dir =>
                SkippedDirSuffixes.Any(s => dir.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                // Our own staging folders must never ship.
                || dir == ".lorvinor");

    static void ValidateName(string value, string what)
    {
        // Example: "beta_2" passes; "beta 2", "" or "../x" throw.
        if (string.IsNullOrWhiteSpace(value) || !value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
        {
            throw new ArgumentException($"Invalid {what} name: '{value}' (letters, digits, - and _ only)");
        }
    }

    /// <summary>
    /// Binary megabytes: 1572864 bytes prints "1.5 MB".
    /// </summary>
    public static string Mb(long bytes) => $"{bytes / 1024.0 / 1024.0:0.0} MB";
}
