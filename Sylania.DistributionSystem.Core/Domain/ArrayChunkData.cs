namespace Sylania.DistributionSystem.Core.Domain;

/// <summary>
/// Chunk bytes held in a rented array; the owner of the array returns it to its pool, so Dispose
/// leaves it alone.
/// </summary>
public sealed class ArrayChunkData : ChunkData
{
    public readonly byte[] _memoryOwner;
    private readonly int _length;

    public ArrayChunkData(byte[] memoryOwner, int length)
    {
        _memoryOwner = memoryOwner;
        _length = length;
    }

    public override ReadOnlySpan<byte> Span => _memoryOwner.AsSpan(0, _length);

    public override void Dispose()
    {
    }
}
