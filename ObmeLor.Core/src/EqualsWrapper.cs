using System.Collections;

namespace ObmeLor.Core;

/// <summary>
/// Stands for the set that holds just the one value: it enumerates that value alone, so it can be
/// passed where a list of values is taken.
/// </summary>
public class EqualsWrapper<T>(T value) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator()
    {
        yield return value;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
