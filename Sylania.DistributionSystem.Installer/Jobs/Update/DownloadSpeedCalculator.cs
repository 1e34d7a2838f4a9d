/*
 * Turns a running byte count into a smoothed download speed. Report adds bytes from any thread.
 * Once a second, MonitorDownloadSpeed divides the bytes gathered since the last tick by the
 * elapsed time and keeps the last ten samples. Each tick pushes the current average to the
 * StatsReporter before adding the new sample, so the reported value lags by one tick. Stop ends
 * the loop at the next tick.
 */
using System.Diagnostics;

namespace Sylania.DistributionSystem.Installer.Jobs.Update;

public sealed class DownloadSpeedCalculator
{
	private readonly Queue<double> _speedHistory = new Queue<double>();
	private readonly int historySize;
	private readonly Stopwatch stopwatch = new Stopwatch();
	private long _totalBytesDownloaded;
	private readonly StatsReporter _statsReporter;
	private readonly PeriodicTimer _timer;
	private bool isRunning;

	public DownloadSpeedCalculator(StatsReporter statsReporter)
	{
		_statsReporter = statsReporter;
		_timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
		historySize = 10;
		// Started here, so the first sample also covers any time before monitoring began.
		stopwatch.Start();
	}

	public void Report(long bytes)
	{
		Interlocked.Add(ref _totalBytesDownloaded, bytes);
	}

	public void Stop()
	{
		isRunning = false;
	}

	public async Task MonitorDownloadSpeed(CancellationToken cancellationToken)
	{
		isRunning = true;
		while (await _timer.WaitForNextTickAsync(cancellationToken))
		{
			if (!isRunning)
			{
				break;
			}
			var elapsedSeconds = stopwatch.Elapsed.TotalSeconds;
			stopwatch.Restart();
			_statsReporter.ReportDownloadSpeed(GetAverageSpeed());

			if (elapsedSeconds <= 0)
			{
				continue;
			}

			var bytesDownloaded = Interlocked.Read(ref _totalBytesDownloaded);
			// For example, 4,000,000 bytes over 1.0 second gives a sample of 4,000,000 bytes per
			// second.
			var bytesPerSecond = bytesDownloaded / elapsedSeconds;
			if (_speedHistory.Count >= historySize)
			{
				_speedHistory.TryDequeue(out _);
			}
			_speedHistory.Enqueue(bytesPerSecond);
			// Only the bytes read above are taken off, so bytes reported since count in the next sample.
			Interlocked.Add(ref _totalBytesDownloaded, -bytesDownloaded);
		}
	}

	public double GetAverageSpeed()
	{
		if (!_speedHistory.Any())
		{
			return 0;
		}

		var sum = 0.0;
		var count = 0;

		foreach (var speed in _speedHistory)
		{
			sum += speed;
			count++;
		}

		return sum / count;
	}
}
