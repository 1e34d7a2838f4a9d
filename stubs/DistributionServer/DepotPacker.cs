// Part of the stand-in for the maker's distribution server (see Program.cs); not the real server.
using System.IO.Hashing;
using ProtoBuf;
using Sylania.DistributionSystem.Core.Domain;
using ZstdSharp;

namespace DistributionServer;

/// <summary>
/// Cuts each file of a depot folder into chunks, compresses them into one bundle and describes
/// them in a manifest.
/// </summary>
public static class DepotPacker
{
    public const int MaxChunkSize = 64 * 1024;

    public static DepotPack Pack(string versionId, string depotFolder)
    {
        using var compressor = new Compressor();
        using var bundle = new MemoryStream();
        var manifest = new Manifest();
        foreach (var path in Directory.GetFiles(depotFolder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var bytes = File.ReadAllBytes(path);
            var file = new ManifestFile
            {
                RelativePath = Path.GetRelativePath(depotFolder, path).Replace('\\', '/'),
                FileHash = XxHash64.HashToUInt64(bytes),
                FileSize = (ulong)bytes.Length,
                LastModifiedTime = File.GetLastWriteTimeUtc(path)
            };
            // An empty file still gets one empty chunk, so the installer writes and records it.
            var offset = 0;
            do
            {
                var raw = bytes.AsSpan(offset, Math.Min(MaxChunkSize, bytes.Length - offset));
                var compressed = compressor.Wrap(raw);
                file.Chunks.Add(new ManifestChunk
                {
                    ChunkHash = XxHash64.HashToUInt64(raw),
                    FileOffset = (ulong)offset,
                    ChunkRawSize = (ulong)raw.Length,
                    ChunkCompressedSize = (ulong)compressed.Length,
                    BundleOffset = (ulong)bundle.Position
                });
                bundle.Write(compressed);
                offset += raw.Length;
            } while (offset < bytes.Length);
            manifest.Files.Add(file);
        }

        var bundleBytes = bundle.ToArray();
        var bundleHash = XxHash64.HashToUInt64(bundleBytes);
        foreach (var chunk in manifest.Files.SelectMany(f => f.Chunks))
            chunk.BundleHash = bundleHash;

        using var manifestStream = new MemoryStream();
        Serializer.Serialize(manifestStream, manifest);
        return new DepotPack(versionId, Guid.Parse(Path.GetFileName(depotFolder)), manifestStream.ToArray(),
            $"{bundleHash:X}", bundleBytes);
    }
}
