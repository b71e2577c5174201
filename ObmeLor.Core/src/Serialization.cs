/*
 * JSON and binary serialization helpers. Every JSON call builds fresh System.Text.Json options
 * holding the shared converter list and a resolver whose modifier drops DoNotSerialize properties;
 * filling an existing object swaps in PopulateTypeInfoResolver. JSON reads either rethrow when
 * strict or log and return a fallback value. Binary reads and writes wrap the stream in
 * CoreBinaryReader or CoreBinaryWriter so the ISerializeBinary object sees the chosen version
 * settings.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ObmeLor.Core
{
    public static class Serialization
    {
        /// <summary>
        /// Public modifier that, for object types, removes properties without a setter so only
        /// writable members are read or written; the list is built with ToList first so Properties
        /// is not changed while the Where query walks it.
        /// </summary>
        public static void WritablePropertiesOnly(JsonTypeInfo typeInfo)
        {
            if (typeInfo.Kind == JsonTypeInfoKind.Object)
            {
                var propertiesToRemove = typeInfo.Properties
                    .Where(x => x.Set == null)
                    .ToList();
                    
                foreach (JsonPropertyInfo propertyInfo in propertiesToRemove)
                {
                    typeInfo.Properties.Remove(propertyInfo);
                }
            }
        }
        
        /// <summary>
        /// Applied to every options object; drops properties carrying DoNotSerialize, checking only
        /// attributes declared directly because of the false argument.
        /// </summary>
        private static void DoNotSerializeModifier(JsonTypeInfo typeInfo)
        {
            if (typeInfo.Kind == JsonTypeInfoKind.Object)
            {
                
                var propertiesToRemove = typeInfo.Properties
                    .Where(x => x.AttributeProvider?.IsDefined(typeof(DoNotSerialize), false) ?? false)
                    .ToList();
                    
                foreach (JsonPropertyInfo propertyInfo in propertiesToRemove)
                {
                    typeInfo.Properties.Remove(propertyInfo);
                }

                // A sub-object behind a getter (a link made by InitializeField) is read into the
                // instance the getter creates, so it survives a round trip.
                foreach (var propertyInfo in typeInfo.Properties.Where(x => x.Set == null && typeof(ISubObject).IsAssignableFrom(x.PropertyType)))
                    propertyInfo.ObjectCreationHandling = JsonObjectCreationHandling.Populate;
            }
        }
        
        private static JsonSerializerOptions SerializerSettings(bool indented = true, bool populateObject = false)
        {
            return CreateSerializerSettings(indented, populateObject);
        }

        public static JsonSerializerOptions CreateSerializerSettings(bool indented = true, bool populateObject = false)
        {
            // A fresh options object per call, so the populating resolver and the plain one are
            // never mixed on one instance.
            var settings = new JsonSerializerOptions();
            foreach (var converter in DefaultConverters)
            {
                settings.Converters.Add(converter);
            }
            
            if (populateObject)
            {
                settings.TypeInfoResolver = new PopulateTypeInfoResolver(new DefaultJsonTypeInfoResolver());
            }
            else
            {
                settings.TypeInfoResolver = new DefaultJsonTypeInfoResolver();
            }

            // The modifier wraps whichever resolver was chosen, so populate mode drops the same
            // properties.
            settings.TypeInfoResolver = settings.TypeInfoResolver.WithAddedModifier(DoNotSerializeModifier);
            
            settings.WriteIndented = indented;
            return settings;
        }
        
        /// <summary>
        /// Extension form; compact output by default, unlike CreateSerializerSettings which
        /// defaults to indented.
        /// </summary>
        public static string Serialize(this object o, bool indented = false)
        {
            var settings = SerializerSettings(indented);
            return JsonSerializer.Serialize(o, settings);
        }
        
        public static void Serialize(object o, Stream stream, bool indented = false)
        {
            var settings = SerializerSettings(indented);
            JsonSerializer.Serialize(stream, o, settings);
        }
        
        /// <summary>
        /// A null stream gives default. Any failure is rethrown when strict; otherwise it is logged
        /// under the current client user ID and default is returned, so callers cannot tell a
        /// failure from a JSON null.
        /// </summary>
        public static T? Deserialize<T>(Stream? stream, bool strict = false)
        {
            if (stream == null)
            {
                return default;
            }

            T? result;
            try
            {
                var settings = SerializerSettings();
                result = JsonSerializer.Deserialize<T>(stream, settings);
            }
            catch (Exception ex)
            {
                if (strict)
                {
                    throw;
                }
                Logger.Send(LogType.Error, Clients.ClientFactory.UserID, $"Error in Deserialize<{typeof(T)}>(): {ex.Message}");
                return default;
            }
            return result;
        }

        /// <summary>
        /// Unlike the other readers, exceptions from the serializer are not caught here.
        /// </summary>
        public static object? Deserialize(Type type, Stream? stream)
        {
            if (stream == null)
            {
                return null;
            }
            
            var settings = SerializerSettings();
            return JsonSerializer.Deserialize(stream, type, settings);
        }
        
        /// <summary>
        /// Blank or whitespace input returns default. On a non-strict failure the error is logged
        /// and a usable value is substituted: an empty array for array types, else an instance made
        /// through a possibly non-public parameterless constructor, else default when that
        /// construction throws. For example, bad JSON for int[] yields an empty int[].
        /// </summary>
        public static T? Deserialize<T>(this string? json, bool strict = false)
        {
            T? result;
            result = default;
            if (string.IsNullOrWhiteSpace(json))
            {
                return result;
            }

            try
            {
                var settings = SerializerSettings();
                if (typeof(T).IsArray)
                {
                    result = JsonSerializer.Deserialize<T>(json, settings);
                }
                else
                {
                    result = JsonSerializer.Deserialize<T>(json, settings);
                }
            }
            catch (Exception E)
            {
                if (strict)
                {
                    throw;
                }
                CoreUtils.LogException("", E);
                // Store/handle the error
                if (typeof(T).IsArray)
                {
                    result = (T)(object)Array.CreateInstance(typeof(T).GetElementType(), 0);
                }
                else
                {
                    try
                    {
                        result = (T?)Activator.CreateInstance(typeof(T), true);
                    }
                    catch (Exception)
                    {
                        result = default;
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// Fills obj in place: the thread-static target is set just before the call, so the root
        /// object the serializer creates is obj itself while nested objects are created normally.
        /// The return value is discarded because the data lands in obj.
        /// </summary>
        public static void DeserializeInto<T>(string? json, T? obj, bool strict = false)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            try
            {
                var settings = SerializerSettings(true, true);
        
                PopulateTypeInfoResolver.t_populateObject = obj;
                if (typeof(T).IsArray)
                {
                    JsonSerializer.Deserialize<T>(json, settings);
                }
                else
                {
                    JsonSerializer.Deserialize<T>(json, settings);
                }
                return;
            }
            catch (Exception E)
            {
                if (strict)
                {
                    throw;
                }
                CoreUtils.LogException("", E);
                return;
            }
            finally
            {
                // Cleared in finally so a target left unused, for example when the JSON is the
                // literal null or parsing fails first, cannot leak into a later deserialization on
                // the same thread.
                PopulateTypeInfoResolver.t_populateObject = null;
            }
        }
        

        /// <summary>
        /// Same fallback rules as the generic string overload, but the starting value is
        /// CoreUtils.GetDefault(T) and failures are not logged.
        /// </summary>
        public static object? Deserialize(Type T, string? json, bool strict = false)
        {
            object? result = CoreUtils.GetDefault(T);
            if (string.IsNullOrWhiteSpace(json))
            {
                return result;
            }

            try
            {
                var settings = SerializerSettings();
                if (T.IsArray)
                {
                    result = JsonSerializer.Deserialize(json, T, settings);
                }
                else
                {
                    result = JsonSerializer.Deserialize(json, T, settings);
                }
            }
            catch (Exception)
            {
                if (strict)
                {
                    throw;
                }

                // Store/handle the error
                if (T.IsArray)
                {
                    result = Array.CreateInstance(T.GetElementType(), 0);
                }
                else
                {
                    try
                    {
                        result = Activator.CreateInstance(T, true);
                    }
                    catch (Exception)
                    {
                        result = CoreUtils.GetDefault(T);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Copied into every options object in this order; System.Text.Json picks the first
        /// converter whose CanConvert accepts a type, so the order decides which wins when several
        /// match. The list is read at each options build, so converters added later apply to later
        /// calls.
        /// </summary>
        public static List<JsonConverter> DefaultConverters { get; } = new()
        {
            new CoreTableJsonConverter(),
            new FilterJsonConverter(),
            new ColumnJsonConverter(),
            new ColumnsJsonConverter(),
            new SortOrderJsonConverter(),
            new ObmeLor.Clients.MultiQueryRequestConverter(),
            new UserPropertiesJsonConverter(),
            new ValueTupleJsonConverter(),
            new TypeJsonConverter(),
            new PolymorphicConverter(),
            new ObjectConverter()
        };
        
        /// <summary>
        /// Serializes into a memory buffer and returns a copy of its contents.
        /// </summary>
        public static byte[] WriteBinary(this ISerializeBinary obj, BinarySerializationSettings settings)
        {
            using var writer = new MemoryStream();
            obj.SerializeBinary(new CoreBinaryWriter(writer, settings));
            return writer.ToArray();
        }

        public static void WriteBinary(this ISerializeBinary obj, Stream stream, BinarySerializationSettings settings)
        {
            obj.SerializeBinary(new CoreBinaryWriter(stream, settings));
        }

        public static T? ReadBinary<T>(byte[] data, BinarySerializationSettings settings) where T : ISerializeBinary, new()
        {
            return (T?)ReadBinary(typeof(T), data, settings);
        }
        
        public static T? ReadBinary<T>(Stream stream, BinarySerializationSettings settings) where T : ISerializeBinary, new()
        {
            return (T?)ReadBinary(typeof(T), stream, settings);
        }
        
        public static object? ReadBinary(Type T, byte[] data, BinarySerializationSettings settings)
        {
            using var reader = new MemoryStream(data);
            return ReadBinary(T, reader, settings);
        }
            
        /// <summary>
        /// Needs a public parameterless constructor and a type implementing ISerializeBinary; the
        /// new instance reads its own fields from the stream using the given version settings.
        /// </summary>
        public static object? ReadBinary(Type T, Stream stream, BinarySerializationSettings settings)
        {
            var result = Activator.CreateInstance(T) as ISerializeBinary;
            result!.DeserializeBinary(new CoreBinaryReader(stream, settings));
            return result;
        }
    }

    public class SerialisationException: Exception
    {
        public SerialisationException(String message) : base(message) { }
    }
}
