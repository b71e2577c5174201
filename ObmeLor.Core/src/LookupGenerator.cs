/*
 * Builds two lookup sets from types. One holds persistent entity classes, sorted by the last
 * segment of their entity name. The other holds a fixed list of six primitive types.
 */
using System;
using System.Linq;

namespace ObmeLor.Core;

public class PropertyClassLookups : LookupGenerator<object>
{
    public PropertyClassLookups(object[] items) : base(items)
    {
        // Only Entity subclasses implementing IPersistent are added. Each is passed with its full
        // entity name and its last dotted segment, so "A.B.Customer" also yields "Customer".
        foreach (var type in CoreUtils.Entities.Where(x => x.IsSubclassOf(typeof(Entity)) && x.GetInterfaces().Contains(typeof(IPersistent))).OrderBy(x => x.EntityName().Split('.').Last()).ToArray())
        {
            AddValue(type.EntityName(), type.EntityName().Split('.').Last(), Array.Empty<object>());
        }
    }
}

internal class PropertyTypeLookups : LookupGenerator<object>
{
    public PropertyTypeLookups(object[] items) : base(items)
    {
        // The second value is the CLR short name, such as "Int32" for int.
        AddValue(typeof(string).EntityName(), typeof(string).Name, Array.Empty<object>());
        AddValue(typeof(int).EntityName(), typeof(int).Name, Array.Empty<object>());
        AddValue(typeof(bool).EntityName(), typeof(bool).Name, Array.Empty<object>());
        AddValue(typeof(DateTime).EntityName(), typeof(DateTime).Name, Array.Empty<object>());
        AddValue(typeof(TimeSpan).EntityName(), typeof(TimeSpan).Name, Array.Empty<object>());
        AddValue(typeof(double).EntityName(), typeof(double).Name, Array.Empty<object>());

    }
}
