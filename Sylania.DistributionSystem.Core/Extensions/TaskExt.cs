namespace Sylania.DistributionSystem.Core.Extensions;

public static class TaskExt
{
    /// <summary>
    /// Completes when every task has completed, and faults as soon as any one of them faults.
    /// </summary>
    public static async Task WhenAllOrFaulted(this Task[] tasks)
    {
        var pending = tasks.ToList();
        while (pending.Count > 0)
        {
            var completed = await Task.WhenAny(pending);
            await completed;
            pending.Remove(completed);
        }
    }
}
