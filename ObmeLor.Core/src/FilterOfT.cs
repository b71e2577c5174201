/*
 * Builds, serializes and renders a tree of query conditions over entity type T. Each node holds a
 * property name, an operator, a value and an IsNot flag, plus two child lists: Ands are joined to
 * the node by AND and Ors by OR. The fluent And and Or methods attach a child with Parent set, and
 * the operator methods fill that child and hand back the parent, so a chain continues on the same
 * level. SerializeBinary and DeserializeBinary write and read the tree depth first, using a tag
 * byte before each value. FilterSerialization adds a presence flag so that a null filter can also
 * be stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ObmeLor.Core;

public class Filter<T> : IFilter, ISerializeBinary
{
    private string _property;
    /// <summary>
    /// Cached schema lookup for the current property name; the Property setter clears it so the
    /// next read resolves the new name.
    /// </summary>
    private IProperty _propertyDefinition;

    /// <summary>
    /// Falls back to object when no property definition is available, so DeserializeBinary still
    /// has a target type for converting the value.
    /// </summary>
    public System.Type Type => PropertyDefinition?.PropertyType ?? typeof(object);

    public string Property
    {
        get => _property;
        set
        {
            _property = value;
            _propertyDefinition = null;
        }
    }

    public IProperty PropertyDefinition
    {
        get
        {
            if (CoreUtils.IsNullOrWhiteSpace(Property))
            {
                return null;
            }

            if (_propertyDefinition == null)
            {
                // Resolved lazily on first read and kept until Property changes; a blank name
                // returns null without touching the schema.
                _propertyDefinition = DatabaseSchema.PropertyStrict(typeof(T), Property);
            }

            return _propertyDefinition;
        }
        set
        {
            _propertyDefinition = value;
            if (value is not null)
            {
                Property = value.Name;
            }
        }
    }

    /// <summary>
    /// Set by the And and Or methods that attach a child; it is null on a root, which makes the
    /// operator methods return the node itself.
    /// </summary>
    public Filter<T> Parent { get; set; }

    public List<Filter<T>> Ands
    {
        get;
        private set;
    }


    public List<Filter<T>> Ors
    {
        get;
        private set;
    }

    public Operator Operator
    {
        get;
        set;
    }

    public object Value
    {
        get; set;
    }

    public bool IsNot
    {
        get;
        set;
    }

    IEnumerable<IFilter> IFilter.Ands => Ands;

    IEnumerable<IFilter> IFilter.Ors => Ors;

    /// <summary>
    /// Builds one OR group with a Contains test of the trimmed terms for each expression and adds
    /// it as a single And child; null or empty terms, or no expressions, leave the filter
    /// unchanged.
    /// </summary>
    public Filter<T> TextSearch(string terms, params Expression<Func<T, string>>[] expressions)
    {
        if (string.IsNullOrEmpty(terms))
            return this;

        Filter<T> or = null;
        foreach (Expression<Func<T, string>> e in expressions)
        {
            // The first expression starts the group through Where and each later one is attached
            // to it through Or, so terms ' x ' over a and b give a contains 'x' or b contains 'x'.
            if (or == null)
                or = Where(e).Contains(terms.Trim());
            else
                or = or.Or(e).Contains(terms.Trim());
        }
        if (or != null)
            Ands.Add(or);
        return this;
    }

    /// <summary>
    /// Every other constructor chains to this one, so both child lists always exist and Property
    /// starts empty rather than null.
    /// </summary>
    public Filter()
    {
        Ands = new List<Filter<T>>();
        Ors = new List<Filter<T>>();
        _property = "";
    }

    /// <summary>
    /// Copies the column's resolved definition as well, so PropertyDefinition needs no schema
    /// lookup later.
    /// </summary>
    private Filter(Column<T> column) : this()
    {
        _property = column.Property;
        _propertyDefinition = column.PropertyDefinition;
    }

    [Obsolete("Replaced with Filter<T>.Where")]
    public Filter(Expression<Func<T, object>> expression) : this()
    {
        _property = CoreUtils.GetFullPropertyName(expression);
    }

    /// <summary>
    /// Each Where overload creates a root node with no Parent and wraps it in a FilterBuilder,
    /// which is used to pick the operator.
    /// </summary>
    public static FilterBuilder<T, TProp> Where<TProp>(Expression<Func<T, TProp>> expression)
    {
        return new FilterBuilder<T, TProp>(new Filter<T>(CoreUtils.GetFullPropertyName(expression)));
    }

    public static FilterBuilder<T, TProp> Where<TProp>(Column<T> column)
    {
        return new FilterBuilder<T, TProp>(new Filter<T>(column));
    }

    public static FilterBuilder<T, TProp> Where<TProp>(IProperty property)
    {
        return new FilterBuilder<T, TProp>(new Filter<T>(property));
    }

    public static FilterBuilder<T, TProp> Where<TProp>(string property)
    {
        return new FilterBuilder<T, TProp>(new Filter<T>(property));
    }

    private Filter(IProperty property) : this()
    {
        _property = property.Name;
        _propertyDefinition = property;
    }

    public Filter(string property) : this()
    {
        _property = property;
    }

    /// <summary>
    /// Adds a new child to Ands with Parent set to this node and returns a builder for that child.
    /// </summary>
    public FilterBuilder<T, TProp> And<TProp>(Expression<Func<T, TProp>> expression)
    {
        Filter<T> filter = new Filter<T>(CoreUtils.GetFullPropertyName(expression))
        {
            Parent = this
        };
        Ands.Add(filter);
        return new FilterBuilder<T, TProp>(filter);
    }

    public FilterBuilder<T, TProp> And<TProp>(Column<T> column)
    {
        Filter<T> filter = new Filter<T>(column)
        {
            Parent = this
        };
        Ands.Add(filter);
        return new FilterBuilder<T, TProp>(filter);
    }

    IFilter IFilter.And<T1>(Expression<Func<T1, object>> expression)
    {
        return And(CoreUtils.GetFullPropertyName(expression));
    }

    /// <summary>
    /// Only a Filter&lt;T&gt; with the same T can join; any other IFilter implementation throws.
    /// </summary>
    private Filter<T> And(IFilter filter)
    {
        if (filter is Filter<T> tFilter)
        {
            return And(tFilter);
        }

        throw new Exception($"Cannot add filter of type {filter.GetType()} to Filter<{typeof(T)}>");
    }

    IFilter IFilter.And(IFilter filter)
    {
        return And(filter);
    }

    /// <summary>
    /// Unlike the public And(Filter&lt;T&gt;), which returns this node, the string form returns the
    /// new child so the caller can set its operator.
    /// </summary>
    IFilter IFilter.And(string property)
    {
        return And(property);
    }

    /// <summary>
    /// Returns this node rather than the child, so further conditions chain at the same level; any
    /// Parent the child already had is overwritten.
    /// </summary>
    public Filter<T> And(Filter<T> filter)
    {
        filter.Parent = this;
        Ands.Add(filter);
        return this;
    }

    private Filter<T> And(string property)
    {
        Filter<T> filter = new Filter<T>(property)
        {
            Parent = this
        };
        Ands.Add(filter);
        return filter;
    }
    

    public FilterBuilder<T, TProp> And<TProp>(string property)
    {
        Filter<T> filter = new Filter<T>(property)
        {
            Parent = this
        };
        Ands.Add(filter);
        return new FilterBuilder<T, TProp>(filter);
    }

    /// <summary>
    /// Folds the arguments into the first non-null filter by appending the rest to its Ands. That
    /// first filter is changed in place and the others get no Parent. All-null or empty input
    /// returns null. For (null, a, b), the result is a, with b added to a.Ands.
    /// </summary>
    public static Filter<T> And(params Filter<T>[] filters)
    {
        Filter<T> result = null;
        foreach (var filter in filters)
        {
            if (filter is not null)
            {
                if (result == null)
                    result = filter;
                else
                    result.Ands.Add(filter);
            }
        }

        return result;
    }

    IFilter IFilter.Or<T1>(Expression<Func<T1, object>> expression)
    {
        return Or(CoreUtils.GetFullPropertyName(expression));
    }

    IFilter IFilter.Or(IFilter filter)
    {
        return Or(filter);
    }

    /// <summary>
    /// Follows the same type rule as And(IFilter): a filter over another T throws.
    /// </summary>
    public Filter<T> Or(IFilter filter)
    {
        if (filter is Filter<T> tFilter)
        {
            return Or(tFilter);
        }

        throw new Exception($"Cannot add filter of type {filter.GetType()} to Filter<{typeof(T)}>");
    }

    public Filter<T> Or(Filter<T> filter)
    {
        filter.Parent = this;
        Ors.Add(filter);
        return this;
    }

    public FilterBuilder<T, TProp> Or<TProp>(Expression<Func<T, TProp>> expression)
    {
        Filter<T> filter = new Filter<T>(CoreUtils.GetFullPropertyName(expression))
        {
            Parent = this
        };
        Ors.Add(filter);
        return new FilterBuilder<T, TProp>(filter);
    }

    private Filter<T> Or(string property)
    {
        Filter<T> filter = new Filter<T>(property)
        {
            Parent = this
        };
        Ors.Add(filter);
        return filter;
    }

    /// <summary>
    /// Returning Parent lets a chain such as root.And(x).IsEqualTo(1) give back root; on a root
    /// node it returns the node itself.
    /// </summary>
    private Filter<T> ApplyOperator(Operator action, object value)
    {
        Operator = action;
        Value = value;
        return Parent ?? this;
    }

    /// <summary>
    /// All and None take no operand, so any earlier value is cleared.
    /// </summary>
    private Filter<T> ApplyNullOperator(Operator action)
    {
        Operator = action;
        Value = null;
        return Parent ?? this;
    }

    /// <summary>
    /// Copies the tree into a filter over a derived type. Only the property name is copied, so each
    /// new node resolves its definition against TNew when first asked. Children receive the copy as
    /// Parent through And and Or.
    /// </summary>
    public Filter<TNew> Cast<TNew>() where TNew : T
    {
        Filter<TNew> result = new Filter<TNew>
        {
            _property = _property,
            Operator = Operator,
            Value = Value,
            IsNot = IsNot
        };
        foreach (var and in Ands)
        {
            result.And(and.Cast<TNew>());
        }

        foreach (var or in Ors)
        {
            result.Or(or.Cast<TNew>());
        }

        return result;
    }

    public Filter<T> IsEqualTo(object value)
    {
        return ApplyOperator(Operator.IsEqualTo, value);
    }

    IFilter IFilter.IsEqualTo(object value)
    {
        return IsEqualTo(value);
    }

    public Filter<T> IsNotEqualTo(object value)
    {
        return ApplyOperator(Operator.IsNotEqualTo, value);
    }

    IFilter IFilter.IsNotEqualTo(object value)
    {
        return IsNotEqualTo(value);
    }

    public Filter<T> IsGreaterThan(object value)
    {
        return ApplyOperator(Operator.IsGreaterThan, value);
    }

    IFilter IFilter.IsGreaterThan(object value)
    {
        return IsGreaterThan(value);
    }

    public Filter<T> IsGreaterThanOrEqualTo(object value)
    {
        return ApplyOperator(Operator.IsGreaterThanOrEqualTo, value);
    }

    IFilter IFilter.IsGreaterThanOrEqualTo(object value)
    {
        return IsGreaterThanOrEqualTo(value);
    }

    public Filter<T> IsLessThan(object value)
    {
        return ApplyOperator(Operator.IsLessThan, value);
    }

    IFilter IFilter.IsLessThan(object value)
    {
        return IsLessThan(value);
    }

    public Filter<T> IsLessThanOrEqualTo(object value)
    {
        return ApplyOperator(Operator.IsLessThanOrEqualTo, value);
    }

    IFilter IFilter.IsLessThanOrEqualTo(object value)
    {
        return IsLessThanOrEqualTo(value);
    }

    public Filter<T> BeginsWith(object value)
    {
        return ApplyOperator(Operator.BeginsWith, value);
    }

    IFilter IFilter.BeginsWith(object value)
    {
        return BeginsWith(value);
    }

    public Filter<T> EndsWith(object value)
    {
        return ApplyOperator(Operator.EndsWith, value);
    }

    IFilter IFilter.EndsWith(object value)
    {
        return EndsWith(value);
    }

    public Filter<T> Contains(object value)
    {
        return ApplyOperator(Operator.Contains, value);
    }

    IFilter IFilter.Contains(object value)
    {
        return Contains(value);
    }

    public Filter<T> Regex(string regex)
    {
        return ApplyOperator(Operator.Regex, regex);
    }

    IFilter IFilter.Regex(string value)
    {
        return Regex(value);
    }

    public Filter<T> Resembles(string search)
    {
        return ApplyOperator(Operator.Resembles, search);
    }

    IFilter IFilter.Resembles(string value)
    {
        return Resembles(value);
    }

    /// <summary>
    /// The object[] form is serialized as an object array with a tag for each item, while the
    /// generic form below stores a typed array whose element tag is written once.
    /// </summary>
    public Filter<T> InList(params object[] value)
    {
        return ApplyOperator(Operator.InList, value);
    }

    IFilter IFilter.InList(params object[] value)
    {
        return InList(value);
    }

    public Filter<T> InList<TProp>(params TProp[] value)
    {
        return ApplyOperator(Operator.InList, value);
    }

    IFilter IFilter.InList<TProp>(params TProp[] value)
    {
        return InList<TProp>(value);
    }

    public Filter<T> NotInList(params object[] value)
    {
        return ApplyOperator(Operator.NotInList, value);
    }

    IFilter IFilter.NotInList(params object[] value)
    {
        return NotInList(value);
    }

    public Filter<T> NotInList<TProp>(params TProp[] value)
    {
        return ApplyOperator(Operator.NotInList, value);
    }

    IFilter IFilter.NotInList<TProp>(params TProp[] value)
    {
        return NotInList<TProp>(value);
    }

    public Filter<T> InQuery<U>(SubQuery<U> value)
    {
        return ApplyOperator(Operator.InQuery, value);
    }

    IFilter IFilter.InQuery<U>(SubQuery<U> value)
    {
        return InQuery<U>(value);
    }

    public Filter<T>
        InQuery<U>(Filter<U> filter,
            Expression<Func<U, object>> column)
    {
        // Wraps the filter and a column built from the expression into a SubQuery, then stores it
        // the same way as the SubQuery overload.
        return InQuery(new SubQuery<U>(filter, new Column<U>(column)));
    }

    IFilter IFilter.InQuery<U>(Filter<U> filter, Expression<Func<U, object>> column)
    {
        return InQuery<U>(filter, column);
    }

    public Filter<T> NotInQuery<U>(SubQuery<U> value)
    {
        return ApplyOperator(Operator.NotInQuery, value);
    }

    IFilter IFilter.NotInQuery<U>(SubQuery<U> value)
    {
        return NotInQuery<U>(value);
    }

    public Filter<T> NotInQuery<U>(Filter<U> filter, Expression<Func<U, object>> column)
    {
        return NotInQuery(new SubQuery<U>(filter, new Column<U>(column)));
    }

    IFilter IFilter.NotInQuery<U>(Filter<U> filter, Expression<Func<U, object>> column)
    {
        return NotInQuery<U>(filter, column);
    }

    /// <summary>
    /// Toggles rather than sets, so calling it twice restores the original sense.
    /// </summary>
    public Filter<T> Not()
    {
        IsNot = !IsNot;
        return this;
    }

    IFilter IFilter.Not()
    {
        return Not();
    }

    IFilter IFilter.All()
    {
        return All();
    }

    public Filter<T> All()
    {
        return ApplyNullOperator(Operator.All);
    }

    IFilter IFilter.None()
    {
        return None();
    }

    public Filter<T> None()
    {
        return ApplyNullOperator(Operator.None);
    }

    /// <summary>
    /// Tag bytes of the value format. The numbers are written to the stream, so changing one makes
    /// existing data read back as a different type.
    /// </summary>
    enum ValueType
    {
        Null = 0x00,
        Byte = 0x01,
        Short = 0x02,
        Integer = 0x03,
        Long = 0x04,
        Float = 0x05,
        Double = 0x06,
        String = 0x07,
        Boolean = 0x08,
        DateTime = 0x09,
        TimeSpan = 0x0A,
        Guid = 0x0B,
        FilterConstant = 0x0C,
        Array = 0x0D,
        SubQuery = 0x0E,
        ObjectArray = 0x0F,
        CustomValue = 0x10,
    };

    /// <summary>
    /// Writes one tag byte for the runtime type; a typed array writes the Array tag and then,
    /// recursively, its element's tag. For int[] the bytes are 0x0D then 0x03, and for int[][] they
    /// are 0x0D, 0x0D, 0x03. Unlisted types throw here, before any value is written.
    /// </summary>
    private void WriteValueType(CoreBinaryWriter writer, System.Type type)
    {
        ValueType valueType;
        System.Type elementType = null;

        if (type == null)
        {
            valueType = ValueType.Null;
        }
        else if (type.IsArray)
        {
            System.Type eType = type.GetElementType();
            // An object[] gets its own tag because its items are tagged one by one.
            if (eType == typeof(object))
            {
                valueType = ValueType.ObjectArray;
            }
            else
            {
                elementType = eType;
                valueType = ValueType.Array;
            }
        }
        else if (typeof(ISubQuery).IsAssignableFrom(type))
        {
            valueType = ValueType.SubQuery;
        }
        else if (type == typeof(CustomFilterValue))
        {
            valueType = ValueType.CustomValue;
        }
        else if (type == typeof(bool))
        {
            valueType = ValueType.Boolean;
        }
        else if (type == typeof(Guid))
        {
            valueType = ValueType.Guid;
        }
        else if (type == typeof(DateTime))
        {
            valueType = ValueType.DateTime;
        }
        else if (type == typeof(TimeSpan))
        {
            valueType = ValueType.TimeSpan;
        }
        else if (type == typeof(FilterConstant))
        {
            valueType = ValueType.FilterConstant;
        }
        else if (type.IsEnum)
        {
            // Serialise an enum as an integer
            valueType = ValueType.Integer;
        }
        else if (type == typeof(string))
        {
            valueType = ValueType.String;
        }
        else if (type == typeof(byte))
        {
            valueType = ValueType.Byte;
        }
        else if (type == typeof(short))
        {
            valueType = ValueType.Short;
        }
        else if (type == typeof(int))
        {
            valueType = ValueType.Integer;
        }
        else if (type == typeof(long))
        {
            valueType = ValueType.Long;
        }
        else if (type == typeof(Single))
        {
            valueType = ValueType.Float;
        }
        else if (type == typeof(double))
        {
            valueType = ValueType.Double;
        }
        else
        {
            throw new Exception("Invalid Filter Value Type");
        }

        writer.Write((byte)valueType);

        if (elementType != null)
        {
            WriteValueType(writer, elementType);
        }
    }

    /// <summary>
    /// Writes the value in the layout chosen by WriteValueType; includeType is false only for items
    /// of a typed array, whose type the header has already given.
    /// </summary>
    private void SerializeValue(CoreBinaryWriter writer, object value, bool includeType)
    {
        // A typed array holding a null item is sent as an object array, whose items carry their own
        // tags; the reader converts it back to the property's array type.
        if (includeType && value is Array typed && typed.GetType() != typeof(object[]) && Array.IndexOf(typed, null) >= 0)
            value = typed.Cast<object>().ToArray();
        if (includeType)
            WriteValueType(writer, value?.GetType());

        if (value != null)
        {
            // Object array layout: an Int32 count, then each item with its own tag, so mixed types
            // and null items are allowed.
            if (value.GetType() == typeof(object[]))
            {
                object[] array = value as object[];
                if (array != null)
                {
                    writer.Write(array.Length);
                    foreach (var item in array)
                    {
                        SerializeValue(writer, item, true);
                    }

                    return;
                }
            }

            // Typed array layout: an Int32 count, then the raw untagged items. For new[] {1, 2}
            // that is count 2, then Int32 1 and Int32 2.
            if (value.GetType().IsArray)
            {
                Array array = value as Array;
                writer.Write(array.Length);

                foreach (var item in array)
                {
                    // No per-item tag, because the element type is written once in the header. A
                    // null item in an untagged nested array cannot be written, so serialization fails.
                    if (item == null)
                        throw new Exception("Invalid Filter Value: null item in typed array");
                    SerializeValue(writer, item, false);
                }
            }
            else if (value is ISubQuery sq)
            {
                // A subquery is written as the entity name, the column property, a flag for the
                // filter, and then the nested filter's own full encoding.
                writer.Write(sq.GetQueryType().EntityName());
                writer.Write(sq.GetColumn().Property);
                IFilter filter = sq.GetFilter();
                if (filter != null)
                {
                    writer.Write(true);
                    filter.SerializeBinary(writer);
                }
                else
                {
                    writer.Write(false);
                }
            }
            else if (value is CustomFilterValue customFilterValue)
            {
                // Length-prefixed raw bytes, which DeserializeValue reads back with ReadCount and
                // ReadByteBlock.
                writer.Write(customFilterValue.Data.Length);
                writer.Write(customFilterValue.Data);
            }
            else
            {
                if (value is bool booleanValue)
                {
                    writer.Write(booleanValue);
                }
                else if (value is Guid guidValue)
                {
                    writer.Write(guidValue);
                }
                else if (value is DateTime dateValue)
                {
                    // Only the ticks are written, so the DateTime read back has Kind Unspecified.
                    writer.Write(dateValue.Ticks);
                }
                else if (value is TimeSpan timeValue)
                {
                    writer.Write(timeValue.Ticks);
                }
                else if (value is FilterConstant filterConstantValue)
                {
                    writer.Write((int)filterConstantValue);
                }
                else if (value is Enum)
                {
                    writer.Write((int)value);
                }
                else if (value is string stringValue)
                {
                    writer.Write(stringValue);
                }
                else if (value is byte byteValue)
                {
                    writer.Write(byteValue);
                }
                else if (value is short shortValue)
                {
                    writer.Write(shortValue);
                }
                else if (value is int intValue)
                {
                    writer.Write(intValue);
                }
                else if (value is long longValue)
                {
                    writer.Write(longValue);
                }
                else if (value is Single floatValue)
                {
                    writer.Write(floatValue);
                }
                else if (value is double doubleValue)
                {
                    writer.Write(doubleValue);
                }
            }
        }
    }

    /// <summary>
    /// Reads a tag and, for Array, the element tag that follows it, building a chain of ArrayClass
    /// nodes. The stack check makes very deeply nested array tags throw
    /// InsufficientExecutionStackException instead of overflowing the stack.
    /// </summary>
    private ValueTypeClass ReadValueType(CoreBinaryReader reader)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        ValueType valueType = (ValueType)reader.ReadByte();
        if (valueType == ValueType.Array)
        {
            return new ArrayClass(ReadValueType(reader));
        }

        return new ValueTypeClass(valueType);
    }

    /// <summary>
    /// Maps a decoded tag back to a CLR type for building typed arrays. Enums have no tag of their
    /// own, so an enum element comes back as int.
    /// </summary>
    private System.Type ConvertToType(ValueTypeClass valueType)
    {
        switch (valueType.ValueType)
        {
            case ValueType.Null:
                return null;
            case ValueType.Byte:
                return typeof(byte);
            case ValueType.Short:
                return typeof(short);
            case ValueType.Integer:
                return typeof(int);
            case ValueType.Long:
                return typeof(long);
            case ValueType.Float:
                return typeof(float);
            case ValueType.Double:
                return typeof(double);
            case ValueType.String:
                return typeof(string);
            case ValueType.Boolean:
                return typeof(bool);
            case ValueType.DateTime:
                return typeof(DateTime);
            case ValueType.TimeSpan:
                return typeof(TimeSpan);
            case ValueType.Guid:
                return typeof(Guid);
            case ValueType.FilterConstant:
                return typeof(FilterConstant);
            case ValueType.Array:
                ArrayClass array = (ArrayClass)valueType;
                System.Type elementType = ConvertToType(array.ElementType);
                // A Null element tag gives null here, and DeserializeValue rejects that for
                // arrays.
                return elementType?.MakeArrayType();
            case ValueType.SubQuery:
                return typeof(ISubQuery);
            case ValueType.CustomValue:
                return typeof(CustomFilterValue);
            case ValueType.ObjectArray:
                return typeof(object[]);
            default:
                throw new Exception($"Unknown value type {valueType.ValueType}");
        }
    }

    /// <summary>
    /// Counts are Int32 in the stream; a negative count throws before any list or array is sized.
    /// </summary>
    private static int ReadCount(CoreBinaryReader reader)
    {
        int count = reader.ReadInt32();
        if (count < 0)
            throw new Exception($"Invalid element count {count}");
        return count;
    }

    /// <summary>
    /// Reads at most 81920 bytes at a time into a growing buffer, so memory follows the bytes
    /// actually present rather than the declared length. If the stream ends early, the shorter
    /// array is returned.
    /// </summary>
    private static byte[] ReadByteBlock(CoreBinaryReader reader, int length)
    {
        using MemoryStream buffer = new MemoryStream();
        while (buffer.Length < length)
        {
            byte[] chunk = reader.ReadBytes((int)Math.Min(length - buffer.Length, 81920));
            if (chunk.Length == 0)
                break;
            buffer.Write(chunk, 0, chunk.Length);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Reads one value whose tag has already been decoded; the stack check guards the recursion
    /// through object arrays and nested subquery filters.
    /// </summary>
    private object DeserializeValue(CoreBinaryReader reader, ValueTypeClass valueType)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        switch (valueType.ValueType)
        {
            case ValueType.Null:
                return null;
            case ValueType.Byte:
                return reader.ReadByte();
            case ValueType.Short:
                return reader.ReadInt16();
            case ValueType.Integer:
                return reader.ReadInt32();
            case ValueType.Long:
                return reader.ReadInt64();
            case ValueType.Float:
                return reader.ReadSingle();
            case ValueType.Double:
                return reader.ReadDouble();
            case ValueType.String:
                return reader.ReadString();
            case ValueType.Boolean:
                return reader.ReadBoolean();
            case ValueType.DateTime:
                return new DateTime(reader.ReadInt64());
            case ValueType.TimeSpan:
                return new TimeSpan(reader.ReadInt64());
            case ValueType.Guid:
                return reader.ReadGuid();
            case ValueType.FilterConstant:
                return (FilterConstant)reader.ReadInt32();
            case ValueType.CustomValue:
            {
                int length = ReadCount(reader);
                return new CustomFilterValue(ReadByteBlock(reader, length));
            }
            case ValueType.ObjectArray:
            {
                // Each item carries its own tag, so every item goes through the full
                // tag-then-value path.
                int numberOfItems = ReadCount(reader);
                List<object> items = new List<object>();
                for (int i = 0; i < numberOfItems; i++)
                {
                    ValueTypeClass elementValueType = ReadValueType(reader);
                    items.Add(DeserializeValue(reader, elementValueType));
                }

                return items.ToArray();
            }
            case ValueType.Array:
            {
                ArrayClass array = (ArrayClass)valueType;
                // Items carry no tags and are read with the element tag from the header, then
                // copied into an array of the element's CLR type. For example, tags 0x0D 0x03 with
                // count 2 give an int[2].
                int elements = ReadCount(reader);
                System.Type type = ConvertToType(array.ElementType);
                if (type == null)
                    throw new ArgumentNullException(nameof(type));
                List<object> items = new List<object>();
                for (int i = 0; i < elements; i++)
                {
                    items.Add(DeserializeValue(reader, array.ElementType));
                }

                Array result = Array.CreateInstance(type, items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    result.SetValue(items[i], i);
                }

                return result;
            }
            case ValueType.SubQuery:
            {
                // Resolves the entity by name, rebuilds the column and the optional filter, then
                // constructs SubQuery of that entity by reflection with (filter, column).
                System.Type type = CoreUtils.GetEntity(reader.ReadString());
                IColumn column = Column.Create(type, reader.ReadString());
                bool filterPresent = reader.ReadBoolean();
                IFilter filter;
                if (filterPresent)
                {
                    filter = Filter.Create(type);
                    filter.DeserializeBinary(reader);
                }
                else
                {
                    filter = null;
                }

                return Activator.CreateInstance(typeof(SubQuery<>).MakeGenericType(type), filter, column);
            }
            default:
                throw new Exception($"Unknown value type {valueType.ValueType}");
        }
    }

    /// <summary>
    /// Reads the tag and the value together, as SerializeValue writes them when includeType is
    /// true.
    /// </summary>
    private object DeserializeValue(CoreBinaryReader reader)
    {
        ValueTypeClass valueType = ReadValueType(reader);
        return DeserializeValue(reader, valueType);
    }

    /// <summary>
    /// Node layout: a zero byte, the property name, an optional 0xFF negation byte, the operator
    /// byte and the tagged value. Next come the Ands count and each And node, then the Ors count
    /// and each Or node, written depth first.
    /// </summary>
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.Write((byte)0);
        writer.Write(Property);

        if (IsNot)
            writer.Write((byte)0xFF);
        writer.Write((byte)Operator);

        SerializeValue(writer, Value, true);

        writer.Write(Ands.Count);
        foreach (var and in Ands)
        {
            and.SerializeBinary(writer);
        }

        writer.Write(Ors.Count);
        foreach (var or in Ors)
        {
            or.SerializeBinary(writer);
        }
    }

    /// <summary>
    /// Reads the layout that SerializeBinary writes, replacing this node's property, operator,
    /// value and children.
    /// </summary>
    public void DeserializeBinary(CoreBinaryReader reader)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        byte test = reader.ReadByte();
        // A non-zero first byte is handed to CoreUtils.DeserialiseExpression as the start of an
        // expression. The expression's text becomes Property, or the name is left empty for a bare
        // parameter.
        if (test != 0)
        {
            Expression expression = CoreUtils.DeserialiseExpression(reader, typeof(T), test);
            if (expression is ParameterExpression pe)
            {
                Property = "";
            }
            else
            {
                Property = CoreUtils.ExpressionToString(typeof(object), expression);
                Logger.Send(LogType.Message, "", $"Non-zero byte: {Property} ({expression.Type})");
            }
        }
        else
        {
            Property = reader.ReadString();
        }

        Operator = (Operator)reader.ReadByte();

        if (Operator == Operator.Not)
        {
            IsNot = true; // This shouldn't be present, but support it gracefully
            Operator = (Operator)reader.ReadByte();
        }

        // The wire tags carry no enum or property type, so the decoded value is passed to
        // CoreUtils.ChangeType with the property's type, or an array of that type for InList and
        // NotInList.
        object value = DeserializeValue(reader);
        System.Type type;
        if (Operator == Operator.InList || Operator == Operator.NotInList)
            type = Type.MakeArrayType();
        else
            type = Type;
        Value = CoreUtils.ChangeType(value, type);

        // Children are rebuilt from the stream and added directly to the lists, so their Parent
        // stays null.
        Ands.Clear();
        int numberOfAnds = reader.ReadInt32();
        for (int i = 0; i < numberOfAnds; i++)
        {
            Filter<T> filter = new Filter<T>();
            filter.DeserializeBinary(reader);
            Ands.Add(filter);
        }

        Ors.Clear();
        int numberOfOrs = reader.ReadInt32();
        for (int i = 0; i < numberOfOrs; i++)
        {
            Filter<T> filter = new Filter<T>();
            filter.DeserializeBinary(reader);
            Ors.Add(filter);
        }
    }

    /// <summary>
    /// Formats a value for AsOData: strings in single quotes, Guids as guid'...', and DateTimes in
    /// round-trip 'o' format. Lists become [a,b], with each item formatted recursively, and null
    /// becomes ''.
    /// </summary>
    static string ValueToString(object value)
    {
        if (value is String s)
            return "'" + s + "'";
        if (value is Guid g)
            return $"guid'{value}'";
        if (value is DateTime d)
            return $"'{d:o}'";
        if (value is IList list)
        {
            return $"[{string.Join(',', list.Cast<object>().Select(x => ValueToString(x)))}]";
        }

        return value?.ToString() ?? "''";
    }

    /// <summary>
    /// Renders the tree as readable query text. An operator missing from the table throws
    /// KeyNotFoundException.
    /// </summary>
    public string AsOData()
    {
        Dictionary<Operator, string> operators = new Dictionary<Operator, string>
        {
            { Operator.IsEqualTo, "{0} eq {1}" },
            { Operator.IsNotEqualTo, "{0} ne {1}" },
            { Operator.IsGreaterThan, "{0} gt {1}" },
            { Operator.IsGreaterThanOrEqualTo, "{0} ge {1}" },
            { Operator.IsLessThan, "{0} lt {1}" },
            { Operator.IsLessThanOrEqualTo, "{0} le {1}" },
            { Operator.BeginsWith, "startswith({0},{1}) eq true" },
            { Operator.EndsWith, "endswith({0},{1}) eq true" },
            { Operator.Contains, "substringof({1} {0}) eq true" },
            { Operator.InList, "{0} in ({1})" },
            { Operator.NotInList, "{0} not in ({1})" },
            { Operator.InQuery, "{0} in ({1})" },
            { Operator.NotInQuery, "{0} not in ({1})" },
            { Operator.Regex, "{0} regexp {1}" },
            { Operator.Resembles, "{0} resembles {1}" },
        };

        string result = "";
        // All and None render as bare words and ignore Property and Value.
        if (Operator == Operator.All)
            result = "All";
        else if (Operator == Operator.None)
            result = "None";
        else if (Property != null)
        {
            string value = "null";
            if (Value != null)
            {
                value = ValueToString(Value);
            }

            // Property fills {0} and the formatted value fills {1}; a null Value shows as null.
            // IsEqualTo 'Bob' on Name gives (Name eq 'Bob').
            result = string.Format("(" + operators[Operator] + ")", Property, value);
        }

        if (IsNot == true)
        {
            result = "not " + result;
        }
        
        // Each non-empty child string is appended with and, so the node's own test comes first.
        if (Ands != null)
        {
            foreach (Filter<T> child in Ands)
            {
                string str = child.AsOData();

                if (!string.IsNullOrEmpty(str))
                {
                    result = string.Format("{0} and {1}", result, str);
                }
            }
        }

        // Ors are appended after the Ands, and the whole string gets one outer pair of parentheses
        // when any Or was added. Name eq 'Bob' with an Or of Age gt 3 gives ((Name eq 'Bob') or
        // (Age gt 3)).
        bool changed = false;
        if (Ors != null)
        {
            foreach (Filter<T> child in Ors)
            {
                string str = child.AsOData();

                if (!string.IsNullOrEmpty(str))
                {
                    result = string.Format("{0} or {1}", result, str);
                    changed = true;
                }
            }

            if (changed)
            {
                result = string.Format("({0})", result);
            }
        }

        return result;
    }
    

    /// <summary>
    /// Retrieves the names of all columns used in the Filter
    /// </summary>
    /// <remarks>
    /// Column names will be repeated if it is used in multiple places
    /// </remarks>
    /// <returns></returns>
    public IEnumerable<string> ColumnNames()
    {
        // Pre-order walk: this node's name, then the Ands, then the Ors; a node without a property
        // adds an empty string.
        List<string> result = new List<string>();
        result.Add(Property);
        foreach (Filter<T> and in Ands)
        {
            result.AddRange(and.ColumnNames());
        }

        foreach (Filter<T> or in Ors)
        {
            result.AddRange(or.ColumnNames());
        }

        return result;
    }

    public override string ToString()
    {
        return AsOData();
    }

    /// <summary>
    /// Replaces each CustomFilterValue in the tree with what convert returns for that node, and
    /// also walks into the filter of any subquery value.
    /// </summary>
    public void ConvertCustomValues(IFilter.ConvertCustomValueFunction convert)
    {
        if (Value is CustomFilterValue customValue)
        {
            Value = convert(this, customValue);
        }
        else if (Value is ISubQuery subQuery)
        {
            subQuery.GetFilter()?.ConvertCustomValues(convert);
        }

        foreach (var and in Ands)
        {
            and.ConvertCustomValues(convert);
        }

        foreach (var or in Ors)
        {
            or.ConvertCustomValues(convert);
        }
    }

    /// <summary>
    /// Decoded form of a tag; ArrayClass adds the element tag, so nested arrays form a chain.
    /// </summary>
    private class ValueTypeClass
    {
        public ValueType ValueType;

        public ValueTypeClass(ValueType valueType)
        {
            ValueType = valueType;
        }
    }

    private class ArrayClass : ValueTypeClass
    {
        public ValueTypeClass ElementType;

        public ArrayClass(ValueTypeClass elementType) : base(ValueType.Array)
        {
            ElementType = elementType;
        }
    }
}

public static class FilterSerialization
{
    /// <summary>
    /// Reads the presence flag that Write stores; false means a null filter, and nothing more is
    /// read.
    /// </summary>
    public static Filter<T> ReadFilter<T>(this CoreBinaryReader reader)
    {
        if (reader.ReadBoolean())
        {
            var filter = new Filter<T>();
            filter.DeserializeBinary(reader);
            return filter;
        }

        return null;
    }

    /// <summary>
    /// Writes false for null; otherwise writes true followed by the filter tree.
    /// </summary>
    public static void Write<T>(this CoreBinaryWriter writer, Filter<T> filter)
    {
        if (filter is null)
        {
            writer.Write(false);
            return;
        }
        
        writer.Write(true);
        filter.SerializeBinary(writer);
    }
}
