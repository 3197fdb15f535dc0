using System.IO.Compression;

namespace Lorvinor.Patching;

/// <summary>
/// Splits a stream into fixed-size pieces, so the same bytes always give the same chunks, which
/// the publisher's dedupe and the updater's reuse of chunks on disk rest on.
/// </summary>
public static class Chunker
{
    public const int ChunkSize = 1 << 20;

    /// <summary>
    /// Calls back with each piece in order and its offset in the stream; the last piece may be
    /// shorter and an empty stream has none. The span is only valid during the call.
    /// </summary>
    public static void Split(Stream stream, Action<ReadOnlySpan<byte>, long> onChunk)
    {
        var buffer = new byte[ChunkSize];
        long offset = 0;
        int read;
        while ((read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false)) > 0)
        {
            onChunk(buffer.AsSpan(0, read), offset);
            offset += read;
        }
    }
}

/// <summary>How chunks are stored: Brotli.</summary>
public static class Compression
{
    public static byte[] Compress(ReadOnlySpan<byte> data)
    {
        var packed = new byte[BrotliEncoder.GetMaxCompressedLength(data.Length)];
        if (!BrotliEncoder.TryCompress(data, packed, out var written))
            throw new InvalidOperationException("Brotli could not compress a chunk.");
        return packed[..written];
    }

    /// <summary>The raw bytes of a stored chunk, or null unless they come to exactly <paramref name="size"/> bytes.</summary>
    public static byte[]? Decompress(ReadOnlySpan<byte> packed, int size)
    {
        var data = new byte[size];
        return BrotliDecoder.TryDecompress(packed, data, out var written) && written == size ? data : null;
    }
}
