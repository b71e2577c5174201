using System.Collections;
using System.Runtime.CompilerServices;

namespace ObmeLor.Core;

/// <summary>
/// Defines helpers for binary (de)serialisation of basic C# types.
/// </summary>
public static class SerializationUtils
{

    /// <summary>
    /// Writes a <see cref="Guid"/> value to the binary writer.
    /// </summary>
    /// <param name="writer">The binary writer.</param>
    /// <param name="guid">The guid to write.</param>
    public static void Write(this BinaryWriter writer, Guid guid)
    {
        writer.Write(guid.ToByteArray());
    }

    /// <summary>
    /// Reads a <see cref="Guid"/> from a binary reader
    /// </summary>
    /// <param name="reader">The binary reader to read from.</param>
    /// <returns>The deserialised guid value</returns>
    public static Guid ReadGuid(this BinaryReader reader)
    {
        return new Guid(reader.ReadBytes(16));
    }


    /// <summary>
    /// Writes a <see cref="DateTime"/> value to the binary writer.
    /// </summary>
    /// <param name="writer">The binary writer.</param>
    /// <param name="dateTime">The datetime to write.</param>
    public static void Write(this BinaryWriter writer, DateTime dateTime)
    {
        writer.Write(dateTime.Ticks);
    }

    /// <summary>
    /// Reads a <see cref="DateTime"/> from a binary reader
    /// </summary>
    /// <param name="reader">The binary reader to read from.</param>
    /// <returns>The deserialised datetime value</returns>
    public static DateTime ReadDateTime(this BinaryReader reader)
    {
        return new DateTime(reader.ReadInt64());
    }

    private static bool MatchType<T1>(Type t)
    {
        return typeof(T1) == t;
    }

    private static bool MatchType<T1, T2>(Type t)
    {
        return t == typeof(T1) || t == typeof(T2);
    }

    /// <summary>
    /// Writes a value to a binary writer
    /// </summary>
    /// <remarks>
    /// If <paramref name="value"/> is <see langword="null"/>, ensures that a valid value of <paramref name="type"/>
    /// (i.e. null string, empty guid, empty array, default enum value) is written to the binary writer.
    /// </remarks>
    /// <param name="writer">The binary writer</param>
    /// <param name="type">The type to write</param>
    /// <param name="value">The value to write</param>
    /// <exception cref="SerialisationException">
    /// The type was invalid, or the type of the value was invalid.
    /// </exception>
    public static void WriteBinaryValue(this CoreBinaryWriter writer, Type type, object? value)
    {
        if (value == null)
        {
            value = type.GetDefault();
        }

        if (value == null)
        {
            if (MatchType<string>(type))
            {
                writer.Write("");
            }
            else if (writer.Settings.IncludeNullables && typeof(IPackable).IsAssignableFrom(type))
            {
                writer.Write(false);
            }
            else if (writer.Settings.IncludeNullables && typeof(ISerializeBinary).IsAssignableFrom(type))
            {
                writer.Write(false);
            }
            else if (typeof(IPackable).IsAssignableFrom(type))
            {
                (Activator.CreateInstance(type) as IPackable)!.Pack(writer);
            }
            else if (typeof(ISerializeBinary).IsAssignableFrom(type))
            {
                (Activator.CreateInstance(type, nonPublic: true) as ISerializeBinary)!.SerializeBinary(writer);
            }
            else if (Nullable.GetUnderlyingType(type) != null)
            {
                writer.Write(false);
            }
            else if (MatchType<LoggablePropertyAttribute, object>(type))
            {
                writer.Write(""); // Format string
            }
            else
            {
                writer.Write(0);
            }
            return;


        }

        // Arrays have to be the first case to check as they are also ICollection types.

        if (MatchType<byte[], object>(type))
        {
            if (value is byte[] bytes)
            {
                writer.Write(bytes.Length);
                writer.Write(bytes);
                return;
            }
        }

        if (type.IsArray)
        {
            if (value is Array array)
            {
                var elementType = type.GetElementType();
                writer.Write(array.Length);
                foreach (var element in array)
                {
                    writer.WriteBinaryValue(elementType, element);
                }

                return;
            }
        }

        // Must check enumerated types BEFORE anything else below, because if the enumerated type is an integer,
        // then it will just get serialised as an integer (because that's the underlying type)

        if (type.IsEnum)
        {
            if (value is Enum enumerated)
            {
                var enumUnderlyingType = type.GetEnumUnderlyingType();
                writer.WriteBinaryValue(enumUnderlyingType, Convert.ChangeType(enumerated, enumUnderlyingType));
                return;
            }
        }

        // Core types

        if (MatchType<bool, object>(type))
        {
            if (value is bool boolean)
            {
                writer.Write(boolean);
                return;
            }
        }

        if (MatchType<string, object>(type))
        {
            if (value is string text)
            {
                writer.Write(text);
                return;
            }
        }

        if (MatchType<Guid, object>(type))
        {
            if (value is Guid guid)
            {
                writer.Write(guid);
                return;
            }
        }

        if (MatchType<byte, object>(type))
        {
            if (value is byte smallInteger)
            {
                writer.Write(smallInteger);
                return;
            }
        }

        if (MatchType<short, object>(type))
        {
            if (value is short verySmallInteger)
            {
                writer.Write(verySmallInteger);
                return;
            }
        }

        if (MatchType<int, object>(type))
        {
            if (value is int integer)
            {
                writer.Write(integer);
                return;
            }
        }

        if (MatchType<long, object>(type))
        {
            if (value is long bigInteger)
            {
                writer.Write(bigInteger);
                return;
            }
        }

        if (MatchType<float, object>(type))
        {
            if (value is float single)
            {
                writer.Write(single);
                return;
            }
        }

        if (MatchType<double, object>(type))
        {
            if (value is double real)
            {
                writer.Write(real);
                return;
            }
        }
        
        if (MatchType<DateTime, object>(type))
        {
            if (value is DateTime dateTime)
            {
                writer.Write(dateTime.Ticks);
                return;
            }
        }

        if (MatchType<TimeSpan, object>(type))
        {
            if (value is TimeSpan timeSpan)
            {
                writer.Write(timeSpan.Ticks);
                return;
            }
        }

        if (MatchType<LoggablePropertyAttribute, object>(type))
        {
            if (value is LoggablePropertyAttribute loggableProperty)
            {
                writer.Write(loggableProperty.Format ?? string.Empty);
                return;
            }
        }

        // Packable type

        if (typeof(IPackable).IsAssignableFrom(type))
        {
            if (value is IPackable packable)
            {
                if(writer.Settings.IncludeNullables)
                    writer.Write(true);
                packable.Pack(writer);
                return;
            }
        }
        
        // SerializeBinary type
        
        if (typeof(ISerializeBinary).IsAssignableFrom(type))
        {
            if (value is ISerializeBinary serializable)
            {
                if(writer.Settings.IncludeNullables)
                    writer.Write(true);
                serializable.SerializeBinary(writer);
                return;
            }
        }
        
        // Check nullable type (NOTE: This cannot occur inside collections)

        if (Nullable.GetUnderlyingType(type) is { } underlyingType)
        {
            writer.Write(true);
            writer.WriteBinaryValue(underlyingType, value);
            return;
        }

        // Check UserProperties

        if (value is UserProperty userProperty)
        {
            writer.WriteBinaryValue(userProperty.Type, userProperty.Value);
            return;
        }

        throw new SerialisationException(
            $"Invalid type; Target DataType is {type} and value DataType is {value?.GetType().ToString() ?? "null"}");
    }

    /// <summary>
    /// Writes a value to a binary writer using its type as the type parameter.
    /// </summary>
    /// <typeparam name="T">The type of the underlying data</typeparam>
    /// <param name="writer">The binary writer to write to</param>
    /// <param name="value">The value to write</param>
    /// <exception cref="SerialisationException">
    /// The type was invalid, or the type of the value was incompatible.
    /// </exception>
    public static void WriteBinaryValue<T>(this CoreBinaryWriter writer, T value)
    {
        writer.WriteBinaryValue(typeof(T), value);
    }

    /// <summary>
    /// Reads a value of a specified type from a binary reader.
    /// </summary>
    /// <param name="reader">The binary reader to read from</param>
    /// <param name="type">The target type</param>
    /// <returns>The deserialised value</returns>
    /// <exception cref="SerialisationException">Produced when <paramref name="type"/> is an invalid target type</exception>
    public static object ReadBinaryValue(this CoreBinaryReader reader, Type type)
    {
        if (type == typeof(byte[]))
        {
            var size = reader.ReadInt32();
            return reader.ReadBytes(size);
        }

        if (type.IsArray)
        {
            var size = reader.ReadInt32();
            var elementType = type.GetElementType() ?? throw new SerialisationException("Array given with invalid element type");

            var array = Array.CreateInstance(elementType, size);
            for (int i = 0; i < array.Length; i++)
            {
                array.SetValue(reader.ReadBinaryValue(elementType), i);
            }

            return array;
        }

        if (type.IsEnum)
        {
            var value = reader.ReadBinaryValue(type.GetEnumUnderlyingType());
            return Enum.ToObject(type, value);
        }

        // Core types

        if (type == typeof(bool))
        {
            return reader.ReadBoolean();
        }

        if (type == typeof(string))
        {
            return reader.ReadString();
        }

        if (type == typeof(Guid))
        {
            return reader.ReadGuid();
        }

        if (type == typeof(byte))
        {
            return reader.ReadByte();
        }

        if (type == typeof(short))
        {
            return reader.ReadInt16();
        }

        if (type == typeof(int))
        {
            return reader.ReadInt32();
        }

        if (type == typeof(long))
        {
            return reader.ReadInt64();
        }

        if (type == typeof(float))
        {
            return reader.ReadSingle();
        }

        if (type == typeof(double))
        {
            return reader.ReadDouble();
        }

        if (type == typeof(DateTime))
        {
            return new DateTime(reader.ReadInt64());
        }

        if (type == typeof(TimeSpan))
        {
            return new TimeSpan(reader.ReadInt64());
        }
        
        if (type == typeof(LoggablePropertyAttribute))
        {
            var format = reader.ReadString();
            return string.IsNullOrWhiteSpace(format) ? null : new LoggablePropertyAttribute() { Format = format };
        }

        // Packable type

        if (typeof(IPackable).IsAssignableFrom(type))
        {
            if (!reader.Settings.IncludeNullables || reader.ReadBoolean())
            {
                var item = Activator.CreateInstance(type) as IPackable;
                item!.Unpack(reader);
                return item;    
            }

            return null;
        }
        
        // SerializeBinary type
        
        if (typeof(ISerializeBinary).IsAssignableFrom(type))
        {
            if (!reader.Settings.IncludeNullables || reader.ReadBoolean())
            {
                var item = Activator.CreateInstance(type, nonPublic:true) as ISerializeBinary;
                item!.DeserializeBinary(reader);
                return item;    
            }
        
            return null;
        }

        // Check nullable type (NOTE: This cannot occur inside collections)

        if (Nullable.GetUnderlyingType(type) is { } underlyingType)
        {
            return reader.ReadBoolean()
                ? reader.ReadBinaryValue(underlyingType)
                : null;
        }

        throw new SerialisationException("Invalid type; Target DataType is " + type);
    }

    /// <summary>
    /// Reads a value of a specified type from a binary reader.
    /// </summary>
    /// <typeparam name="T">The target type</typeparam>
    /// <param name="reader">The binary reader to read from</param>
    /// <returns>The deserialised value</returns>
    /// <exception cref="SerialisationException">Produced when <typeparamref name="T"/> is an invalid target type</exception>
    public static T ReadBinaryValue<T>(this CoreBinaryReader reader)
    {
        var result = reader.ReadBinaryValue(typeof(T));
        if (result == null)
        {
            return default(T);
        }

        return (T)result;
    }

    /// <summary>
    /// Filters the properties of a <see cref="BaseObject"/> type
    /// based off whether or not each ObmeLor.Core.Property is serializable.
    /// </summary>
    /// <param name="type">Type to get properties from</param>
    /// <param name="filter">Additional filter</param>
    /// <returns>The serializable properties of the given type</returns>
    public static IEnumerable<IProperty> SerializableProperties(Type type, Predicate<IProperty>? filter = null) =>
        DatabaseSchema.Properties(type).Where(x =>
            (x is not StandardProperty sp ||
             sp.IsSerializable) &&
            (filter?.Invoke(x) ?? true));


    private static void WriteOriginalValues<TObject>(this CoreBinaryWriter writer, TObject obj)
        where TObject : BaseObject
    {
        var values = new List<Tuple<Type, string, object>>();
        foreach (var (Name, Value) in obj.OriginalValueList)
        {
            var name = Name;
            var value = Value;
            var property = DatabaseSchema.Property(obj.GetType(), name);
            if (property != null && property.IsSerializable &&
                (value == null || value is UserProperty || property.PropertyType.IsInstanceOfType(value)))
            {
                values.Add(new Tuple<Type, string, object>(property.PropertyType, name, value));
            }
        }

        writer.Write(values.Count);
        foreach (var (type, name, value) in values)
        {
            
            writer.Write(name);
            try
            {
                writer.WriteBinaryValue(type, value);
            }
            catch (Exception ex)
            {
                CoreUtils.LogException("", ex, "Error serialising OriginalValues");
            }

        }
    }

    private static void ReadOriginalValues<TObject>(this CoreBinaryReader reader, TObject obj)
        where TObject : BaseObject
    {
        var count = reader.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            var name = reader.ReadString();
            var property = DatabaseSchema.Property(obj.GetType(), name);
            if (property != null)
            {
                var value = reader.ReadBinaryValue(property.PropertyType);
                obj.OriginalValueList[property.Name] = value;
                // If this property is marked as being obsolete, and has a valid entry for ObsoleteReplacementProperty, then
                // update the original value of the replacement property
                if (property is StandardProperty spr && spr.ObsoleteReplacementProperty is { } replacementProperty)
                {
                    if (!obj.OriginalValueList.ContainsKey(replacementProperty))
                        obj.OriginalValueList[replacementProperty] = value;
                }

                
            }
        }
    }

    /// <summary>
    /// Writes a <typeparamref name="TObject"/> to a <see cref="CoreBinaryWriter"/> using a specific type, and only selecting
    /// the serializable properties of that type.
    /// </summary>
    /// <param name="writer"></param>
    /// <param name="entity"></param>
    /// <param name="type"></param>
    /// <typeparam name="TObject"></typeparam>
    /// <exception cref="SerialisationException"></exception>
    public static void WriteObject<TObject>(this CoreBinaryWriter writer, TObject entity, Type type)
        where TObject : BaseObject
    {
        if (!typeof(TObject).IsAssignableFrom(type))
        {
            throw new SerialisationException(type.EntityName() + " is not a subclass of " +
                                             typeof(TObject).EntityName());
        }
        
        var properties = SerializableProperties(type).ToList();
        writer.Write(properties.Count);
        foreach (var property in properties)
        {
            writer.Write(property.Name);
            writer.WriteBinaryValue(property.PropertyType, property.Getter()(entity));
        }
        
        writer.WriteOriginalValues(entity);
    }

    /// <summary>
    /// Writes a <typeparamref name="TObject"/> to a <see cref="CoreBinaryWriter"/> using <typeparamref name="TObject"/> as the type.
    /// This will only select the serializable properties of that type.
    /// </summary>
    /// <param name="writer"></param>
    /// <param name="entity"></param>
    /// <typeparam name="TObject"></typeparam>
    public static void WriteObject<TObject>(this CoreBinaryWriter writer, TObject entity)
        where TObject : BaseObject, new() =>
            writer.WriteObject(entity, typeof(TObject));

    /// <summary>
    /// Reads an object from a <see cref="CoreBinaryReader"/> and creates an entity of type <typeparamref name="TObject"/>
    /// </summary>
    /// <param name="reader"></param>
    /// <param name="type"></param>
    /// <typeparam name="TObject"></typeparam>
    /// <exception cref="SerialisationException"></exception>
    public static TObject ReadObject<TObject>(this CoreBinaryReader reader, Type type) where TObject : BaseObject
    {
        if (!typeof(TObject).IsAssignableFrom(type))
        {
            throw new SerialisationException(type.EntityName() + " is not a subclass of " +
                                             typeof(TObject).EntityName());
        }
        
        // Don't record serialisation changes.
        var instance = Activator.CreateInstance(type) as TObject;
        instance!.SetObserving(false);

        var count = reader.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            var name = reader.ReadString();
            var property = DatabaseSchema.Property(type, name) ??
                           throw new SerialisationException("Property " + name + " does not exist on " +
                                                            type.EntityName());
            property.Setter()(instance, reader.ReadBinaryValue(property.PropertyType));
        }
        
        reader.ReadOriginalValues(instance);
        
        instance.SetObserving(true);
        return instance;
    }

    /// <summary>
    /// Reads an object from a <see cref="CoreBinaryReader"/> and creates an entity of type <typeparamref name="TObject"/>
    /// </summary>
    /// <param name="reader"></param>
    /// <typeparam name="TObject"></typeparam>
    /// <exception cref="SerialisationException"></exception>
    public static TObject ReadObject<TObject>(this CoreBinaryReader reader)
        where TObject : BaseObject, new() =>
        reader.ReadObject<TObject>(typeof(TObject));

    /// <summary>
    /// Writes a collection of objects to a <see cref="CoreBinaryWriter"/>
    /// Takes the type in from <typeparamref name="TObject"/>. Only selects serializable properties.
    /// </summary>
    /// <param name="writer"></param>
    /// <param name="objects"></param>
    /// <typeparam name="TObject"></typeparam>
    public static void WriteObjects<TObject>(this CoreBinaryWriter writer, ICollection<TObject>? objects)
        where TObject : BaseObject, new() =>
        writer.WriteObjects(typeof(TObject), objects);

    /// <summary>
    /// Writes a collection of objects to a <see cref="CoreBinaryWriter"/>.
    /// Only selects serializable properties.
    ///
    /// Hides the properties of <paramref name="objects"/> from <paramref name="filter"/> in the Database Log.
    /// </summary>
    /// <param name="writer"></param>
    /// <param name="type"></param>
    /// <param name="objects"></param>
    /// <param name="filter"></param>
    /// <typeparam name="TObject"></typeparam>
    public static void WriteObjects<TObject>(this CoreBinaryWriter writer, Type type, ICollection<TObject>? objects,
        Predicate<IProperty>? filter = null) where TObject : BaseObject
    {
        if (!typeof(TObject).IsAssignableFrom(type))
        {
            throw new SerialisationException(type.EntityName() + " is not a subclass of " +
                                             typeof(TObject).EntityName());
        }

        var count = objects != null ? objects.Count : 0;
        writer.Write(count);
        if (count == 0)
        {
            return;
        }

        var properties = SerializableProperties(type, filter).ToList();
        writer.Write(properties.Count);
        foreach (var property in properties)
        {
            writer.Write(property.Name);
        }

        if (objects != null)
        {
            foreach (var obj in objects)
            {
                foreach (var property in properties)
                {
                    writer.WriteBinaryValue(property.PropertyType, property.Getter()(obj));
                }

                writer.WriteOriginalValues(obj);
            }
        }
    }

    /// <summary>
    /// Reads a list of objects with a specific <typeparamref name="TObject"/> from a <see cref="CoreBinaryReader"/>
    /// </summary>
    /// <returns></returns>
    public static List<TObject> ReadObjects<TObject>(this CoreBinaryReader reader)
        where TObject : BaseObject, new() =>
        reader.ReadObjects<TObject>(typeof(TObject));

    /// <summary>
    /// Reads a list of objects from a <see cref="CoreBinaryReader"/> with a specified type.
    /// </summary>
    /// <param name="reader"></param>
    /// <param name="type"></param>
    /// <typeparam name="TObject"></typeparam>
    /// <returns></returns>
    /// <exception cref="SerialisationException"></exception>
    public static List<TObject> ReadObjects<TObject>(this CoreBinaryReader reader, Type type)
        where TObject : BaseObject
    {
        if (!typeof(TObject).IsAssignableFrom(type))
        {
            throw new SerialisationException(type.EntityName() + " is not a subclass of " +
                                             typeof(TObject).EntityName());
        }
        var list = new List<TObject>();
        var properties = new List<IProperty>();

        var count = reader.ReadInt32();
        if (count == 0)
        {
            return list;
        }

        var properties_count = reader.ReadInt32();
        for (var i = 0; i < properties_count; i++)
        {
            var name = reader.ReadString();
            var property = DatabaseSchema.Property(type, name) ??
                           throw new SerialisationException("Property " + name + " does not exist on " +
                                                            type.EntityName());
            properties.Add(property);
        }

        for (var i = 0; i < count; i++)
        {
            var instance = Activator.CreateInstance(type) as TObject;
            instance!.SetObserving(false);

            foreach (var property in properties)
            {
                property.Setter()(instance, reader.ReadBinaryValue(property.PropertyType));
            }
            
            reader.ReadOriginalValues(instance);
            
            instance.SetObserving(true);
            list.Add(instance);
        }

        return list;
    }
}
