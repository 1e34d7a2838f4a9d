/*
 * Builds 64-bit XxHash64 identifiers, one from a path's UTF-8 full name and one that also folds in
 * a file offset and a chunk hash.
 */
using System.IO.Hashing;
using System.Text;

using Zio;

namespace Sylania.DistributionSystem.Installer.Jobs.Update;

public class IdGenerator
{
	public static ulong GeneratePathId(UPath path)
	{
		var xxh64 = new XxHash64();
		var bytes = Encoding.UTF8.GetBytes(path.FullName);
		xxh64.Append(bytes);
		return xxh64.GetCurrentHashAsUInt64();
	}

	public static long Generate(UPath fullPath, ulong fileOffset, ulong chunkHash)
	{
		var xxh64 = new XxHash64();

		var bytes = Encoding.UTF8.GetBytes(fullPath.FullName);
		xxh64.Append(bytes);

		// Both numbers are written in the machine's native byte order, so the result depends on
		// endianness. The final cast reinterprets the unsigned hash, so the result may be
		// negative.
		Span<byte> fileOffsetBytes = stackalloc byte[8];
		BitConverter.TryWriteBytes(fileOffsetBytes, fileOffset);
		xxh64.Append(fileOffsetBytes);

		Span<byte> chunkHashBytes = stackalloc byte[8];
		BitConverter.TryWriteBytes(chunkHashBytes, chunkHash);
		xxh64.Append(chunkHashBytes);

		return (long)xxh64.GetCurrentHashAsUInt64();
	}
}
