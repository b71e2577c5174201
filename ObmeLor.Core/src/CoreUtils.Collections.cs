namespace ObmeLor.Core;

public static partial class CoreUtils
{
    #region Collections

    /// <summary>
    /// Whether the items hold the value; null items hold nothing.
    /// </summary>
    public static bool Contains<T>(IEnumerable<T>? items, T value) => items?.Contains(value) == true;

    public static TResult[] ToArray<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector) => items.Select(selector).ToArray();

    public static List<TResult> ToList<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector) => items.Select(selector).ToList();

    /// <summary>
    /// The lists joined in order into one new array.
    /// </summary>
    public static T[] Concatenate<T>(params IList<T>[] lists) => lists.SelectMany(x => x).ToArray();

    /// <summary>
    /// A new array of the items followed by the extra ones.
    /// </summary>
    public static T[] Concatenate<T>(this T[] items, params T[] extra) => [.. items, .. extra];

    public static T[] Concatenate<T>(this T[][] arrays) => arrays.SelectMany(x => x).ToArray();

    /// <summary>
    /// Sorts the list in place by the key, keeping the order of equal keys.
    /// </summary>
    public static void SortBy<T, TKey>(this IList<T> list, Func<T, TKey> key)
    {
        var sorted = list.OrderBy(key).ToArray();
        for (var i = 0; i < sorted.Length; i++)
            list[i] = sorted[i];
    }

    public static Comparison<T> OrderBy<T, TKey>(Func<T, TKey> key) => (a, b) => Comparer<TKey>.Default.Compare(key(a), key(b));

    /// <summary>
    /// Breaks the ties of the comparison with a second key.
    /// </summary>
    public static Comparison<T> ThenBy<T, TKey>(Comparison<T> comparison, Func<T, TKey> key) =>
        (a, b) => comparison(a, b) is var result and not 0 ? result : Comparer<TKey>.Default.Compare(key(a), key(b));

    /// <summary>
    /// From, then each next value while it stays below to (or reaches it, when inclusive).
    /// </summary>
    public static T[] Range<T>(T from, T to, Func<T, T> next, bool inclusive = true) where T : IComparable<T>
    {
        var result = new List<T>();
        for (var value = from; value.CompareTo(to) < 0 || (inclusive && value.CompareTo(to) == 0); value = next(value))
            result.Add(value);
        return result.ToArray();
    }

    public static IEnumerable<T> NotNull<T>(this IEnumerable<T?> items) where T : class => items.OfType<T>();

    public static IEnumerable<T> NotNull<T>(this IEnumerable<T?> items) where T : struct => items.Where(x => x.HasValue).Select(x => x!.Value);

    public static IEnumerable<TResult> NotNull<T, TResult>(this IEnumerable<T> items, Func<T, TResult?> selector) where TResult : class =>
        items.Select(selector).OfType<TResult>();

    public static IList<T> AsIList<T>(this IEnumerable<T> items) => items as IList<T> ?? items.ToList();

    public static T[] AsArray<T>(this IEnumerable<T> items) => items as T[] ?? items.ToArray();

    public static List<T> AsList<T>(this IEnumerable<T> items) => items as List<T> ?? items.ToList();

    /// <summary>
    /// A list of the one item; C# picks this form for a string, so a string stays whole.
    /// </summary>
    public static List<T> AsList<T>(this T item) => [item];

    public static Queue<T> ToQueue<T>(this IEnumerable<T> items) => new(items);

    /// <summary>
    /// Takes up to count items off the queue, fewer when it runs out.
    /// </summary>
    public static List<T> Dequeue<T>(this Queue<T> queue, int count)
    {
        var items = new List<T>();
        while (items.Count < count && queue.TryDequeue(out var item))
            items.Add(item);
        return items;
    }

    public static bool IsNullOrEmpty<T>(this IEnumerable<T>? items) => items == null || !items.Any();

    public static T[] One<T>(this T item) => [item];

    public static T[] InArray<T>(this T item) => [item];

    /// <summary>
    /// Each item with its position as the key, so foreach (var (i, item) in items.WithIndex()).
    /// </summary>
    public static IEnumerable<KeyValuePair<int, T>> WithIndex<T>(this IEnumerable<T> items) =>
        items.Select((x, i) => new KeyValuePair<int, T>(i, x));

    public static Dictionary<TKey, List<T>> GroupByDictionary<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key) where TKey : notnull =>
        GroupByDictionary(items, key, x => x);

    /// <summary>
    /// The values of the items grouped by key, in the order met; only keys with items appear.
    /// </summary>
    public static Dictionary<TKey, List<TValue>> GroupByDictionary<T, TKey, TValue>(this IEnumerable<T> items, Func<T, TKey> key, Func<T, TValue> value)
        where TKey : notnull
    {
        var result = new Dictionary<TKey, List<TValue>>();
        foreach (var item in items)
            result.GetValueOrAdd(key(item)).Add(value(item));
        return result;
    }

    /// <summary>
    /// The value under the key, first adding a new one if the key is missing.
    /// </summary>
    public static TValue GetValueOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : new()
    {
        if (!dictionary.TryGetValue(key, out var value))
            dictionary[key] = value = new TValue();
        return value;
    }

    /// <summary>
    /// Adds or replaces each pair in the dictionary and returns the dictionary.
    /// </summary>
    public static TDictionary AddRange<TDictionary, TKey, TValue>(this TDictionary dictionary, IEnumerable<KeyValuePair<TKey, TValue>> pairs)
        where TDictionary : IDictionary<TKey, TValue>
    {
        foreach (var (key, value) in pairs)
            dictionary[key] = value;
        return dictionary;
    }

    public static void ForEachExtended<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
            action(item);
    }

    /// <summary>
    /// Waits for every task that is not null.
    /// </summary>
    public static void WaitAllNotNull(params Task?[] tasks) => Task.WaitAll(tasks.OfType<Task>().ToArray());

    #endregion

    #region Numbers and dates

    public static bool IsEffectivelyEqual(this double value, double other, double tolerance = TOLERANCE) => Math.Abs(value - other) < tolerance;

    public static bool IsEffectivelyGreaterThan(this double value, double other, double tolerance = TOLERANCE) => value - other >= tolerance;

    public static bool IsEffectivelyLessThan(this double value, double other, double tolerance = TOLERANCE) => other - value >= tolerance;

    /// <summary>
    /// An unset date is DateTime.MinValue. DateTimeExtensions gives this and StartOfWeek as
    /// extension methods.
    /// </summary>
    public static bool IsEmpty(DateTime date) => date == DateTime.MinValue;

    public static DateTime StartOfWeek(DateTime date, DayOfWeek firstDay) =>
        date.Date.AddDays(-(((int)date.DayOfWeek - (int)firstDay + 7) % 7));

    #endregion
}
