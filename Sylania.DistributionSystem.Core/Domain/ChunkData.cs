namespace Sylania.DistributionSystem.Core.Domain;

/// <summary>
/// The decompressed bytes of one chunk.
/// </summary>
public abstract class ChunkData : IDisposable
{
    public abstract ReadOnlySpan<byte> Span { get; }

    public abstract void Dispose();
}
