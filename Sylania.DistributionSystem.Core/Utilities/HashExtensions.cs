using System.IO.Hashing;

namespace Sylania.DistributionSystem.Core.Utilities;

public static class HashExtensions
{
    /// <summary>
    /// Hashes the stream from its position to its end and returns the hash bytes; a null buffer
    /// gets one of its own.
    /// </summary>
    public static byte[] ComputeHash(this NonCryptographicHashAlgorithm hasher, Stream stream, byte[]? buffer)
    {
        buffer ??= new byte[81920];
        int read;
        while ((read = stream.Read(buffer)) > 0)
            hasher.Append(buffer.AsSpan(0, read));
        return hasher.GetHashAndReset();
    }
}
