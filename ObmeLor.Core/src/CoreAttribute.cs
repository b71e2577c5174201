/*
 * A named string value with a sequence number. It raises a change event when any of its three
 * properties actually changes, and it can write itself to and read itself from a binary stream.
 */
using System;
using System.IO;

namespace ObmeLor.Core;

[Caption("Attributes")]
public class CoreAttribute : BaseObject, ISequenceable, IPackable
{
    private string _name = "";
    public string Name
    {
        get
        {
            return _name;
        }
        set
        {
            CoreAttribute item = this;
            // The comparison is ordinal, so a change only in letter case still counts as a change.
            // An equal value returns early and no event fires.
            if (string.Equals(_name, value, StringComparison.Ordinal))
                return;
            object before = item.Name;
            _name = value;
            object after = item.Name;
            item.OnPropertyChanged("Name", before, after);
        }
    }

    private string _value = "";
    public string Value
    {
        get
        {
            return _value;
        }
        set
        {
            CoreAttribute item = this;
            if (string.Equals(_value, value, StringComparison.Ordinal))
                return;
            object before = item.Value;
            _value = value;
            object after = item.Value;
            item.OnPropertyChanged("Value", before, after);
        }
    }

    private long _sequence;
    [NullEditor]
    public long Sequence
    {
        get
        {
            return _sequence;
        }
        set
        {
            CoreAttribute item = this;
            if (_sequence == value)
                return;
            object before = item.Sequence;
            _sequence = value;
            object after = item.Sequence;
            item.OnPropertyChanged("Sequence", before, after);
        }
    }

    public void Pack(BinaryWriter writer)
    {
        // Fields are written as an Int64 sequence, then Name, then Value, and Unpack must read
        // them in exactly this order. BinaryWriter throws on a null string, so Name and Value must
        // be non-null here.
        writer.Write(Sequence);
        writer.Write(Name);
        writer.Write(Value);
    }

    public void Unpack(BinaryReader reader)
    {
        // Reading goes through the setters, so each property whose value differs from the current
        // one raises its change event.
        Sequence = reader.ReadInt64();
        Name = reader.ReadString();
        Value = reader.ReadString();
    }
}
