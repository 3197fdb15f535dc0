using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Headers;

namespace Lorvinor.Patching;

/// <summary>
/// One phase of an update. <see cref="Done"/> and <see cref="Total"/> share a
/// unit within that phase.
/// </summary>
public sealed record UpdateProgress(string Stage, long Done, long Total);

/// <summary>
/// Result of comparing an install against a channel's current build, used to decide what to fetch
/// and delete.
/// </summary>
public sealed class UpdatePlan
{
    public required ChannelPointer Pointer { get; init; }
    public required BuildManifest Manifest { get; init; }

    /// <summary>Present on disk but missing or different vs the manifest.</summary>
    public required IReadOnlyList<ManifestFile> Changed { get; init; }

    /// <summary>Files the manifest no longer ships, relative paths.</summary>
    public required IReadOnlyList<string> Removed { get; init; }

    /// <summary>Deduplicated chunks to fetch - the actual bandwidth cost of this update.</summary>
    public required IReadOnlyDictionary<string, ManifestChunk> ToDownload { get; init; }

    /// <summary>
    /// Sums compressed sizes, since chunks are downloaded in stored form.
    /// </summary>
    public long DownloadBytes => ToDownload.Values.Sum(c => (long)c.Stored);
    /// <summary>
    /// Requires no file differences and matching saved state, so a same-content build change still
    /// counts as an update.
    /// </summary>
    public bool UpToDate => Changed.Count == 0 && Removed.Count == 0 && StateMatches;

    public required Dictionary<string, LocalChunk> LocalChunks { get; init; }
    public required bool StateMatches { get; init; }
}

/// <summary>Where the updater reads the store from.</summary>
public interface IContentSource
{
    /// <summary>The bytes at a store path, or null where the store has no such file.</summary>
    Task<byte[]?> GetAsync(string path, CancellationToken ct);
}

/// <summary>
/// The store served as static files over HTTP. The player's access key, when there is one, goes
/// with every request as a bearer token.
/// </summary>
public sealed class HttpContentSource : IContentSource
{
    private static readonly HttpClient Http = new();
    private readonly string _store;
    private readonly string? _accessKey;

    public HttpContentSource(string store, string? accessKey = null)
    {
        _store = store.EndsWith('/') ? store : store + "/";
        _accessKey = accessKey;
    }

    public async Task<byte[]?> GetAsync(string path, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _store + path);
        if (_accessKey is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessKey);
        using var response = await Http.SendAsync(request, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }
}

/// <summary>Where the bytes of a chunk can be read from an installed file.</summary>
public sealed record LocalChunk(string FullPath, long Offset, int Size);

public sealed class Updater
{
    private readonly IContentSource _source;
    private readonly string _installDir;
    private const int DownloadParallelism = 8;
    private const int Retries = 3;

    public Updater(IContentSource source, string installDir)
    {
        _source = source;
        _installDir = Path.GetFullPath(installDir);
    }

    private string MetaDir => Path.Combine(_installDir, ".lorvinor");
    private string StatePath => Path.Combine(MetaDir, "state.json");
    private string LastManifestPath => Path.Combine(MetaDir, "manifest.json");
    private string ChunkCache => Path.Combine(MetaDir, "chunks");
    private string StagingDir => Path.Combine(MetaDir, "staging");

    public string InstallDir => _installDir;

    public async Task<ChannelPointer> GetPointerAsync(string channel, CancellationToken ct = default)
    {
        var bytes = await _source.GetAsync(StorePaths.Channel(channel), ct)
                    ?? throw new InvalidOperationException($"Channel '{channel}' has no release yet.");
        return Json.Parse<ChannelPointer>(bytes);
    }

    public async Task<string?> GetNotesAsync(string channel, CancellationToken ct = default)
    {
        var bytes = await _source.GetAsync(StorePaths.Notes(channel), ct);
        return bytes is null ? null : Encoding.UTF8.GetString(bytes);
    }

    public InstallState LoadState()
    {
        try
        {
            return File.Exists(StatePath) ? Json.Parse<InstallState>(File.ReadAllBytes(StatePath)) : new InstallState();
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException)
        {
            return new InstallState();
        }
    }

    /// <summary>Full path to the game executable of the installed build, if one is installed.</summary>
    public string? InstalledExe()
    {
        if (!File.Exists(LastManifestPath)) return null;
        var manifest = Json.Parse<BuildManifest>(File.ReadAllBytes(LastManifestPath));
        var path = SafePath(manifest.Exe);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Fetch the pointer and manifest, and compare the manifest to the local install.
    /// Nothing is downloaded; only the cached file state may be updated.
    /// </summary>
    public async Task<UpdatePlan> CheckAsync(
        string channel,
        bool verify = false,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        var pointer = await GetPointerAsync(channel, ct);

        var manifestBytes = await _source.GetAsync(pointer.Manifest, ct)
                            ?? throw new InvalidDataException($"Manifest missing from the store: {pointer.Manifest}");
        var manifest = Json.Parse<BuildManifest>(manifestBytes);

        if (manifest.FormatVersion > 1)
            throw new InvalidOperationException("This build needs a newer launcher. Please update the launcher.");

        var state = LoadState();
        var stateChanged = false;
        var changed = new List<ManifestFile>();

        var checkTotal = manifest.Files.Sum(f => f.Size);
        long checkDone = 0;

        // Hashing is the dominant cost when nothing needs downloading. Run it off the calling thread.
        await Task.Run(() =>
        {
            foreach (var f in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                var (current, cache) = IsCurrent(f, state, verify);
                if (cache is not null)
                {
                    state.Files[f.Path] = cache;
                    stateChanged = true;
                }
                if (!current) changed.Add(f);
                checkDone += f.Size;
                progress?.Report(new UpdateProgress("Checking files", checkDone, checkTotal));
            }
        }, ct);

        var inManifest = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var removed = state.Files.Keys.Where(p => !inManifest.Contains(p) && File.Exists(SafePath(p))).ToList();

        if (stateChanged) SaveState(state);

        // Indexing the previously installed build is the other disk cost.
        // Only needed when something actually changed.
        var localChunks = changed.Count == 0
            ? new Dictionary<string, LocalChunk>()
            : await Task.Run(() => IndexLocalChunks(state, changed, ct), ct);

        var toDownload = new Dictionary<string, ManifestChunk>();
        foreach (var chunk in changed.SelectMany(f => f.Chunks))
        {
            if (localChunks.ContainsKey(chunk.Hash) || toDownload.ContainsKey(chunk.Hash)) continue;
            var cached = Path.Combine(ChunkCache, chunk.Hash);
            if (!File.Exists(cached) || new FileInfo(cached).Length != chunk.Size) toDownload[chunk.Hash] = chunk;
        }

        return new UpdatePlan
        {
            Pointer = pointer,
            Manifest = manifest,
            Changed = changed,
            Removed = removed,
            ToDownload = toDownload,
            LocalChunks = localChunks,
            StateMatches = state.BuildId == pointer.BuildId && state.Channel == channel
        };
    }

    public async Task ApplyAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(ChunkCache);

        // 1. Every chunk that is not already here goes to the cache.
        var dlTotal = plan.DownloadBytes;
        long dlDone = 0;
        progress?.Report(new UpdateProgress("Downloading", 0, dlTotal));

        await Parallel.ForEachAsync(plan.ToDownload.Values,
            new ParallelOptions { MaxDegreeOfParallelism = DownloadParallelism, CancellationToken = ct },
            async (chunk, token) =>
            {
                var bytes = await DownloadChunkAsync(chunk, token);
                var dest = Path.Combine(ChunkCache, chunk.Hash);
                var temp = $"{dest}.{Guid.NewGuid():N}.tmp";
                await File.WriteAllBytesAsync(temp, bytes, token);
                File.Move(temp, dest, overwrite: true);
                progress?.Report(new UpdateProgress("Downloading", Interlocked.Add(ref dlDone, chunk.Stored), dlTotal));
            });

        // 2. Build each changed file in staging, verified against its whole-file hash.
        var apTotal = plan.Changed.Sum(f => f.Size);
        long apDone = 0;

        foreach (var file in plan.Changed)
        {
            ct.ThrowIfCancellationRequested();
            var staged = Path.Combine(StagingDir, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                foreach (var chunk in file.Chunks)
                {
                    var data = await ReadChunkAsync(chunk, plan.LocalChunks, ct);
                    hash.AppendData(data);
                    await output.WriteAsync(data, ct);
                    apDone += chunk.Size;
                    progress?.Report(new UpdateProgress("Applying patch", apDone, apTotal));
                }
            }

            if (Convert.ToHexStringLower(hash.GetHashAndReset()) != file.Hash)
                throw new InvalidDataException($"{file.Path} did not match its hash after patching.");
        }

        // 3. Swap it in. The manifest and state are written last.
        progress?.Report(new UpdateProgress("Finishing", 0, 0));
        var newState = LoadState();
        foreach (var file in plan.Changed)
        {
            var dest = SafePath(file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            try
            {
                File.Move(Path.Combine(StagingDir, file.Path), dest, overwrite: true);
            }
            catch (UnauthorizedAccessException) { throw GameRunning(file.Path); }
            catch (IOException) when (File.Exists(dest)) { throw GameRunning(file.Path); }

            newState.Files[file.Path] = new InstalledFile(file.Size, File.GetLastWriteTimeUtc(dest).Ticks, file.Hash);
        }

        foreach (var path in plan.Removed)
        {
            File.Delete(SafePath(path));
            newState.Files.Remove(path);
        }

        newState.Channel = plan.Pointer.Channel;
        newState.Version = plan.Manifest.Version;
        newState.BuildId = plan.Manifest.BuildId;

        ReleasePublisher.WriteAtomic(LastManifestPath, Json.Bytes(plan.Manifest));
        SaveState(newState);

        TryDelete(StagingDir);
        TryDelete(ChunkCache);
    }

    /// <summary>
    /// A file counts as current when its size and mtime match what we last wrote and its hash
    /// matches the manifest. Otherwise we must hash what is on disk; a timestamp changed by a
    /// copy, a backup tool or a touch must not cost a full download.
    /// </summary>
    private (bool Current, InstalledFile? CacheEntry) IsCurrent(ManifestFile file, InstallState state, bool verify)
    {
        var info = new FileInfo(SafePath(file.Path));
        if (!info.Exists || info.Length != file.Size) return (false, null);

        if (!verify && state.Files.TryGetValue(file.Path, out var cached)
            && cached.Size == info.Length && cached.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks)
            return (cached.Hash == file.Hash, null);

        var actual = Hashing.Sha256File(info.FullName);
        return (actual == file.Hash, new InstalledFile(info.Length, info.LastWriteTimeUtc.Ticks, actual));
    }

    /// <summary>Every chunk of the previously installed build that is still intact on disk.</summary>
    private Dictionary<string, LocalChunk> IndexLocalChunks(InstallState state, List<ManifestFile> changed, CancellationToken ct)
    {
        var index = new Dictionary<string, LocalChunk>();
        var indexed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Read chunk boundaries back from the manifest we recorded at the last successful install,
        // and only while both that manifest and its file still describe the same content.
        BuildManifest? installed = null;
        try
        {
            if (File.Exists(LastManifestPath)) installed = Json.Parse<BuildManifest>(File.ReadAllBytes(LastManifestPath));
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }

        foreach (var file in installed?.Files ?? new List<ManifestFile>())
        {
            var path = new FileInfo(SafePath(file.Path));
            if (!path.Exists || !state.Files.TryGetValue(file.Path, out var cached)
                || cached.Hash != file.Hash || cached.Size != path.Length) continue;
            if (cached.LastWriteUtcTicks != path.LastWriteTimeUtc.Ticks) continue;

            long offset = 0;
            foreach (var chunk in file.Chunks)
            {
                index.TryAdd(chunk.Hash, new LocalChunk(path.FullName, offset, chunk.Size));
                offset += chunk.Size;
            }
            indexed.Add(file.Path);
        }

        // Files not covered above (new, or changed since the last install) are split and hashed now.
        foreach (var file in changed)
        {
            ct.ThrowIfCancellationRequested();
            var full = SafePath(file.Path);
            if (indexed.Contains(file.Path) || !File.Exists(full)) continue;

            using var stream = Hashing.OpenRead(full);
            Chunker.Split(stream, (chunk, offset) => index.TryAdd(Hashing.Sha256(chunk),
                new LocalChunk(full, offset, chunk.Length)));
        }

        return index;
    }

    private async Task<byte[]> ReadChunkAsync(ManifestChunk chunk, Dictionary<string, LocalChunk> local, CancellationToken ct)
    {
        var cached = Path.Combine(ChunkCache, chunk.Hash);
        if (File.Exists(cached))
        {
            var bytes = await File.ReadAllBytesAsync(cached, ct);
            if (bytes.Length == chunk.Size && Hashing.Sha256(bytes) == chunk.Hash) return bytes;
        }

        if (local.TryGetValue(chunk.Hash, out var source))
        {
            var data = new byte[source.Size];
            await using var fs = Hashing.OpenRead(source.FullPath);
            fs.Position = source.Offset;
            await fs.ReadExactlyAsync(data, ct);
            if (Hashing.Sha256(data) == chunk.Hash) return data;
            // The file changed since we indexed it. Take the copy from the server instead.
        }

        return await DownloadChunkAsync(chunk, ct);
    }

    private async Task<byte[]> DownloadChunkAsync(ManifestChunk chunk, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var bytes = await _source.GetAsync(StorePaths.Chunk(chunk.Hash), ct)
                            ?? throw new InvalidDataException($"Chunk missing from the store: {chunk.Hash}");
                // The store holds chunks compressed: the stored length is checked first, then the
                // raw bytes against the chunk's hash.
                var raw = bytes.Length == chunk.Stored ? Compression.Decompress(bytes, chunk.Size) : null;
                if (raw is null || Hashing.Sha256(raw) != chunk.Hash)
                    throw new InvalidDataException($"Chunk {chunk.Hash} failed verification.");
                return raw;
            }
            catch (Exception ex) when (attempt < Retries &&
                (ex is HttpRequestException or IOException or TimeoutException))
            {
                await Task.Delay(TimeSpan.FromMilliseconds(400 << attempt), ct);
            }
        }
    }

    private string SafePath(string relative)
    {
        var full = Path.GetFullPath(Path.Combine(_installDir, relative));
        if (!full.StartsWith(_installDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Path escapes the install folder: {relative}");
        return full;
    }

    private void SaveState(InstallState state) => ReleasePublisher.WriteAtomic(StatePath, Json.Bytes(state));

    private static Exception GameRunning(string path) => new IOException($"Could not replace {path}. Close Lorvinor and try again.");

    private static void TryDelete(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (IOException) { }
    }
}
