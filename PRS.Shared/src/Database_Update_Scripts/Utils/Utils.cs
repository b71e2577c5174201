using System;
using System.Linq;

namespace PRS.Shared.Database_Update_Scripts.Utils;

public static class Utils
{
    /// <summary>
    /// Hands the items to <paramref name="action"/> in chunks of <paramref name="chunkSize"/>,
    /// reporting the percentage done to <paramref name="convert"/> after each chunk.
    /// </summary>
    public static void ProcessInChunks<T>(T[] items, Action<T[]> action, int chunkSize = 1000, Action<double>? convert = null)
    {
        for (var start = 0; start < items.Length; start += chunkSize)
        {
            action(items.Skip(start).Take(chunkSize).ToArray());
            convert?.Invoke(Math.Min(start + chunkSize, items.Length) * 100.0 / items.Length);
        }
    }
}
