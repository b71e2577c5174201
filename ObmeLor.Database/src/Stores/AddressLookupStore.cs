/*
 * A Store for AddressLookup entities whose Init defers wholly to the base Store, plus static
 * fields shared by all instances.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace ObmeLor.Database.Stores;

public class AddressLookupStore : Store<AddressLookup>
{
    public override void Init()
    {
        base.Init();
    }

    private static List<AddressLookup> _cache = new();
    private static IQueryProviderFactory? _queryProviderFactory = null;
}
