/*
 * Keeps a process-wide list of registered module names with duplicates ignored; All returns a
 * copy.
 */
namespace ObmeLor.Core;

public static class Modules
{
    private static readonly List<string> _modules = new();

    public static string[] All => _modules.ToArray();

    public static void Register(string module)
    {
        if (!_modules.Contains(module))
        {
            _modules.Add(module);
        }
    }
}
