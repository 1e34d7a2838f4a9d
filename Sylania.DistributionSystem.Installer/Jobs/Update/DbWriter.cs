/*
 * Runs database writes for one package one at a time on a single consumer loop. Callers queue
 * delegates with QueueWriteAsync, and StartAsync runs each one against its own newly created
 * context, disposed afterwards. Stop completes the channel, so the loop ends once the queued work
 * is drained.
 */
using Microsoft.EntityFrameworkCore;

using System.Threading.Channels;

namespace Sylania.DistributionSystem.Installer.Jobs.Update;

public sealed class DbWriter
{
	private readonly Channel<Func<PackageDbContext, CancellationToken, Task>> _actions;

	private readonly IPackageDbContextFactoryBuilder _packageDbContextFactoryBuilder;
	private readonly string _packageId;

	public DbWriter(IPackageDbContextFactoryBuilder packageDbContextFactoryBuilder, string packageId)
	{
		_packageDbContextFactoryBuilder = packageDbContextFactoryBuilder;
		_packageId = packageId;
		// Capacity is 10 with the default wait mode, so QueueWriteAsync waits while ten writes are
		// pending.
		_actions = Channel.CreateBounded<Func<PackageDbContext, CancellationToken, Task>>(10);
	}

	public async Task QueueWriteAsync(Func<PackageDbContext, CancellationToken, Task> action)
	{
		await _actions.Writer.WriteAsync(action);
	}

	public async Task StartAsync(CancellationToken cancellationToken = default)
	{
		try
		{
			await using var packageDbContextFactory = _packageDbContextFactoryBuilder.CreateDbContextFactory(_packageId);

			await foreach (var action in _actions.Reader.ReadAllAsync(cancellationToken))
			{
				try
				{
					// A failing action is logged and skipped, and the loop goes on to the next
					// one.
					await using var dbContext = packageDbContextFactory.CreateDbContext();
					await action(dbContext, cancellationToken);
				}
				catch (Exception ex)
				{
					Serilog.Log.Error(ex, "An error occured writing to the database");
				}
			}
		}
		catch (Exception ex)
		{
			Serilog.Log.Error(ex, "An error occured opening a local sqlite connection");
		}
	}

	public void Stop()
	{
		_actions.Writer.Complete();
	}
}
