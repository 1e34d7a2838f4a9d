/*
 * Runs a set of concurrent decompressor workers. Each worker pulls download responses from one
 * channel, splits each response stream into chunks stored in the shared chunk store, and writes
 * that response's list of ulong ids to the next channel. Once the workers stop, the output channel
 * is completed even if a worker failed, so downstream readers can finish.
 */
using Sylania.DistributionSystem.Core.Extensions;
using Sylania.DistributionSystem.Installer.Jobs.Update.DTOs;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Threading.Channels;

namespace Sylania.DistributionSystem.Installer.Jobs.Update.Stages;

public sealed class CompressionManager(ILogger<CompressionManager> logger)
{
	private readonly ILogger<CompressionManager> _logger = logger;

	public async Task StartAsync(ChannelReader<RequestData> channelReader, ChannelWriter<List<ulong>> channelWriter,
		StatsReporter statsReporter, DownloadSpeedCalculator downloadSpeedCalculator, ChunkStore chunkStore,
		int decompressorCount,
		CancellationToken cancellationToken = default)
	{
		var startTime = Stopwatch.GetTimestamp();

		try
		{
			// All workers read the same channel, so each response goes to only one of them.
			var decompressors = Enumerable.Range(0, decompressorCount)
				.Select(_ => StartDecompressor(channelReader, channelWriter, statsReporter, downloadSpeedCalculator,
					chunkStore, cancellationToken)).ToArray();

			await TaskExt.WhenAllOrFaulted(decompressors);
		}
		finally
		{
			// Notify downstream that we can no longer receive
			channelWriter.Complete();
		}

		// Reached only when the workers did not throw, so failed or cancelled runs report no time.
		var executionTime = Stopwatch.GetElapsedTime(startTime);
		statsReporter.ReportCompletionTime("Decompressor", executionTime);
		_logger.LogDebug("Decompressor Finished in {Time:c}", executionTime);
	}

	private async Task StartDecompressor(ChannelReader<RequestData> channelReader,
		ChannelWriter<List<ulong>> channelWriter, StatsReporter statsReporter,
		DownloadSpeedCalculator downloadSpeedCalculator, ChunkStore chunkStore,
		CancellationToken cancellationToken = default)
	{
		// Each worker builds its own progress tracker from the shared reporter and speed
		// calculator.
		var itemProgress = statsReporter.GetDownloadProgressTracker(downloadSpeedCalculator);

		await foreach (var item in channelReader.ReadAllAsync(cancellationToken))
		{
			// The stream is disposed at the end of each loop pass, before the next response is
			// read.
			await using var downloadContent = await item.ResponseMessage.Content.ReadAsStreamAsync(cancellationToken);

			var itemIds = new ChunkProcessor(_logger).ReadAndPartitionIntoChunksStream(downloadContent,
				item.ChunkRanges,
				chunkStore, itemProgress);

			// If the downstream channel is bounded and full, this waits.
			await channelWriter.WriteAsync(itemIds, cancellationToken);
		}
	}
}
