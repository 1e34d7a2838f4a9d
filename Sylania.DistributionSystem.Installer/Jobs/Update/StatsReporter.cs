/*
 * Gathers update progress counters that other jobs advance from many threads, and Report copies
 * them into a ProgressSnapshot. SetPlan sets the totals. The download progress tracker,
 * ReportBytesWritten and ReportFileCompleted advance the current values, while
 * DownloadSpeedCalculator supplies the speed.
 */
using Sylania.DistributionSystem.Installer.UpdatePlanning;

using System.Collections.Concurrent;

namespace Sylania.DistributionSystem.Installer.Jobs.Update;

public sealed class StatsReporter
{
	private long _currentBytesDownloaded = 0;
	private long _currentBytesWritten = 0;
	private double _currentDownloadSpeed = 0;
	private double _maximumDownloadSpeed = 0;
	private long _currentFilesWritten = 0;
	private long _totalBytesToDownload = 0;
	private long _totalBytesToWrite = 0;
	private long _totalFilesToWrite = 0;

	public void SetPlan(UpdatePlan plan)
	{
		_totalBytesToDownload = plan.BytesToDownload;
		_totalBytesToWrite = plan.BytesToWrite;
		// Removals count as well as updates, so a plan with 4 updates and 2 deletions expects 6
		// files.
		_totalFilesToWrite = plan.UpdateFiles.Count + plan.RemoveFiles.Count;
	}

	public void ReportFileCompleted()
	{
		Interlocked.Increment(ref _currentFilesWritten);
	}

	private readonly ConcurrentDictionary<string, TimeSpan> _executionTimes = [];

	public void ReportCompletionTime(string service, TimeSpan execTime)
	{
		// TryAdd keeps the first time reported for a service, and later reports under the same
		// name are dropped.
		_executionTimes.TryAdd(service, execTime);
	}

	public void ReportDownloadSpeed(double speed)
	{
		_currentDownloadSpeed = speed;
		// Keeps the highest speed seen across all calls, which MaximumDownloadSpeed exposes.
		_maximumDownloadSpeed = Math.Max(_maximumDownloadSpeed, speed);
	}

	public void ReportBytesWritten(ulong bytesCount)
	{
		Interlocked.Add(ref _currentBytesWritten, (long)bytesCount);
	}

	public Dictionary<string, TimeSpan> GetCompletionTimes()
	{
		return _executionTimes.ToDictionary();
	}

	public ProgressSnapshot Report()
	{
		return new ProgressSnapshot
		{
			CurrentBytesDownloaded = _currentBytesDownloaded,
			TotalBytesToDownload = _totalBytesToDownload,
			AverageDownloadSpeed = _currentDownloadSpeed,
			CurrentBytesWritten = _currentBytesWritten,
			TotalBytesToWrite = _totalBytesToWrite,
			CurrentFilesWritten = _currentFilesWritten,
			TotalFilesToWrite = _totalFilesToWrite,
		};
	}

	public double MaximumDownloadSpeed => _maximumDownloadSpeed;

	public IProgress<int> GetDownloadProgressTracker(DownloadSpeedCalculator? speedCalculator)
	{
		// Progress<T> runs the callback through the synchronization context captured when it is
		// created, or on the thread pool if there is none. The counters are therefore updated
		// after Report returns rather than inside it.
		return new Progress<int>(p =>
		{
			speedCalculator?.Report(p);
			Interlocked.Add(ref _currentBytesDownloaded, p);
		});
	}
}
