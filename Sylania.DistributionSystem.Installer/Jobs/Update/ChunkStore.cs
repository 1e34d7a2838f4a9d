/*
 * Holds downloaded chunk data in memory, keyed by chunk hash, until every file slice that uses it
 * has consumed it. The constructor counts how many chunk entries across all planned file updates
 * share each hash. Each UpdateReferenceCount call lowers that count, and at zero the chunk is
 * dropped and its pooled buffer returned. Waiters call WaitForChunksAsync with a set of hashes and
 * resume once Add has stored all of them. Chunk buffers come from the shared ArrayPool through
 * GetChunkBuffer, and static counters track how many are out.
 */
using Sylania.DistributionSystem.Core.Domain;
using Sylania.DistributionSystem.Installer.UpdatePlanning;

using System.Buffers;
using System.Collections.Concurrent;

namespace Sylania.DistributionSystem.Installer.Jobs.Update;

public sealed class ChunkStore
{
	private readonly ConcurrentDictionary<ulong, ArrayChunkData> _chunkCache = new();
	private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _completionSources = new();
	/// <summary>
	/// Starts as the number of times each hash appears across all slices, so a hash used by three
	/// chunk entries starts at 3.
	/// </summary>
	private readonly ConcurrentDictionary<ulong, int> _chunkReferenceCount;

	/// <summary>
	/// These are process-wide counters shared by every instance and updated with Interlocked.
	/// BuffersRentedSize sums the lengths the pool actually hands out, which can exceed the
	/// requested sizes.
	/// </summary>
	public static int BuffersRented = 0;
	public static int BuffersRentedSize = 0;

	public ChunkStore(List<FileUpdate> fileUpdates)
	{
		var hashCounts = fileUpdates
			.SelectMany(x => x.Slices)
			.SelectMany(x => x.Chunks)
			.Select(x => x.ChunkHash)
			.GroupBy(x => x)
			.ToDictionary(x => x.Key, x => x.Count());

		_chunkReferenceCount = new ConcurrentDictionary<ulong, int>(hashCounts);
	}

	public static byte[] GetChunkBuffer(int size)
	{
		byte[] toReturn = ArrayPool<byte>.Shared.Rent(size);
		Interlocked.Add(ref BuffersRentedSize, toReturn.Length);
		Interlocked.Increment(ref BuffersRented);
		return toReturn;
	}

	private static void ReturnChunkBuffer(byte[] rented)
	{
		ArrayPool<byte>.Shared.Return(rented);
		Interlocked.Decrement(ref BuffersRented);
		Interlocked.Add(ref BuffersRentedSize, -rented.Length);
	}

	/// <summary>
	/// A hash with no entry is added as 0, which already meets the removal condition, so it is
	/// removed at once and any chunk cached under it is freed.
	/// </summary>
	public void UpdateReferenceCount(ulong chunkHash)
	{
		// Decrement reference count and return if no longer needed
		if (_chunkReferenceCount.AddOrUpdate(chunkHash, 0, (key, oldValue) => oldValue - 1) <= 0)
		{
			_chunkReferenceCount.TryRemove(chunkHash, out _);
			if (_chunkCache.TryRemove(chunkHash, out var removedData))
			{
				ReturnChunkBuffer(removedData._memoryOwner);
			}
		}
	}

	public void Clear()
	{
		// Return all buffers to the pool on clear just in case
		foreach (var chunk in _chunkCache)
		{
			chunk.Value.Dispose();
			ReturnChunkBuffer(chunk.Value._memoryOwner);
			_chunkCache.Clear();
		}
	}

	/// <summary>
	/// Throws KeyNotFoundException when the hash was never added or has already been released.
	/// </summary>
	public ArrayChunkData GetChunk(ulong hash)
	{
		return _chunkCache[hash];
	}

	public void Add(ulong hash, ArrayChunkData chunkData)
	{
		// If the hash is already cached, the earlier entry is kept. Every pending key is then
		// parsed back into hashes, and each waiter whose whole set is now cached is completed.
		_chunkCache.TryAdd(hash, chunkData);

		// Notify tasks that are waiting for all chunks
		foreach (var kvp in _completionSources)
		{
			var requiredChunkHashes = kvp.Key
				.Split(',')
				.Select(ulong.Parse)
				.ToList();

			if (requiredChunkHashes.All(chunkId => _chunkCache.ContainsKey(chunkId)))
			{
				kvp.Value.TrySetResult(true);
			}
		}
	}

	/// <summary>
	/// Returns normally on cancellation as well as on completion, since TaskCanceledException is
	/// swallowed. The key is removed in finally, so a later waiter on the same set gets a fresh
	/// source.
	/// </summary>
	public async Task WaitForChunksAsync(List<ulong> requiredChunks, CancellationToken cancellationToken = default)
	{
		// Hashes are sorted so the same set gives the same key; two waiters on the same set share
		// that key and its completion source.
		var key = string.Join(",", requiredChunks.OrderBy(c => c));
		var tcs = _completionSources.GetOrAdd(key, _ => new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
		cancellationToken.Register(() =>
		{
			if (tcs.TrySetCanceled())
			{
				_completionSources.TryRemove(key, out _);
			}
		});

		// See if we indeed don't have all chunks
		if (requiredChunks.All(chunkId => _chunkCache.ContainsKey(chunkId)))
		{
			// This runs after the source is registered, so chunks added before registration still
			// complete the wait, because Add had no key to match them against.
			tcs.TrySetResult(true);
		}

		try
		{
			await tcs.Task.ConfigureAwait(false);
		}
		catch (TaskCanceledException)
		{
		}
		finally
		{
			_completionSources.TryRemove(key, out var _);
		}
	}
}
