/*
 * Fire-and-forget helper. Forget awaits the task on the thread pool and swallows any exception, so
 * a failed device send never reaches the caller.
 */
namespace LanvaRen.Avalonia.Utils;

public static class TaskExtensions
{
    public static void Forget(this Task task)
    {
        Task.Run(async () =>
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch
            {
                // Ignored, better device missing LED than crashed
            }
        });
    }
}
