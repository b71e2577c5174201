/*
 * Models an ordering of T as a primary expression with a direction plus a list of secondary
 * orderings, and carries it through several forms. AsOData renders it as text, SerializationInfo
 * and CoreBinaryWriter store it for the serialization layers, and SortOrderJsonConverter writes
 * and reads it as JSON. SortOrder.Create builds the generic form for a concrete type chosen at run
 * time. Each form stores the Thens after the primary entry and rebuilds them recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeLor.Core
{
    public static class SortOrder
    {
        /// <summary>
        /// The expression is written against T, but the result is a SortOrder of concrete built
        /// from the expression's dotted property path through the string constructor, so concrete
        /// must derive from or implement T.
        /// </summary>
        public static ISortOrder Create<T>(Type concrete, Expression<Func<T, object>> expression, SortDirection direction = SortDirection.Ascending)
        {
            if (!typeof(T).IsAssignableFrom(concrete))
                throw new Exception("Columns: " + CoreUtils.EntityName(concrete) + " does not implement " + CoreUtils.EntityName(typeof(T)));

            Type type = typeof(SortOrder<>).MakeGenericType(concrete);
            var property = CoreUtils.GetFullPropertyName(expression, ".");

            return Activator.CreateInstance(type, property, direction) as ISortOrder;
        }
    }

    public class SortOrder<T> : SerializableExpression<T>, ISortOrder, ISerializeBinary
    {

        public SortDirection Direction { get; set; }

        /// <summary>
        /// Secondary orderings are applied in list order after the primary one, and each may have
        /// its own Thens.
        /// </summary>
        public List<SortOrder<T>> Thens { get; private set; }

        IEnumerable<ISortOrder> ISortOrder.Thens => Thens;

        /// <summary>
        /// A sort order for a different entity type is silently ignored, and the root is returned
        /// either way.
        /// </summary>
        ISortOrder ISortOrder.ThenBy(ISortOrder sortOrder)
        {
            if (sortOrder is SortOrder<T> typedSortOrder)
            {
                Thens.Add(typedSortOrder);
            }
            return this;
        }

        /// <summary>
        /// Returns this rather than the new entry, so chained ThenBy calls add siblings to the same
        /// list instead of nesting them.
        /// </summary>
        public SortOrder<T> ThenBy(Expression<Func<T, object>> expression, SortDirection direction = SortDirection.Ascending)
        {
            var thenby = new SortOrder<T>(expression, direction);
            Thens.Add(thenby);
            return this;
        }

        /// <summary>
        /// Used by deserialization, which fills in the expression afterwards.
        /// </summary>
        public SortOrder()
        {
            Thens = new List<SortOrder<T>>();
            Direction = SortDirection.Ascending;
        }

        public SortOrder(Expression<Func<T, object?>> expression, SortDirection direction = SortDirection.Ascending)
            : base(expression)
        {
            Thens = new List<SortOrder<T>>();
            Direction = direction;
        }


        public SortOrder(string property, SortDirection direction = SortDirection.Ascending)
        {
            Thens = new List<SortOrder<T>>();
            Direction = direction;

            // The property path is resolved through the schema registered for T, and the schema's
            // expression becomes the sort expression.
            var def = DatabaseSchema.Property(typeof(T), property);
            Expression = def.Expression();
        }

        public SortOrder(SerializationInfo info, StreamingContext context) { Deserialize(info, context); }

        /// <summary>
        /// Converts by serializing, replacing every occurrence of Entity's name with T's name in
        /// the text, and deserializing as SortOrder of T; null stays null.
        /// </summary>
        public static explicit operator SortOrder<T>(SortOrder<Entity>? v)
        {
            if (v == null)
            {
                return null;
            }

            return Serialization.Deserialize<SortOrder<T>>(
                Serialization.Serialize(v).Replace(CoreUtils.EntityName(typeof(Entity)), CoreUtils.EntityName(typeof(T)))
                );
        }

        public string AsOData()
        {
            var directions = new Dictionary<SortDirection, string>()
            {
                { SortDirection.Ascending, "asc"},
                { SortDirection.Descending, "desc"}
            };

            var name = "";
            // A member path such as Customer.Name is written with '/' separators, and any other
            // expression falls back to its ToString text.
            if (CoreUtils.TryFindMemberExpression(Expression, out var member))
            {
                name = CoreUtils.GetFullPropertyName(member, "/");
            }
            else
            {
                name = Expression.ToString();
            }
            // Example: a descending sort on Customer.Name with one ascending Then on Date renders
            // as "Customer/Name desc, Date asc". Thens are appended in list order with their own
            // nested Thens, and empty strings are skipped.
            var result = string.Format("{0} {1}", name, directions[Direction]);

            if ((Thens != null) && (Thens.Count > 0))
            {
                foreach (var then in Thens)
                {
                    var str = then.AsOData();
                    if(!string.IsNullOrEmpty(str))
                        result = string.Format("{0}, {1}", result, str);
                }
            }

            return result;
        }

        public override string ToString()
        {
            return AsOData();
        }

        /// <summary>
        /// Column names come out depth-first: this entry's column, then every column of each Then
        /// in list order.
        /// </summary>
        public IEnumerable<string> ColumnNames()
        {
            yield return CoreUtils.ExpressionToString(typeof(T), Expression);
            foreach (var then in Thens)
            {
                var cols = then.ColumnNames();
                foreach (var col in cols)
                {
                    yield return col;
                }
            }
        }

        #region Serialization

        public override void Serialize(SerializationInfo info, StreamingContext context)
        {
            // Direction is stored by name, and Thens are stored only when there are any;
            // Deserialize expects the same keys.
            info.AddValue("Direction", Direction.ToString());
            if (Thens.Count > 0)
            {
                info.AddValue("Thens", Thens);
            }
        }

        public override void Deserialize(SerializationInfo info, StreamingContext context)
        {
            Direction = (SortDirection)Enum.Parse(typeof(SortDirection), (string)info.GetValue("Direction", typeof(string))!);

            // When the Thens entry is absent GetValue throws, which is read as meaning there are
            // no secondary orderings.
            try
            {
                Thens = (List<SortOrder<T>>)info.GetValue("Thens", typeof(List<SortOrder<T>>))!;
            }
            catch
            {
                Thens = new List<SortOrder<T>>();
            }
        }

        #endregion

        #region BinarySerialize

        public void SerializeBinary(CoreBinaryWriter writer)
        {
            // The layout is the expression, the direction as one byte, an int count, then each
            // Then in the same layout recursively. DeserializeBinary must read in exactly this
            // order.
            CoreUtils.SerialiseExpression(writer, typeof(T), Expression, false);
            writer.Write((byte)Direction);
            writer.Write(Thens.Count);
            foreach (SortOrder<T> sortorder in Thens)
            {
                sortorder.SerializeBinary(writer);
            }
        }

        public void DeserializeBinary(CoreBinaryReader reader)
        {
            Expression = CoreUtils.DeserialiseExpression(reader, typeof(T));
            Direction = (SortDirection)reader.ReadByte();

            // Existing Thens are discarded, so reading replaces the list rather than adding to it.
            Thens.Clear();
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                var item = new SortOrder<T>();
                item.DeserializeBinary(reader);
                Thens.Add(item);
            }
        }

        #endregion
    }

    public static class SortOrderSerialization
    {
        public static SortOrder<T>? ReadSortOrder<T>(this CoreBinaryReader reader)
        {
            // A leading boolean marks whether a sort order follows; Write below writes false for
            // null, or true followed by the body.
            if(reader.ReadBoolean())
            {
                var result = new SortOrder<T>();
                result.DeserializeBinary(reader);
                return result;
            }
            return null;
        }

        public static void Write<T>(this CoreBinaryWriter writer, SortOrder<T>? sortOrder)
        {
            if(sortOrder == null)
            {
                writer.Write(false);
            }
            else
            {
                writer.Write(true);
                sortOrder.SerializeBinary(writer);
            }
        }
    }

    public class SortOrderJsonConverter : CustomJsonConverter<ISortOrder>
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(ISortOrder).IsAssignableFrom(objectType);
        }

        public override ISortOrder Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return null;

            var type = typeToConvert;
            var property = "";
            var direction = SortDirection.Ascending;
            var thens = new List<ISortOrder>();

            // Each loop step reads a property name, then advances to that property's value.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                var prop = reader.GetString();
                reader.Read();

                if (string.Equals(prop, "$type"))
                {
                    var typestr = reader.GetString();
                    if (!string.IsNullOrWhiteSpace(typestr))
                    {
                        var resolved = Type.GetType(typestr!);
                        // A $type that does not resolve, is not an ISortOrder or does not fit the
                        // requested type falls back to typeToConvert.
                        type = resolved != null
                               && typeof(ISortOrder).IsAssignableFrom(resolved)
                               && typeToConvert.IsAssignableFrom(resolved)
                            ? resolved
                            : typeToConvert;
                    }
                }
                else if (string.Equals(prop, "Expression"))
                {
                    property = reader.GetString();
                }
                else if (string.Equals(prop, "Direction"))
                {
                    direction = ReadEnum<SortDirection>(ref reader);
                }
                else if (string.Equals(prop, "Thens"))
                {
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    {
                        // Nested entries are read with ISortOrder as the requested type, so their
                        // own $type picks the concrete class.
                        var then = Read(ref reader, typeof(ISortOrder), options);
                        if (then != null)
                        {
                            thens.Add(then);
                        }
                    }
                }
            }

            // The expression text is parsed into a member expression, and its dotted path is
            // passed to the (string, SortDirection) constructor of the chosen type.
            var expression = CoreUtils.StringToExpression(property) as MemberExpression;

            var result =
                Activator.CreateInstance(type, CoreUtils.GetFullPropertyName(expression, "."), direction) as
                    ISortOrder;
            // Thens are attached through ISortOrder.ThenBy, which keeps only entries of the same
            // generic type.
            foreach (var then in thens)
            {
                result.ThenBy(then);
            }

            return result!;
        }

        public override void Write(
            Utf8JsonWriter writer,
            ISortOrder value,
            JsonSerializerOptions options)
        {
            // The entity type is taken from the value's first generic argument and used to render
            // the expression as text.
            var
                entitytype = value.GetType().GenericTypeArguments[0];
            
            var expression = value.Expression;
            var property = CoreUtils.ExpressionToString(entitytype, expression, true);
            
            var direction = value.Direction;

            writer.WriteStartObject();
            writer.WriteString("$type", value.GetType().FullName!);
            writer.WriteString("Expression", property);
            // Direction is written as an integer, which ReadEnum reads back.
            writer.WriteNumber("Direction", (int)direction);
            if (value.Thens.Any())
            {
                writer.WritePropertyName("Thens");
                writer.WriteStartArray();
                foreach (var then in value.Thens)
                {
                    Write(writer, then, options);
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }
    }
}
