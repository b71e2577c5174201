/*
 * Serializes a list of packable items in binary form: Pack writes the count as an Int32 followed
 * by each item, and Unpack reads them back in the same order. Equality compares the items position
 * by position.
 */
using System.Runtime.CompilerServices;

namespace ObmeLor.Core;

public class PackableList<T> : ObservableList<T>, IPackableList where T: BaseObject, IPackable, new()
{
    public void Pack(BinaryWriter writer)
    {
        writer.Write(Count);
        foreach (var item in this) 
            item.Pack(writer);
    }

    public void Unpack(BinaryReader reader)
    {
        // Items are appended to what the list already holds, so unpacking into a non-empty list
        // leaves both the old and the new items.
        var count = reader.ReadInt32();
        for (int i = 0; i < count; ++i)
        {
            var item = new T();
            item.Unpack(reader);
            Add(item);
        }
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    public override bool Equals(object? obj)
    {
        if (obj is not PackableList<T> list)
            return false;

        // Lists of different length are unequal before any element is compared.
        if (Count != list.Count)
            return false;

        for (int t = 0; t < Count; ++t)
        {
            var v1 = this[t];
            var v2 = list[t];

            if (v1 == null)
            {
                if (v2 != null)
                    return false;
            }
            else
            {
                if (!v1.Equals(v2))
                    return false;
            }
        }
        return true;
    }

}
