/*
 * Bounds concurrency with a using block. BeginScope awaits a semaphore slot, honouring
 * cancellation, and only then returns a scope whose Dispose releases that slot. A cancelled wait
 * throws before any scope exists, so there is nothing to release.
 */
namespace Sylania.DistributionSystem.Core.Utilities;

/// <summary>
/// Holds one slot of a semaphore until disposed.
/// </summary>
public sealed class ThrottleScope : IDisposable
{
    private readonly SemaphoreSlim _semaphore;

    private ThrottleScope(SemaphoreSlim semaphore)
    {
        _semaphore = semaphore;
    }

    public static async Task<IDisposable> BeginScope(SemaphoreSlim semaphore, CancellationToken cancellationToken)
    {
        await semaphore.WaitAsync(cancellationToken);
        return new ThrottleScope(semaphore);
    }

    public void Dispose()
    {
        _semaphore.Release();
    }
}
