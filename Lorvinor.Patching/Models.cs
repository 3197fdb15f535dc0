using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorvinor.Patching;

/// <summary>
/// One build's full file list. This file is the unit of atomicity: a build either
/// has a manifest or it doesn't exist as far as the client is concerned.
/// </summary>
public sealed record BuildManifest(
    int FormatVersion,
    string Channel,
    string Version,   // human-facing, e.g. "0.3.1"
    string BuildId,   // unique, sortable: {version}-{utc stamp}-{rand}
    DateTime Created,
    string Exe,       // relative path of the game executable
    List<ManifestFile> Files);

/// <summary>
/// Path is the dictionary key in InstallState.Files and the path compared across builds, so it
/// always uses forward slashes whatever the publishing OS.
/// </summary>
public sealed record ManifestFile(
    string Path, // forward slashes, relative to install root
    long Size,
    string Hash, // hex sha256 of whole file; client uses this to skip work
    List<ManifestChunk> Chunks);

/// <summary>
/// Size is the raw chunk length and Stored the compressed length in the store, so summing Stored
/// gives download cost and summing Size gives the file size.
/// </summary>
public sealed record ManifestChunk(string Hash, int Size, int Stored);

/// <summary>
/// The pointer a client reads to learn what a channel currently serves.
/// It is the only thing ever overwritten on the server.
/// </summary>
public sealed record ChannelPointer(
    string Channel,
    string Version,
    string BuildId,
    string Manifest, // path of the manifest within the store
    DateTime Created);

/// <summary>On-disk state of an install, kept so the next update check is cheap.</summary>
public sealed record InstallState(
    string Channel,
    string Version,
    string BuildId,
    DateTime Checked)
{
    /// <summary>A fresh install, with nothing recorded yet.</summary>
    public InstallState() : this("", "", "", default) { }

    // Settable so an update can record the build it installed on the state it loaded.
    public string Channel { get; set; } = Channel;
    public string Version { get; set; } = Version;
    public string BuildId { get; set; } = BuildId;

    /// <summary>
    /// Ordinal keys match the ordinal file ordering used at publish, so paths differing only in
    /// case stay distinct entries.
    /// </summary>
    public Dictionary<string, InstalledFile> Files { get; init; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Size and last-write ticks let a later check skip rehashing a file whose metadata has not
/// changed.
/// </summary>
public sealed record InstalledFile(long Size, long LastWriteUtcTicks, string Hash);

public static class Hashing
{
    /// <summary>Shares the file with its other readers and writers, so a running game doesn't block it.</summary>
    public static FileStream OpenRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20);

    /// <summary>Lowercase hex, the form the manifests are written in; a byte[] converts to the span.</summary>
    public static string Sha256(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static string Sha256File(string path)
    {
        using var stream = OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}

public static class Json
{
    /// <summary>
    /// Shared by every read and write so store JSON always uses camelCase names; nulls are omitted
    /// rather than written.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// A JSON "null" document deserializes to null, which is turned into an error here instead of
    /// reaching callers.
    /// </summary>
    public static T Parse<T>(byte[] utf8) =>
        JsonSerializer.Deserialize<T>(utf8, Options)
        ?? throw new InvalidDataException($"Empty {typeof(T).Name}");

    public static byte[] Bytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);
}

/// <summary>
/// Layout of the static store (any S3/Spaces-compatible bucket or plain CDN):
///
///   channels/{channel}.json        <- pointer, overwritten per channel
///   notes/{channel}.md             <- release notes shown during update
///   manifests/{buildId}.json       <- immutable once written
///   chunks/{aa}/{sha256}           <- immutable, compressed, shared across
///                                     every file and every build in the store
///
/// Immutable paths plus same-origin lets a CDN run in front without any signing.
/// </summary>
public static class StorePaths
{
    public static string Channel(string channel) => $"channels/{channel}.json";
    public static string Notes(string channel) => $"notes/{channel}.md";
    public static string Manifest(string buildId) => $"manifests/{buildId}.json";
    /// <summary>
    /// The first two hex characters fan chunks out over 256 folders; hash must be at least two
    /// characters long.
    /// </summary>
    public static string Chunk(string hash) => $"chunks/{hash[..2]}/{hash}";
}
