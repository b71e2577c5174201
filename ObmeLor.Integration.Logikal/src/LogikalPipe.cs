/*
 * Builds a pipe name per session. For example, session 1 gives $logikal_1.
 */
using System.Diagnostics;

namespace ObmeLor.Integration.Logikal;

public static class LogikalPipe
{
    private const string Prefix = "$logikal";

    public static string Name()
    {
        return $"{Prefix}_{Process.GetCurrentProcess().SessionId}";
    }
}
