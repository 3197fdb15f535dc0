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
