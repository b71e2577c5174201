/*
 * Collects each entity given to a post run, together with the export it produced or a failure
 * note. Each add also marks the entity itself as posted or failed. Side fragments are grouped by
 * their runtime type so callers can read them back per type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;

using ObmeLor.Core;
using ObmeLor.Scripting;

namespace ObmeLor.Poster.Timberline;

public class TimberlinePostResult<TExport, TPostable> : IPostResult<TPostable>
    where TPostable : IPostable
    where TExport : class
{
    /// <summary>
    /// Item2 is null for failures, so a row here never carries an export without also succeeding.
    /// </summary>
    private List<Tuple<TPostable, TExport?>> items = new();

    private Dictionary<Type, List<IPostableFragment<TPostable>>> fragments = new();

    /// <summary>
    /// Exports filters on the entity's current PostedStatus, not on how it was added, so the answer
    /// can change if the status changes after the add.
    /// </summary>
    public IEnumerable<TExport> Exports => items.Where(x => x.Item1.PostedStatus == PostedStatus.Success)
        .NotNull(x => x.Item2);

    public IEnumerable<TPostable> PostedEntities => items.Select(x => x.Item1);

    public IEnumerable<Tuple<TPostable, TExport?>> Items => items;

    public IEnumerable<KeyValuePair<Type, IEnumerable<IPostableFragment<TPostable>>>> Fragments 
        => fragments.Select(x => new KeyValuePair<Type, IEnumerable<IPostableFragment<TPostable>>>(x.Key, x.Value));

    /// <summary>
    /// The entity is marked posted before it is recorded.
    /// </summary>
    public void AddSuccess(TPostable post, TExport export)
    {
        post.Post();
        items.Add(new Tuple<TPostable, TExport?>(post, export));
    }

    /// <summary>
    /// A failed row stores the default export, which Exports then leaves out.
    /// </summary>
    public void AddFailed(TPostable post, string note)
    {
        post.FailPost(note);
        items.Add(new Tuple<TPostable, TExport?>(post, default));
    }

    public void AddFragment(IPostableFragment<TPostable> fragment)
    {
        // Keys use the concrete runtime type, not the interface, so two fragment classes that
        // share a base still land in separate lists.
        if (!fragments.TryGetValue(fragment.GetType(), out var list))
        {
            list = new List<IPostableFragment<TPostable>>();
            fragments[fragment.GetType()] = list;
        }
        list.Add(fragment);
    }
}
