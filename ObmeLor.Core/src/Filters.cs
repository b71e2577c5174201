/*
 * Collects separate filters and merges them into one tree under an AND or an OR root; null filters
 * passed to Add or AddRange are skipped.
 */
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core;

public class Filters<T>
{
    readonly List<Filter<T>> filters = new List<Filter<T>>();

    public Filters()
    {
    }

    /// <summary>
    /// The getter returns a copy, so changes to that array do not reach the list; the setter
    /// replaces the whole list.
    /// </summary>
    public Filter<T>[] Items
    {
        get {
            return filters.ToArray();
        }
        set {
            filters.Clear();
            filters.AddRange(value);
        }
    }

    public Filters<T> Add(Filter<T> filter)
    {
        if (filter != null)
        {
            filters.Add(filter);
        }

        return this;
    }

    public Filters<T> AddRange(IEnumerable<Filter<T>> criteria)
    {
        foreach (Filter<T> f in criteria)
        {
            Add(f);
        }

        return this;
    }

    public Filters<T> Remove(string column)
    {
        return this;
    }

    public Filters<T> Clear()
    {
        filters.Clear();
        return this;
    }

    /// <summary>
    /// Empty input gives null, and a single filter is returned as is. Otherwise an All node becomes
    /// the root and every filter is added to its Ands unchanged, so the tree reads All and f1 and
    /// f2.
    /// </summary>
    public Filter<T> Combine()
    {
        if (filters.Count == 0)
        {
            return null;
        }

        if (filters.Count == 1)
        {
            return filters[0];
        }

        Filter<T> result = new Filter<T>().All();

        foreach (Filter<T> f in filters)
        {
            if (f != null)
            {
                if (result == null)
                {
                    result = f;
                }
                else
                {
                    result.Ands.Add(f);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Empty input gives a None filter rather than null, and a single filter is returned as is.
    /// Otherwise a None root gets each filter in its Ors.
    /// </summary>
    public Filter<T> CombineOr()
    {
        if (filters.Count == 0)
        {
            return new Filter<T>().None();
        }
        
        if (filters.Count == 1)
        {
            return filters[0];
        }

        Filter<T> result = new Filter<T>().None();

        foreach (Filter<T> f in filters)
        {
            if (f != null)
            {
                if (result == null)
                {
                    result = f;
                }
                else
                {
                    result.Ors.Add(f);
                }
            }
        }

        return result;
    }

    public static Filter<T> Combine(params Filter<T>[] filters)
    {
        return new Filters<T>().AddRange(filters).Combine();
    }
}
