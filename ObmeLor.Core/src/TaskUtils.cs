/*
 * Polls a condition every frequency milliseconds on the thread pool until it turns false
 * (WaitWhile) or true (WaitUntil), racing it against a timeout; -1 never times out.
 */
namespace ObmeLor.Core;

public static class TaskUtils
{
    public static async Task WaitWhile(Func<bool> condition, int frequency = 25, int timeout = -1)
    {
        var waitTask = Task.Run(async () =>
        {
            while (condition()) await Task.Delay(frequency);
        });

        // If the delay finishes first, TimeoutException is thrown while the polling task keeps
        // running.
        if (waitTask != await Task.WhenAny(waitTask,
                Task.Delay(timeout)))
            throw new TimeoutException();
    }

    public static async Task WaitUntil(Func<bool> condition, int frequency = 25, int timeout = -1)
    {
        var waitTask = Task.Run(async () =>
        {
            while (!condition()) await Task.Delay(frequency);
        });

        if (waitTask != await Task.WhenAny(waitTask,
                Task.Delay(timeout)))
            throw new TimeoutException();
    }
}
