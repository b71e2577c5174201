/*
 * Stores and reads entity objects in one SQLite database and turns the core filter, column, sort
 * and formula objects into SQL text. Reads and writes go through read or write accessors created
 * per call, and their trace events are forwarded to Logger, so the statements they run are logged.
 * Queries start in PrepareSelectNonGeneric, which resolves each requested column through
 * LoadFieldsAndTables into a field map of SQL expressions plus a list of LEFT OUTER JOINs; the
 * filter and sort clauses are then built from that same map, and every part adds parameters to one
 * shared command, whose names @p0, @p1 and so on follow the parameter count. Values pass through
 * Encode on the way in and Decode on the way out, with defaults such as zero, false or Guid.Empty
 * stored as NULL. Deletions record the removed rows and cascaded changes in a Deletion entity that
 * Recover can replay, and byte[] properties marked for external storage are kept in files beside
 * the database instead of in table columns.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Data.SQLite;
using System.Reflection;
using Quickenshtein;
using ObmeLor.Core;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Concurrent;
using System.Collections;

namespace ObmeLor.Database.SQLite;

/// <summary>
/// Implements IProvider over the database whose location comes from the factory's URL; the factory
/// also supplies the cascade and set-null maps used when deleting.
/// </summary>
public class SQLiteProvider : IProvider
{
    /// <summary>
    /// Source of the database path (URL) and of the _cascades and _setNulls maps that CascadeDelete
    /// and AddDeletionType consult.
    /// </summary>
    private SQLiteProviderFactory Factory;

    /// <summary>
    /// Number of parent IDs placed in one IN list when DeleteEntity and SetNullEntity query child
    /// rows; 250 IDs run as batches of 100, 100 and 50.
    /// </summary>
    private const int deleteBatchSize = 100;

    /// <summary>
    /// Internal, so only code in this assembly creates providers, each bound to the factory that
    /// holds its settings.
    /// </summary>
    internal SQLiteProvider(SQLiteProviderFactory factory)
    {
        Factory = factory;
    }
    
    /// <summary>
    /// Receives every traced statement and all error and timing messages; it is used without a null
    /// check, so it must be set before any database call.
    /// </summary>
    public Logger Logger { get; set; }

    /// <summary>
    /// Classifies a traced statement as an update when its upper-cased text starts with one of the
    /// write keywords, otherwise as a query, and logs it with a trailing semicolon. Once a keyword
    /// has matched, later non-matching keywords keep the Update type, so the order of the keywords
    /// does not change the outcome.
    /// </summary>
    private void Connection_Trace(object sender, TraceEventArgs e)
    {
        var type = LogType.Query;
        foreach (string s in new[] { "INSERT ", "UPDATE ", "DELETE ", "ALTER ", "DROP ", "CREATE ", "VACUUM" })
        {
            type = e.Statement.ToUpper().StartsWith(s) ? LogType.Update : type;
        }
        Logger.Send(type, "", e.Statement + ";");
    }
    
    /// <summary>
    /// Opens a read accessor on the factory's database and hooks Connection_Trace so its statements
    /// reach the logger; callers dispose the accessor through using blocks.
    /// </summary>
    internal SQLiteReadAccessor GetReadAccess()
    {
        var result = new SQLiteReadAccessor(Factory.URL);
        result.Connection.Trace += Connection_Trace;
        return result;
    }

    /// <summary>
    /// Opens a write accessor on the factory's database and hooks Connection_Trace so its
    /// statements reach the logger; callers dispose it through using blocks.
    /// </summary>
    internal SQLiteWriteAccessor GetWriteAccess()
    {
        var result = new SQLiteWriteAccessor(Factory.URL);
        result.Connection.Trace += Connection_Trace;
        return result;
    }
    
    /// <summary>
    /// Runs one statement that returns no rows on the caller's open writer and returns the affected
    /// row count; any exception reaches the caller.
    /// </summary>
    internal int ExecuteSQL(SQLiteWriteAccessor writer, string statement)
    {
        int result = 0;

        try
        {
            using (SQLiteCommand command = writer.CreateCommand())
            {
                command.CommandText = statement;
                result = command.ExecuteNonQuery();
            }
        }
        catch
        {
            throw;
        }

        return result;
    }

    /// <summary>
    /// The generic DeleteEntity&lt;T&gt;, found once per provider so DeleteEntity(Type, ...) can
    /// close it over a type known only at run time; Single requires exactly one generic non-public
    /// instance method of that name.
    /// </summary>
    private readonly MethodInfo _deleteEntitiesMethod = typeof(SQLiteProvider).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Single(x => x.Name == "DeleteEntity" && x.IsGenericMethod);
    
    /// <summary>
    /// The generic SetNullEntity&lt;T&gt;, found once per provider so SetNullEntity(Type, ...) can
    /// close it over a runtime type; Single requires exactly one generic method of that name.
    /// </summary>
    private readonly MethodInfo _setNullEntityMethod = typeof(SQLiteProvider).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Single(x => x.Name == "SetNullEntity" && x.IsGenericMethod);

    /// <summary>
    /// SQL expression that yields a random lowercase GUID string in the 8-4-4-4-12 layout: 4, 2, 2,
    /// 2 and 6 random bytes give the five groups, the third group starts with '4' followed by three
    /// hex digits, and the fourth starts with A, B, 8 or 9 picked by abs(random()) % 4.
    /// </summary>
    public static readonly string RANDOMGUID = "lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || '4' || substr(hex( randomblob(2)), 2) || '-' || substr('AB89', 1 + (abs(random()) % 4) , 1)  || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))";

    /// <summary>
    /// Runs raw SQL on a read connection and returns every row as an object array of the result's
    /// width; values are returned as the SQLite driver produces them, without Decode, and
    /// exceptions reach the caller.
    /// </summary>
    public IEnumerable<object[]> List(string sql)
    {
        List<object[]> result = new List<object[]>();
        using (SQLiteReadAccessor connection = GetReadAccess())
        using (SQLiteCommand command = connection.CreateCommand())
        {
            command.CommandText = sql;
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                // The column count is taken once from the schema so every row array has the same
                // length.
                int count = reader.GetColumnSchema().Count;
                // Each step of the enumeration moves the reader to its next row, and GetValues
                // then copies that current row.
                foreach (var item in reader)
                {
                    var values = GetValues(reader, count);
                    result.Add(values);
                }

                reader.Close();
            }
        }

        return result;
    }

    /// <summary>
    /// Runs raw SQL and returns a CoreTable whose columns take the SQLite-reported types, with each
    /// value passed through Decode for that type. Errors are logged, not thrown: the result is null
    /// when the failure comes before the reader opens, and otherwise holds the rows read so far.
    /// </summary>
    public CoreTable Query(string sql)
    {
        CoreTable result = null;
        try
        {
            using (SQLiteReadAccessor connection = GetReadAccess())
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    result = new CoreTable();
                    foreach (var schema in reader.GetColumnSchema())
                    {
                        // Column types come from the reader schema, and Decode later converts each
                        // raw value to exactly these types.
                        result.Columns.Add(new CoreColumn(schema.DataType, schema.ColumnName));
                    }

                    var count = reader.GetColumnSchema().Count;
                    
                    while (reader.Read())
                    {
                        var row = result.NewRow(false);
                        for (int i = 0; i < count; i++)
                        {
                            ReadAndDecodeValue(result, reader, row, i);
                        }

                        result.Rows.Add(row);
                    }

                    reader.Close();
                }
            }
        }
        catch (Exception err)
        {
            Logger.Send(LogType.Error, "", $"Exception in Query({sql})\nMessage: {err.Message}\nStackTrace: {err.StackTrace}");
        }

        return result;
    }
    
    
    /// <summary>
    /// Runs an update query
    /// </summary>
    /// <param name="sql">SQL Statement</param>
    /// <returns>The number of rows updated, or -1 if failed</returns>
    public int Update(string sql)
    {
        // Starts at -1 so a failed statement, which is only logged, reports -1 to the caller.
        int result = -1;
        try
        {
            using (SQLiteWriteAccessor connection = GetWriteAccess())
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                result = command.ExecuteNonQuery();
            }
        }
        catch (Exception err)
        {
            Logger.Send(LogType.Error, "", $"Exception in Query({sql})\nMessage: {err.Message}\nStackTrace: {err.StackTrace}");
        }

        return result;
    }

    public bool TableExists<T>()
    {
        return TableExists(typeof(T));
    }
    
    /// <summary>
    /// The table name is the last dot-separated part of the entity name, so an entity named
    /// A.B.Item maps to table Item.
    /// </summary>
    public bool TableExists(Type t)
    {
        return TableExists(CoreUtils.EntityName(t).Split('.').Last());
    }
    
    public bool TableExists(string name)
    {
        bool result = false;
        using (SQLiteReadAccessor connection = GetReadAccess())
        using (SQLiteCommand command = connection.CreateCommand())
        {
            // sqlite_master lists the schema objects; the name is bound as a parameter, and any
            // matching row means the table exists.
            command.CommandText = "select name from sqlite_master where type='table' and name=@name;";
            command.Parameters.AddWithValue("@name", name);
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                result = reader.HasRows;
                reader.Close();
            }
        }

        return result;
    }

    public CoreTable GetTable<T>()
    {
        return GetTable(typeof(T));
    }

    /// <summary>
    /// Reads every row of the type's table, or returns null when the table is missing. Column types
    /// come from the entity's properties where a column name matches one, so values decode to the
    /// property types (a Guid stored as text comes back as a Guid), and from the SQLite schema
    /// otherwise. Errors are logged and leave null or a partial table.
    /// </summary>
    public CoreTable GetTable(Type t)
    {
        if (!TableExists(t)) return null;

        var name = CoreUtils.EntityName(t).Split('.').Last();

        CoreTable result = null;
        
        // Lookup from column name to property, used to choose the type each column decodes to.
        var propertymap = CoreUtils.PropertyInfoList(t, p => true, true);
        
        try
        {
            using (SQLiteReadAccessor connection = GetReadAccess())
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "select * from " + name;
                using (SQLiteDataReader reader = command.ExecuteReader()!)
                {
                    result = new CoreTable();

                    foreach (var schema in reader.GetColumnSchema())
                    {
                        if (propertymap.TryGetValue(schema.ColumnName, out var propertyInfo))
                        {
                            result.Columns.Add(new CoreColumn(propertyInfo.PropertyType, schema.ColumnName));
                        }
                        else
                        {
                            result.Columns.Add(new CoreColumn(schema.DataType, schema.ColumnName));
                        }
                    }

                    var count = reader.GetColumnSchema().Count;
                    while (reader.Read())
                    {
                        var row = result.NewRow(false);
                        for (int i = 0; i < count; i++)
                        {
                            ReadAndDecodeValue(result, reader, row, i);
                        }

                        result.Rows.Add(row);
                    }

                    reader.Close();
                }
            }
        }
        catch (Exception err)
        {
            Logger.Send(LogType.Error, "",
                $"Exception in GetTable: {name}\nMessage: {err.Message}\nStackTrace: {err.StackTrace}");
        }

        return result;
    }

    /// <summary>
    /// Same as GetTable(Type) but with no entity to consult, so every column uses the
    /// SQLite-reported type; the name is concatenated into the SQL, and when TableExists does not
    /// find it the method returns null.
    /// </summary>
    public CoreTable GetTable(string name)
    {
        if (!TableExists(name)) return null;

        CoreTable result = null;
        try
        {
            using (SQLiteReadAccessor connection = GetReadAccess())
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "select * from " + name;
                using (SQLiteDataReader reader = command.ExecuteReader()!)
                {
                    result = new CoreTable();

                    foreach (var schema in reader.GetColumnSchema())
                    {
                        result.Columns.Add(new CoreColumn(schema.DataType, schema.ColumnName));
                    }

                    var count = reader.GetColumnSchema().Count;
                    while (reader.Read())
                    {
                        var row = result.NewRow(false);
                        for (int i = 0; i < count; i++)
                        {
                            ReadAndDecodeValue(result, reader, row, i);
                        }

                        result.Rows.Add(row);
                    }

                    reader.Close();
                }
            }
        }
        catch (Exception err)
        {
            Logger.Send(LogType.Error, "",
                $"Exception in GetTable: {name}\nMessage: {err.Message}\nStackTrace: {err.StackTrace}");
        }

        return result;
    }

    public void DropTable<T>()
    {
        DropTable(typeof(T));
    }
    
    public void DropTable(Type t)
    {
        DropTable(CoreUtils.EntityName(t).Split('.').Last());
    }

    /// <summary>
    /// Does nothing when the table does not exist, so a second drop of the same table has no
    /// effect.
    /// </summary>
    public void DropTable(string name)
    {
        if (!TableExists(name)) return;

        using (SQLiteWriteAccessor connection = GetWriteAccess())
        {
            ExecuteSQL(connection, "DROP TABLE " + name);
        }
    }
    
    /// <summary>
    /// Treats both a CLR null and the DBNull that readers return for SQL NULL as missing; the
    /// attribute tells the compiler o is not null whenever this returns false.
    /// </summary>
    private static bool IsNull([NotNullWhen(false)] object? o) => o == null || o is DBNull;

    /// <summary>
    /// Reads a string[] stored in the binary serialization layout written by <see cref="Encode"/>,
    /// accepting only the records that a single string array can consist of.
    /// </summary>
    private static string[] ReadStringArray(byte[] data)
    {
        using (var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
        {
            // The header is 17 bytes: a zero record byte, checked here, then 16 bytes that Encode
            // writes as four Int32 values and that are skipped unchecked.
            if (reader.ReadByte() != 0) // SerializationHeader
                throw new InvalidDataException("Unexpected string[] header");
            reader.ReadBytes(16);
            if (reader.ReadByte() != 17) // ArraySingleString
                throw new InvalidDataException("Unexpected string[] record");
            // Skips the array's object id and reads the element count; a count larger than the
            // whole blob is rejected before the array is allocated.
            reader.ReadInt32();
            int length = reader.ReadInt32();
            if (length < 0 || length > data.Length)
                throw new InvalidDataException("Invalid string[] length");
            var result = new string[length];
            var strings = new Dictionary<int, string>();
            // i advances by the number of elements each record covers, so a null run fills several
            // slots at once; a 13 record followed by the byte 3 moves i from 2 to 5 and leaves
            // slots 2, 3 and 4 null.
            for (int i = 0; i < length;)
            {
                int count;
                switch (reader.ReadByte())
                {
                    case 6: // BinaryObjectString
                        int id = reader.ReadInt32();
                        // Each string is kept under its object id so a later reference record can
                        // reuse it.
                        strings[id] = result[i++] = reader.ReadString();
                        break;
                    case 9: // MemberReference
                        // A reference to an id not seen earlier in the blob yields null for that
                        // element.
                        result[i++] = strings.TryGetValue(reader.ReadInt32(), out var s) ? s : null!;
                        break;
                    case 10: // ObjectNull
                        i++;
                        break;
                    case 13: // ObjectNullMultiple256
                        i += reader.ReadByte();
                        break;
                    case 14: // ObjectNullMultiple
                        count = reader.ReadInt32();
                        if (count < 0)
                            throw new InvalidDataException("Invalid string[] null count");
                        i += count;
                        break;
                    default:
                        throw new InvalidDataException("Unexpected string[] element record");
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Turns a raw SQLite value into the CLR type a column or property expects. NULL becomes an
    /// empty string for strings and the type default otherwise; string arrays and IPackable types
    /// are read from blobs; DateTime, TimeSpan, Guid, bool and enums are parsed from their stored
    /// text; long values pass through; anything else goes through CoreUtils.ChangeType.
    /// </summary>
    public object Decode(object o, Type type)
    {
        // Null handling runs first and returns, so every later branch sees a non-null value.
        if (IsNull(o))
        {
            if (type == typeof(string))
            {
                return "";
            }
            
            return CoreUtils.GetDefault(type);
        }

        // A value that is not a blob gives an empty array for a string[] column instead of an
        // error.
        if (type == typeof(string[]))
        {
            string[] result;
            if (!IsNull(o))
            {
                if (o is byte[] data)
                {
                    result = ReadStringArray(data);
                }
                else
                    return Array.Empty<string>();
            }
            else
                return Array.Empty<string>();
            
            return result;
        }
        else if (CoreUtils.Contains(type.GetInterfaces(), typeof(IPackable)))
        {
            // A new instance is created for every IPackable column, so a non-blob value still
            // yields an empty object rather than null.
            var result = Activator.CreateInstance(type) as IPackable;
            if (!IsNull(o))
            {
                if (o is byte[] data)
                {
                    using (MemoryStream stream = new MemoryStream(data))
                    {
                        result!.Unpack(new BinaryReader(stream));
                    }
                }
            }
            return result;
        }
        else if (type == typeof(DateTime))
        {
            // Empty text maps to DateTime.MinValue, the same value Encode stores as NULL; other
            // text goes through DateTime.Parse.
            return IsNull(o) || string.IsNullOrEmpty(o.ToString()) ? DateTime.MinValue : DateTime.Parse(o.ToString() ?? "");
        }
        else if (type == typeof(TimeSpan))
        {
            if (IsNull(o))
                return TimeSpan.MinValue;
            string value = o.ToString() ?? "";
            // Encode stores a TimeSpan as total hours, so the value 1.5 decodes to 1 hour 30
            // minutes, while text with a colon such as 01:30:00 is parsed directly; text matching
            // neither form falls through to ChangeType below.
            if (double.TryParse(value, out double hours))
                return TimeSpan.FromHours(hours);
            if (value.Contains(':'))
                return TimeSpan.Parse(value);
        }
        else if (type == typeof(Guid))
        {
            return IsNull(o) ? Guid.Empty : Guid.Parse(o.ToString() ?? "");
        }
        else if (type == typeof(bool))
        {
            string value = o.ToString() ?? "";
            // Only "1" or "true" in any letter case count as true, so the "0" Encode writes for
            // false, or any other text, gives false.
            return !IsNull(o) && (value.Equals("1") || value.ToUpper().Equals("TRUE"));
        }
        else if (type.IsEnum)
        {
            // Encode stores enum values as member names, so a stored name parses back to that
            // member; Enum.Parse also accepts numeric text.
            return Enum.Parse(type, o.ToString() ?? "");
        }

        if (IsNull(o))
            return null;

        // Values for long columns are returned as read, without going through ChangeType.
        if (type == typeof(long))
        {
            return o;
        }
        
        return CoreUtils.ChangeType(o, type);
    }

    /// <summary>
    /// Converts a value into what is bound or stored in SQLite, with type naming the target column
    /// type. Text is first parsed into that type; then, when convertToNull is true, default-like
    /// values such as false, empty strings, zero numbers, DateTime.MinValue, a zero TimeSpan and
    /// Guid.Empty become DBNull. Bools become "1" or "0", dates become text, TimeSpans become total
    /// hours, Guids and enums become strings, and string arrays and IPackable values become blobs.
    /// </summary>
    public static object Encode(object o, Type type, bool convertToNull = true)
    {
        // A null target type is treated like a null value and stored as NULL.
        if (IsNull(o) || type == null!)
            return DBNull.Value;

        var oType = o.GetType();

        // An enum target given some other value, such as the int 2 or the text of a member name,
        // is stored as the name Enum.TryParse finds, or as the number text when no member has that
        // value.
        if (type.IsEnum && oType.UnderlyingSystemType != type)
        {
            if (Enum.TryParse(type, o.ToString(), out var value))
                return value.ToString()!;
        }

        // Text input is parsed into the target type first so the type rules below apply to it; "0"
        // for a long becomes 0L and is then stored as NULL when convertToNull is set.
        if (o is string str)
        {
            if (type == typeof(DateTime))
                o = DateTime.Parse(str);
            else if (type == typeof(double))
                o = double.Parse(str);
            else if (type == typeof(float))
                o = float.Parse(str);
            else if (type == typeof(long))
                o = long.Parse(str);
            else if (type.IsEnum)
                o = Enum.Parse(type, str);
            else if (type == typeof(TimeSpan))
            {
                // Text with a colon is read as a TimeSpan and plain numbers as hours, so "2.5"
                // gives 2 hours 30 minutes; text that fails both parses stays a string.
                if (str.Contains(':'))
                {
                    if (TimeSpan.TryParse(str, out TimeSpan value))
                        o = value;
                }
                else if (double.TryParse(str, out double hours))
                    o = TimeSpan.FromHours(hours);
            }
            else if (type == typeof(bool))
                o = Boolean.Parse(str);
            else if (type == typeof(Guid))
                o = Guid.Parse(str);
        }

        if (type == typeof(bool))
        {
            // With convertToNull, false is stored as NULL, so a stored NULL and a stored "0" both
            // decode to false.
            if (convertToNull && o.Equals(false))
                return DBNull.Value;;
            return o.Equals(true) ? "1" : "0";
        }

        // Empty strings become NULL, which Decode turns back into "".
        if (convertToNull && type == typeof(string) && string.IsNullOrEmpty(o.ToString()))
            return DBNull.Value;
        
        if (o is string[] arr)
        {
            // An empty array, or one whose elements are all blank, is stored as NULL regardless of
            // convertToNull.
            if (arr.All(string.IsNullOrWhiteSpace))
            {
                return DBNull.Value;
            }
            using (MemoryStream stream = new MemoryStream())
            {
                // BinaryFormatter is gone on .NET 10, so the layout it wrote, which ReadStringArray
                // reads, is written directly: header, ArraySingleString, a string or null record
                // per element, end record.
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    // Five header writes, the zero record byte and four Int32 values, give the 17
                    // bytes that ReadStringArray checks and skips.
                    writer.Write((byte)0);
                    writer.Write(1);
                    writer.Write(-1);
                    writer.Write(1);
                    writer.Write(0);
                    // The array record byte, object id 1 and the element count follow, which
                    // ReadStringArray reads in that order.
                    writer.Write((byte)17);
                    writer.Write(1);
                    writer.Write(arr.Length);
                    for (int i = 0; i < arr.Length; i++)
                    {
                        if (arr[i] == null)
                            writer.Write((byte)10);
                        else
                        {
                            writer.Write((byte)6);
                            // Each string gets its own object id counting from 2 (element 0 gets
                            // 2, element 1 gets 3), so no id repeats the array's id 1.
                            writer.Write(i + 2);
                            writer.Write(arr[i]);
                        }
                    }
                    // The closing record completes the layout; ReadStringArray stops after the
                    // counted elements and does not read it.
                    writer.Write((byte)11);
                }
                return stream.GetBuffer();
            }
        }
        else if (o is IPackable packable)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // Pack writes the value's own binary form, which Decode hands back to Unpack on a
                // new instance.
                packable.Pack(writer);
                return stream.ToArray();
            }
        }
        
        // Zero values of these five numeric types become NULL only when convertToNull is set;
        // other numeric types such as short or byte pass through unchanged.
        if (convertToNull)
        {
            if (o is double d)
                if (d == 0)
                    return DBNull.Value;
            if (o is float f)
                if (f == 0)
                    return DBNull.Value;
            if (o is int i)
                if (i == 0)
                    return DBNull.Value;
            if (o is long l)
                if (l == 0)
                    return DBNull.Value;
            if (o is decimal dd)
                if (dd == decimal.Zero)
                    return DBNull.Value;
        }
        if (o is DateTime)
        {
            var dateTime = (DateTime)o;
            if (convertToNull && dateTime == DateTime.MinValue)
                return DBNull.Value;
            // The F specifiers drop trailing zero fraction digits, so a whole-second time is
            // written without a fractional part.
            return $"{o:yyyy-MM-dd HH:mm:ss.FFFFFFF}";
        }

        if (o is TimeSpan)
        {
            var timespan = (TimeSpan)o;
            if (convertToNull && timespan.Ticks == 0)
                return DBNull.Value;
            // Stored as a double of total hours, so 90 minutes becomes 1.5.
            return timespan.TotalHours;
        }

        if (o is Guid)
        {
            var value = (Guid)o;
            if (convertToNull && value == Guid.Empty)
                return DBNull.Value;
            return o.ToString() ?? "";
        }

        if (o.GetType().IsEnum)
        {
            return o.ToString() ?? "";
        }

        return o;
    }

    /// <summary>
    /// Renders a value as an SQL literal for text built without parameters. Single quotes are
    /// doubled, so O'Brien becomes 'O''Brien'; dates use the same text layout as Encode, TimeSpans
    /// their total hours with invariant formatting, bools '1' or '0', and IColumn values a
    /// bracketed column name such as [Name].
    /// </summary>
    internal static string EscapeValue(object value)
    {
        if (IsNull(value))
            return "NULL";
        if (value is string || value is Enum || value is Guid)
            return String.Format("'{0}'", value.ToString()?.Replace("'", "''"));
        if (value is string[])
            return String.Format("hex({0})", BitConverter.ToString(Encoding.ASCII.GetBytes(value.ToString() ?? "")).Replace("-", ""));
        if (value is IColumn)
            return "[" + ((IColumn)value).Property + "]";
        if (value is DateTime)
        {
            var dateTime = (DateTime)value;
            return $"'{dateTime:yyyy-MM-dd HH:mm:ss.FFFFFFF}'";
        }
        if (value is TimeSpan)
            return ((TimeSpan)value).TotalHours.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (value is bool)
        {
            if (!((bool)value))
                return "'0'";
            return "'1'";
        }

        // Numbers and other values use invariant culture, so a decimal separator is always written
        // as a point.
        return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Renders text taken from attributes as a literal of the given type. Strings, enums and Guids
    /// are quoted with single quotes doubled, IColumn types become a bracketed name, and DateTime
    /// and TimeSpan text is parsed first; anything else, such as a number, is inserted as written.
    /// </summary>
    internal static string EscapeValue(string value, Type type)
    {
        if (type == typeof(string) || type.IsEnum ||  type == typeof(Guid))
            return "'" + value?.Replace("'", "''") + "'";
        if (type == typeof(string[])) // Serialized Array
            return String.Format("hex({0})", BitConverter.ToString(Encoding.ASCII.GetBytes(value.ToString() ?? "")).Replace("-", ""));
        if (type.GetInterface("IColumn") != null)
            return "[" + value + "]";
        if (type == typeof(DateTime))
        {
            // Unparseable date text falls back to the DateTime.MinValue literal.
            if (!DateTime.TryParse(value, out DateTime dateTime))
                return $"'{DateTime.MinValue:yyyy-MM-dd HH:mm:ss.FFFFFFF}'";
            return $"'{dateTime:yyyy-MM-dd HH:mm:ss.FFFFFFF}'";
        }

        if (type == typeof(TimeSpan))
        {
            // TimeSpan text is converted to hours, so "01:30:00" gives 1.5; unparseable text gives
            // 0.
            if (!TimeSpan.TryParse(value, out TimeSpan timespan))
                return "0";
            return timespan.TotalHours.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return value?.ToString() ?? "";
    }
    
    private static readonly Dictionary<Operator, string> operators = new()
    {
        {Operator.Equals, "{0} = {1}"},
        {Operator.NotEquals, "{0} != {1}"},
        {Operator.Greater, "{0} > {1}"},
        {Operator.GreaterEquals, "{0} >= {1}"},
        {Operator.Less, "{0} < {1}"},
        {Operator.LessEquals, "{0} <= {1}"},
        {Operator.StartsWith, "IFNULL({0},'') LIKE {1} || '%'"},
        {Operator.Contains, "IFNULL({0},'') LIKE '%' || {1} || '%'"},
        {Operator.EndsWith, "IFNULL({0},'') LIKE '%' || {1}"},
        {Operator.In, "{0} IN ({1})"},
        {Operator.NotIn, "{0} NOT IN ({1})"},
        {Operator.InQuery, "{0} IN ({1})"},
        {Operator.NotInQuery, "{0} NOT IN ({1})"},
        {Operator.Regex, "{0} REGEXP {1}" },
        { Operator.Resembles, "RESEMBLES({0},{1})" },
    };

    /// <summary>
    /// Maps a FilterConstant to a SQLite expression evaluated when the query runs; the date
    /// constants start from date(), the current day at midnight, and shift it with SQLite date
    /// modifiers. Constants not listed throw.
    /// </summary>
    private static string GetFilterConstant(FilterConstant constant)
    {
        switch (constant)
        {
            case FilterConstant.Null: return "NULL";
            case FilterConstant.Now: return "datetime()";
            case FilterConstant.TODAY: return "datetime(date())"; // local time
            case FilterConstant.ZERO: return "0";
            case FilterConstant.ONE_WEEK_AGO: return "datetime(date(),'-7 days')";
            case FilterConstant.ONE_WEEK_FUTURE: return "datetime(date(),'+7 days')";
            case FilterConstant.ONE_MONTH_AGO: return "datetime(date(),'-1 month')";
            case FilterConstant.ONE_MONTH_FUTURE: return "datetime(date(),'+1 month')";
            case FilterConstant.THREE_MONTHS_AGO: return "datetime(date(),'-3 months')";
            case FilterConstant.THREE_MONTHS_FUTURE: return "datetime(date(),'+3 months')";
            case FilterConstant.SIX_MONTHS_AGO: return "datetime(date(),'-6 months')";
            case FilterConstant.SIX_MONTHS_FUTURE: return "datetime(date(),'+6 months')";
            case FilterConstant.ONE_YEAR_AGO: return "datetime(date(),'-1 year')";
            case FilterConstant.ONE_YEAR_FUTURE: return "datetime(date(),'+1 year')";

            // 'weekday 0' moves the date forward to the next Sunday, or keeps it when the day is
            // already a Sunday, and the week constants count from there; on a Wednesday, '-6 days'
            // gives that week's Monday and '-13 days' the Monday a week earlier.
            case FilterConstant.STARTWEEKLASTMINUS1: return "datetime(date(), 'weekday 0', '-13 days')"; // Start of Previous Week
            // End constants subtract 0.0001 seconds from the start of the following period, giving
            // the last instant of the period instead of the next midnight.
            case FilterConstant.ENDWEEKLASTMINUS1: return "datetime(date(), 'weekday 0', '-6 days', '-000.0001 seconds')"; // End of Previous Week
            case FilterConstant.STARTWEEKLAST: return "datetime(date(), 'weekday 0', '-6 days')"; // Start of previous week
            case FilterConstant.ENDWEEKLAST: return "datetime(date(), 'weekday 0', '+1 day', '-000.0001 seconds')"; // End of Previous Week
            case FilterConstant.STARTWEEKTHIS: return "datetime(date(), 'weekday 0', '+1 days')"; // Start of Current Week
            case FilterConstant.ENDWEEKTHIS: return "datetime(date(), 'weekday 0', '+8 days', '-000.0001 seconds')"; // End of Current Week

            // Month constants anchor on the first day of the current month: STARTMONTHLAST is that
            // day, STARTMONTHLASTMINUS1 one month earlier and STARTMONTHTHIS one month later.
            case FilterConstant.STARTMONTHLASTMINUS1: return "datetime(date(), 'start of month', '-1 month')";
            case FilterConstant.ENDMONTHLASTMINUS1: return "datetime(date(), 'start of month', '-000.0001 seconds')";
            case FilterConstant.STARTMONTHLAST: return "datetime(date(), 'start of month')";
            case FilterConstant.ENDMONTHLAST: return "datetime(date(), 'start of month', '+1 month', '-000.0001 seconds')";
            case FilterConstant.STARTMONTHTHIS: return "datetime(date(), 'start of month', '+1 month')";
            case FilterConstant.ENDMONTHTHIS: return "datetime(date(), 'start of month', '+2 months', '-000.0001 seconds')";

            // Year constants anchor the same way on the first day of the current year, stepping
            // one year back or forward.
            case FilterConstant.STARTYEARLASTMINUS1: return "datetime(date(), 'start of year', '-1 year')";
            case FilterConstant.ENDYEARLASTMINUS1: return "datetime(date(), 'start of year', '-000.0001 seconds')";
            case FilterConstant.STARTYEARLAST: return "datetime(date(), 'start of year')";
            case FilterConstant.ENDYEARLAST: return "datetime(date(), 'start of year', '+1 year', '-000.0001 seconds')";
            case FilterConstant.STARTYEARTHIS: return "datetime(date(), 'start of year', '+1 year')";
            case FilterConstant.ENDYEARTHIS: return "datetime(date(), 'start of year', '+2 years', '-000.0001 seconds')";

            // Financial-year constants shift the date, take the start of that calendar year, then
            // add six months; with a six-month step back, any date in the second half of a year
            // maps to the midpoint of the same year and any date in the first half to the midpoint
            // of the year before.
            case FilterConstant.STARTFYLAST: return "datetime(date(), '-18 months', 'start of year', '+6 months')";
            case FilterConstant.ENDFYLAST: return "datetime(date(), '-18 months', 'start of year', '+18 months', '-000.0001 seconds')";
            case FilterConstant.STARTFYTHIS: return "datetime(date(), '-6 months', 'start of year', '+6 months')";
            case FilterConstant.ENDFYTHIS: return "datetime(date(), '-6 months', 'start of year', '+18 months', '-000.0001 seconds')";
            case FilterConstant.STARTFYNEXT: return "datetime(date(), '+6 months', 'start of year', '+6 months')";
            case FilterConstant.ENDFYNEXT: return "datetime(date(), '+6 months', 'start of year', '+18 months', '-000.0001 seconds')";

            default: throw new Exception($"FilterConstant.{constant} is not implemented!");
        }
    }

    private static string EncodeParameter(SQLiteCommand command, object value)
    {
        string result = string.Format("@p{0}", command.Parameters.Count);
        command.Parameters.AddWithValue(result, value);
        return result;
    }

    /// <summary>
    /// For queries that compute functions (eg sums), need to provide a default value to rows
    /// which have a null in the field being computed. Unless it's guaranteed to be a non-null
    /// field, which is difficult to guarantee.
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    internal static object? GetColumnDefaultValue(Type type)
    {
        if (type == typeof(string)) return "";
        if (type == typeof(DateTime)) return DateTime.MinValue;
        if (type == typeof(TimeSpan)) return TimeSpan.Zero;
        if (type.IsNumeric()) return 0;
        if (type == typeof(Guid)) return Guid.Empty;
        if (type == typeof(Boolean)) return false;
        // Enums default to the value zero of their underlying type.
        if (type.IsEnum) return Activator.CreateInstance(type);
        return null;
    }

    /// <summary>
    /// Builds the WHERE text for one filter node and then its Ands and Ors, resolving each property
    /// through LoadFieldsAndTables so any needed joins are added to tables and the column
    /// expression comes from fieldmap. Values become parameters on command when useparams is true
    /// and escaped literals otherwise, except that In lists are always parameterised. A null filter
    /// gives an empty string.
    /// </summary>
    public string GetFilterClauseNonGeneric(Type T, SQLiteCommand command, char prefix, IFilter filter, List<Tuple<string, string, string, string>> tables, Dictionary<string, string> fieldmap, List<string> columns, bool useparams)
    {
        if (filter == null) return "";

        string sFilter = "";
        
        if (filter.Operator == Operator.AlwaysTrue)
        {
            // IsNot inverts the constant, so a negated AlwaysTrue gives 1 = 0.
            sFilter = filter.IsNot ? "1 = 0" : "1 = 1";
        }
        else if (filter.Operator == Operator.AlwaysFalse)
        {
            sFilter = filter.IsNot ? "1 = 1" : "1 = 0";
        }
        else
        {
            string column = filter.Property;
            LoadFieldsAndTables(command, T, prefix, fieldmap, tables, columns, Column.Create(T, column), useparams);
            if (fieldmap.ContainsKey(column)) // use calculated fields from XXXX_COLUMNS
                column = fieldmap[column];

            if (filter.Value is CustomFilterValue)
            {
                /*
                     * If the custom filter value is a user-defined value, can do nothing
                     * with it at this point. Maybe some custom caching could be done, or exception
                     * thrown, or treat as empty strings or something, etc. Remote tables will see
                     * other code to prepare these user values.
                     */
                throw new Exception("Custom Filter Value not able to be processed server-side!");
            }
            else if ((filter.Operator == Operator.In) || (filter.Operator == Operator.NotIn))
            {
                // An empty list matches nothing for In and everything for NotIn.
                if (filter.Value is Array { Length: 0 })
                {
                    sFilter = filter.Operator == Operator.In ? "1 = 0" : "1 = 1";
                }
                else if (filter.Value is Guid[] arr)
                {
                    // Guid.Empty is left out of the list because Encode stores it as NULL; when
                    // the list holds it, an IS NULL test is ORed on, so [Empty, g] gives ((col IN
                    // ('g')) or (col IS NULL)).
                    sFilter = string.Format("(" + operators[filter.Operator] + ")", column, string.Join(',', arr.Where(x => x != Guid.Empty).Select(x => $"'{x}'")));
                    if (arr.Contains(Guid.Empty))
                        sFilter = $"({sFilter} or ({column} IS NULL))";
                }
                else if (filter.Value is IEnumerable enumerable)
                {
                    List<object> values = new List<object>();
                    foreach (var item in enumerable)
                    {
                        string name = String.Format("@p{0}", command.Parameters.Count);
                        // Each item is encoded for the filter's type and bound as its own
                        // parameter, giving for example (col IN (@p3,@p4)).
                        command.Parameters.AddWithValue(name, Encode(item, filter.Type));
                        values.Add(name);
                    }
                    sFilter = string.Format("(" + operators[filter.Operator] + ")", column, string.Join(",", values));
                }
            }
            else if ((filter.Operator == Operator.InQuery) || (filter.Operator == Operator.NotInQuery))
            {
                // The sub-query selects only the one column the ISubQuery names, from its own type
                // with prefix A, and adds its parameters to this command.
                if (filter.Value is ISubQuery query)
                {
                    var type = query.GetQueryType();

                    var subColumns = Columns.None(type);
                    var subColumn = query.GetColumn();
                    subColumns.Add(subColumn);
                    
                    string subQuery = PrepareSelectNonGeneric(type, command, 'A', query.GetFilter(), subColumns.Columns(), null, null, null, null, false, useparams);
                    
                    sFilter = string.Format("(" + operators[filter.Operator] + ")", column, subQuery);
                }
            }
            else if ((filter.Operator == Operator.Equals) || (filter.Operator == Operator.NotEquals))
            {
                if (filter.Value is FilterConstant)
                {
                    FilterConstant constant = (FilterConstant)filter.Value;
                    if (constant == FilterConstant.Null)
                    {
                        // Comparing with the Null constant uses IS or IS NOT, because = NULL
                        // matches no row in SQL.
                        sFilter = String.Format("({0} {1} NULL)", column, filter.Operator == Operator.Equals ? "IS" : "IS NOT");
                    }
                    else
                    {
                        // Other constants are inserted as SQL date expressions, for example (col =
                        // datetime()).
                        var value = $"{GetFilterConstant(constant)}";
                        sFilter = String.Format("(" + operators[filter.Operator] + ")", column, value);
                    }
                }
                else
                {
                    var value = Encode(filter.Value, filter.Type);
                    // Encode turns default values into NULL, so Equals 0, false, "" or Guid.Empty
                    // becomes col IS NULL, matching how those values were stored.
                    if (IsNull(value))
                    {
                        sFilter = String.Format("({0} {1} NULL)", column, filter.Operator == Operator.Equals ? "IS" : "IS NOT");
                    }
                    else if (filter.Type == typeof(string[]) && useparams) // string[] field is a blob, so convert it to a string - very slow
                    {
                        // A string array compares the hex text of its encoded blob with
                        // hex(column), so equality is tested on the stored bytes.
                        value = BitConverter.ToString((value as byte[]) ?? Encoding.ASCII.GetBytes(value.ToString() ?? "")).Replace("-", "");
                        string param = EncodeParameter(command, value);
                        sFilter = String.Format("(" + operators[filter.Operator] + ")", String.Format("hex({0})", column), param);
                    }
                    else
                    {
                        // The column is wrapped in IFNULL with the type's default so stored NULLs
                        // compare as that default, giving IFNULL(col,0) = @p2 for an int.
                        string left = $"IFNULL({column},{EscapeValue(GetColumnDefaultValue(filter.Type))})";
                        // Without parameters the original value is escaped, not the encoded one.
                        value = useparams ? EncodeParameter(command, value) : EscapeValue(filter.Value);
                        sFilter = String.Format("(" + operators[filter.Operator] + ")", left, value);
                    }
                }
            }
            else
            {
                // Range and text operators also compare IFNULL(column, default); the Null constant
                // there stands for the type's default value.
                string left = $"IFNULL({column},{EscapeValue(GetColumnDefaultValue(filter.Type))})";
                // convertToNull is false here so a zero or empty value stays a real comparison
                // value instead of NULL, keeping the 0 in col > 0.
                string right = filter.Value is FilterConstant constant
                    ? (constant == FilterConstant.Null ? EscapeValue(GetColumnDefaultValue(filter.Type)) : GetFilterConstant(constant))
                    : (useparams ? EncodeParameter(command, Encode(filter.Value, filter.Type, false)) : EscapeValue(filter.Value));
                
                sFilter = String.Format("(" + operators[filter.Operator] + ")", left, right);
            }

            // NOT wraps only this node's own test, before its Ands and Ors are joined on.
            if (filter.IsNot)
                sFilter = "(NOT " + sFilter + ")";
        }

        bool clause = false;
        // Ands are appended with and and the whole is bracketed, then Ors are appended to that
        // bracketed text, so a node A with Ands [B] and Ors [C] gives ((A and B) or C).
        if (filter.Ands != null && filter.Ands.Any())
        {
            foreach (var f in filter.Ands)
            {
                var clauseFilter = GetFilterClauseNonGeneric(T, command, prefix, f, tables, fieldmap, columns, useparams);
                // Children that produce no text are skipped, so they add no dangling and or or.
                if (!String.IsNullOrEmpty(clauseFilter))
                {
                    sFilter = String.Format("{0} and {1}", sFilter, clauseFilter);
                    clause = true;
                }
            }
            if (clause) sFilter = String.Format("({0})", sFilter);
        }

        clause = false;
        if (filter.Ors != null && filter.Ors.Any())
        {
            foreach (var f in filter.Ors)
            {
                var clauseFilter = GetFilterClauseNonGeneric(T, command, prefix, f, tables, fieldmap, columns, useparams);
                if (!String.IsNullOrEmpty(clauseFilter))
                {
                    sFilter = String.Format("{0} or {1}", sFilter, clauseFilter);
                    clause = true;
                }
            }
            if (clause) sFilter = String.Format("({0})", sFilter);
        }
        
        return sFilter;
    }
    
    private string GetFilterClause<T>(SQLiteCommand command, char prefix, Filter<T>? filter, List<Tuple<string, string, string, string>> tables, Dictionary<string, string> fieldmap, List<string> columns, bool useparams) where T: Entity
    {
        return GetFilterClauseNonGeneric(typeof(T), command, prefix, filter, tables, fieldmap, columns, useparams);
    }
    
    /// <summary>
    /// Builds the ORDER BY text for a sort and its Thens, joined by commas. The sort expression
    /// becomes a dotted property path that is resolved through LoadFieldsAndTables like a filter
    /// column, and text columns get COLLATE NOCASE so ordering ignores letter case.
    /// </summary>
    private string GetSortClauseNonGeneric(Type T, SQLiteCommand command, ISortOrder? sort, char prefix, List<Tuple<string, string, string, string>> tables, Dictionary<string, string> fieldmap, List<string> columns, bool useparams)
    {
        if (sort == null) return "";

        string sSort = "";
        if (sort.Expression != null)
        {
            if (CoreUtils.TryFindMemberExpression(sort.Expression, out var memberExpression))
                sSort = memberExpression!.GetFullPropertyName(".");
            else
                sSort = sort.Expression.ToString() ?? "";

            PropertyInfo pInfo = CoreUtils.GetProperty(T, sSort);
            // Properties marked DoNotSerialize or DoNotPersist, or without a setter, give no sort
            // text.
            if (!(pInfo.GetCustomAttribute<DoNotSerialize>() != null || pInfo.GetCustomAttribute<DoNotPersist>() != null || !pInfo.CanWrite))
            {
                LoadFieldsAndTables(command, T, prefix, fieldmap, tables, columns, Column.Create(T, sSort), useparams);
                if (fieldmap.ContainsKey(sSort)) // use calculated fields from XXXX_COLUMNS
                    sSort = fieldmap[sSort];
                
                // COLLATE NOCASE makes 'apple' and 'Apple' compare as equal when ordering.
                if (sort.Expression.Type.Equals(typeof(string)))
                {
                    sSort = string.Format("{0} COLLATE NOCASE", sSort);
                }

                if (sort.Direction == SortDirection.Ascending)
                    sSort = String.Format("{0} ASC", sSort);
                else
                    sSort = String.Format("{0} DESC", sSort);
            }
            else
                sSort = "";
        }

        foreach (var sfThen in sort.Thens)
        {
            sSort += (", " + GetSortClauseNonGeneric(T, command, sfThen, prefix, tables, fieldmap, columns, useparams));
        }

        return sSort;
    }

    private string GetSortClause<T>(SQLiteCommand command, SortOrder<T>? sort, char prefix, List<Tuple<string, string, string, string>> tables, Dictionary<string, string> fieldmap, List<string> columns, bool useparams)
    {
        return GetSortClauseNonGeneric(typeof(T), command, sort, prefix, tables, fieldmap, columns, useparams);
    }

    /// <summary>
    /// Returns an aggregate template whose {0} is later replaced by the column expression; decimal
    /// sums use DECIMAL_SUM instead of SQL SUM, and Concatenate joins distinct values with
    /// GROUP_CONCAT.
    /// </summary>
    private static string GetCalculation(AggregateCalculation calculation, string columnname, Type TResult) => calculation switch {
        AggregateCalculation.Sum => (TResult == typeof(decimal) ? "DECIMAL_SUM({0})" : "SUM({0})"),
        AggregateCalculation.Count => "COUNT({0})",
        AggregateCalculation.Maximum => "MAX({0})",
        AggregateCalculation.Minimum => "MIN({0})",
        AggregateCalculation.Average => "AVG({0})",
        AggregateCalculation.Concatenate => "GROUP_CONCAT(DISTINCT {0})",
        _ => throw new Exception($"{columnname}.{calculation} is not a valid aggregate")
    };

    /// <summary>
    /// Turns a FormulaAttribute into SQL. Each operand name found in fieldmap is replaced by its
    /// expression and any other name is inserted as written, so it acts as a literal or raw SQL;
    /// NULL operands count as 0.00 in sums and products and as 1.00 as divisors.
    /// </summary>
    private string GetFunction(FormulaAttribute attribute, Dictionary<string, string> fieldmap, string columnname)
    {
        if (attribute.Operator == FormulaOperator.Unknown)
        {
            throw new Exception($"{columnname}.{attribute.Calculator.GetType().Name} is not a valid formula");
        }
        if (attribute.Operator == FormulaOperator.Constant)
        {
            return EscapeValue(attribute.Value);
        }
        if (attribute.Operator == FormulaOperator.Format)
        {
            var value = fieldmap.TryGetValue(attribute.Value, out var v) ? v : attribute.Value;
            // Format modifiers not found in fieldmap become an empty string literal.
            var mods = attribute.Modifiers.Select(x => fieldmap.TryGetValue(x, out var m) ? m : "\"\"");
            return "printf(\"" + value + "\", " + string.Join(", ", mods) + ")";
        }
        if (attribute.Operator == FormulaOperator.Add)
        {
            return string.Format("(IFNULL({0},0.00) + {1})",
                fieldmap.TryGetValue(attribute.Value, out var v1) ? v1 : attribute.Value,
                string.Join(" + ", attribute.Modifiers.Select(x => fieldmap.TryGetValue(x, out var m) ? $"IFNULL({m},0.00)" : $"{x}")));
        }
        if (attribute.Operator == FormulaOperator.Subtract)
        {
            // Modifiers are summed and subtracted as one group, so value a with modifiers b and c
            // gives (IFNULL(a,0.00) - (IFNULL(b,0.00) + IFNULL(c,0.00))).
            return string.Format("(IFNULL({0},0.00) - ({1}))",
                fieldmap.TryGetValue(attribute.Value, out var v2) ? v2 : attribute.Value,
                string.Join(" + ", attribute.Modifiers.Select(x => fieldmap.TryGetValue(x, out var m) ? $"IFNULL({m},0.00)" : $"{x}")));
        }
        if (attribute.Operator == FormulaOperator.Multiply)
        {
            return string.Format("(IFNULL({0},0.00) * {1})",
                fieldmap.TryGetValue(attribute.Value, out var v3) ? v3 : attribute.Value,
                string.Join(" * ", attribute.Modifiers.Select(x => fieldmap.TryGetValue(x, out var m) ? $"IFNULL({m},0.00)" : $"{x}")));
        }
        if (attribute.Operator == FormulaOperator.Divide)
        {
            var result = string.Format("IFNULL({0},0.00)",
                fieldmap.TryGetValue(attribute.Value, out var v4) ? v4 : attribute.Value);
            // Divisions nest left to right, so a with b and c gives ((IFNULL(a,0.00) /
            // IFNULL(b,1.00)) / IFNULL(c,1.00)).
            foreach (var m in attribute.Modifiers)
            {
                result = string.Format("({0} / {1})",
                    result,
                    fieldmap.TryGetValue(m, out var v5) ? $"IFNULL({v5},1.00)" : $"{m}");
            }
            return result;
        }
        if (attribute.Operator == FormulaOperator.Max)
        {
            var rightComponents = attribute.Modifiers.Select(m => fieldmap.TryGetValue(m, out var v6) ? $"IFNULL({v6},0.00)" : $"{m}");
            var leftComponent = fieldmap.TryGetValue(attribute.Value, out var v7) ? v7 : attribute.Value;
            // SQLite's MAX and MIN with several arguments return the largest or smallest argument
            // of each row, not an aggregate over rows.
            return $"MAX({leftComponent}, {string.Join(", ", rightComponents)})";
        }
        if (attribute.Operator == FormulaOperator.Min)
        {
            var rightComponents = attribute.Modifiers.Select(m => fieldmap.TryGetValue(m, out var v6) ? $"IFNULL({v6},0.00)" : $"{m}");
            var leftComponent = fieldmap.TryGetValue(attribute.Value, out var v7) ? v7 : attribute.Value;
            return $"MIN({leftComponent}, {string.Join(", ", rightComponents)})";
        }
        
        throw new Exception($"Calculation Type [{columnname}.{attribute.GetType().Name}] not found");
    }

    /// <summary>
    /// Builds a CASE expression from a ConditionAttribute. The result type is the second type
    /// argument of the calculator's three-argument ICondition interface and is used to escape
    /// literal operands; operands found in fieldmap use their expressions, and the left side is
    /// wrapped in COALESCE with that type's default.
    /// </summary>
    private string GetCondition(ConditionAttribute attribute, Dictionary<string, string> fieldmap, string columnname)
    {
        // The calculator's interfaces are searched by name for an ICondition with three type
        // arguments.
        var iCondition = attribute.Calculator.GetType().GetInterfaces()
            .FirstOrDefault(x => x.Name.StartsWith("ICondition") && x.GenericTypeArguments.Length.Equals(3));
        if (iCondition is null)
        {
            throw new Exception($"Attribute calculate {attribute.Calculator} is not an ICondition");
        }

        var typeResult = iCondition.GenericTypeArguments[1];
        // The default is inserted with C# string formatting, so an int condition gives
        // COALESCE(x,0).
        var defaultValue = CoreUtils.GetDefault(typeResult);

        string left = fieldmap.TryGetValue(attribute.Left, out var vleft) ? vleft : EscapeValue(attribute.Left, typeResult);
        
        string condition = "";
        if (attribute.Condition == Condition.Equals)
            condition = "=";
        else if (attribute.Condition == Condition.NotEquals)
            condition = "<>";
        else if (attribute.Condition == Condition.Greater)
            condition = ">";
        else if (attribute.Condition == Condition.GreaterOrEquals)
            condition = ">=";
        else if (attribute.Condition == Condition.Less)
            condition = "<";
        else if (attribute.Condition == Condition.LessOrEquals)
            condition = "<=";
        else    
            throw new Exception($"{columnname}.{attribute.Calculator.GetType().Name} is not a valid condition");

        string right = fieldmap.TryGetValue(attribute.Right, out var vright) ? vright : EscapeValue(attribute.Right, typeResult);

        string resultTrue = fieldmap.TryGetValue(attribute.True, out var vtrue) ? vtrue : EscapeValue(attribute.True, typeResult);
        string resultFalse = fieldmap.TryGetValue(attribute.False, out var vfalse) ? vfalse : EscapeValue(attribute.False, typeResult);
        
        return $"CASE WHEN COALESCE({left},{defaultValue}) {condition} {right} THEN {resultTrue} ELSE {resultFalse} END";
    }

    /// <summary>
    /// Turns a complex formula node into SQL, recursing through formula and condition nodes. Field
    /// nodes resolve through LoadFieldsAndTables, constant nodes become parameters, escaped
    /// literals or filter constants, and aggregate nodes become a grouped sub-query joined on their
    /// link columns.
    /// </summary>
    public string LoadComplexFormula(SQLiteCommand command, Type type, char prefix, Dictionary<string, string> fieldmap, List<Tuple<string, string, string, string>> tables, List<string> columns, IComplexFormulaNode node, bool useparams)
    {
        if (node is IComplexFormulaAggregateNode aggregate)
        {
            var expression = aggregate.GetExpression();
            var links = aggregate.GetLinks();

            // The aggregated expression is selected under the fixed alias $AGGREGATE_0 beside the
            // link columns, and the aggregates map wraps it with the calculation so the sub-query
            // groups by the links.
            var alias = "$AGGREGATE_0";
            var cols = new List<IBaseColumn>
            {
                expression.ToColumn(alias)
            };
            foreach (var item in links.Keys)
            {
                cols.Add(Column.Create(aggregate.TAggregate, item));
            }
            Dictionary<string, string> aggregates = new()
            {
                {alias, GetCalculation(aggregate.GetCalculation(), alias, aggregate.TResult)}
            };
            
            // The sub-query uses the next prefix letter, B when this query uses A, so its B1 alias
            // cannot clash with the outer A1.
            string subquery = $"({PrepareSelectNonGeneric(aggregate.TAggregate, command, (char)(prefix + 1), aggregate.GetFilter(), cols, null, aggregates, null, null, false, useparams)})";

            // A new join takes the next number after the existing entries, A3 when A1 and A2 are
            // present; an existing entry with the same sub-query and link list is reused instead.
            int aggregateAlias = tables.Count + 1;
            string linkList = string.Join(" , ", links.Keys.Select(x => $"{prefix}{aggregateAlias}.{x}"));
            var aggregateTable = tables.FirstOrDefault(x => x.Item1.Equals(subquery) && x.Item4.Equals(linkList) && !x.Item2.Equals($"{prefix}1"));

            if (aggregateTable == null)
            {
                List<string> constraints = new();
                foreach (var (linkName, linkAlias) in links)
                {
                    // IFNULL on both sides makes NULL links match each other as empty strings.
                    constraints.Add($"IFNULL({prefix}{aggregateAlias}.[{linkName}],'') = IFNULL({prefix}1.[{linkAlias}],'')");
                }
                string sAggregateQuery = $"LEFT OUTER JOIN {subquery} {prefix}{aggregateAlias} ON {string.Join(" AND ", constraints)}";
                aggregateTable = new Tuple<string, string, string, string>(subquery, $"{prefix}{aggregateAlias}", sAggregateQuery, linkList);
                tables.Add(aggregateTable);
            }

            // The value is read from the joined sub-query by its alias, for example
            // A3.[$AGGREGATE_0].
            return $"{aggregateTable.Item2}.[{alias}]";
        }
        
        if (node is IComplexFormulaConstantNode constant)
        {
            var value = constant.GetConstant();
            
            if (value is FilterConstant filterConstant)
            {
                /*
                     * These constants are defined manually for the DB provider,
                     * and the number of types is limited.
                     */
                return GetFilterConstant(filterConstant);
            }
            else if (useparams)
            {
                /*
                     * Use a parameter to incude the value in the sql query, instead of embedding
                     * it directly. This is critical for string-type values, which could in theory
                     * contain special characters to escape the query and inject raw sql.
                     */
                value = Encode(value, type);
                string sParam = string.Format("@p{0}", command.Parameters.Count);
                command.Parameters.AddWithValue(sParam, value);
                return sParam;
            }
            else
            {
                return EscapeValue(value);
            }
        }
        
        if (node is IComplexFormulaFieldNode field)
        {
            IColumn col = Column.Create(type, field.GetField());
            // CheckColumn adds the field to the column list before it is resolved.
            CheckColumn(type, columns, col.Property);
            LoadFieldsAndTables(command, type, prefix, fieldmap, tables, columns, col, useparams);
            return fieldmap[col.Name];
        }

        if (node is IComplexFormulaFormulaNode formula)
        {
            List<string> parameters = new List<string>();

            var op = formula.GetOperator();

            bool first = true;
            foreach (var param in formula.GetOperands())
            {
                var subformula = LoadComplexFormula(command, type, prefix, fieldmap, tables, columns, param, useparams);
                
                // Divide wraps the first operand as IFNULL(x, 0) and later ones as IFNULL(x, 1) so
                // a NULL divisor leaves the running value unchanged; Format operands stay
                // unwrapped, and all others default to 0.00.
                if (op == FormulaOperator.Divide)
                    // first component doesn't get caste
                    parameters.Add($"IFNULL({subformula}, {(first ? 0.0 : 1.0)})"); 
                else if (op == FormulaOperator.Format)
                    // don't cast any of the format components
                    parameters.Add(subformula);
                else
                    parameters.Add("IFNULL(" + subformula + ", 0.00)");

                first = false;
            }

            switch (op)
            {
                case FormulaOperator.Format:
                {
                    // The first Format operand is the printf format string and the rest are its
                    // arguments.
                    var format = parameters.First();
                    var mods = parameters.Skip(1);
                    return $"printf({format}, {string.Join(", ", mods)})";
                }
                case FormulaOperator.Add:
                {
                    // Decimal results go to DECIMAL_* SQL functions instead of the plain
                    // arithmetic operators.
                    if (formula.TResult == typeof(decimal))
                    {
                        // Use decimal sum function
                        return "DECIMAL_ADD(" + string.Join(',', parameters) + ")";
                    }
                    else
                    {
                        // Empty operand lists give the operation's identity, 0.00 for Add and
                        // Subtract and 1.00 for Multiply and Divide; one operand is negated for
                        // Subtract and inverted for Divide, giving (1.00 / IFNULL(x, 0)).
                        if (parameters.Count == 0)
                            return "0.00";
                        return "(" + string.Join('+', parameters) + ")";
                    }
                }
                case FormulaOperator.Subtract:
                {
                    if (formula.TResult == typeof(decimal))
                    {
                        // Use decimal subtraction function
                        return "DECIMAL_SUB(" + string.Join(',', parameters) + ")";
                    }
                    else
                    {
                        if (parameters.Count == 0)
                            return "0.00";
                        if (parameters.Count == 1)
                            return "(-" + parameters[0] + ")";
                        return "(" + string.Join('-', parameters) + ")";
                    }
                }
                case FormulaOperator.Multiply:
                {
                    if (formula.TResult == typeof(decimal))
                    {
                        // Use decimal multiplication function
                        return "DECIMAL_MUL(" + string.Join(',', parameters) + ")";
                    }
                    else
                    {
                        if (parameters.Count == 0)
                            return "1.00";
                        return "(" + string.Join('*', parameters) + ")";
                    }
                }
                case FormulaOperator.Divide:
                {
                    if (formula.TResult == typeof(decimal))
                    {
                        // Use decimal division function
                        return "DECIMAL_DIV(" + string.Join(',', parameters) + ")";
                    }
                    else
                    {
                        if (parameters.Count == 0)
                            return "1.00";
                        if (parameters.Count == 1)
                            return "(1.00 / " + parameters[0] + ")";
                        return "(" + string.Join('/', parameters) + ")";
                    }
                }
                case FormulaOperator.Max:
                {
                    return "MAX(" + string.Join(',', parameters) + ")";
                }
                case FormulaOperator.Min:
                {
                    return "MIN(" + string.Join(',', parameters) + ")";
                }
            }
            
            throw new Exception($"Invalid formula of type {op}.");
        }

        if (node is IComplexFormulaConditionNode condition)
        {
            string left = LoadComplexFormula(command, type, prefix, fieldmap, tables, columns, condition.Left, useparams);
            string right = LoadComplexFormula(command, type, prefix, fieldmap, tables, columns, condition.Right, useparams);
            string resultTrue = LoadComplexFormula(command, type, prefix, fieldmap, tables, columns, condition.True, useparams);
            string resultFalse = LoadComplexFormula(command, type, prefix, fieldmap, tables, columns, condition.False, useparams);
            
            /*
             * These "baked-in" COALESCE statements are equal to the translation
             * of the default-value to SQL (as was done before). This way, the columns
             * can still represent a null value in the DB, giving some freedom for how
             * the data can be queried. If however you wish the value in the database
             * to remain non-null, you can simply specify a default value in the ConditionAttribute.
             * 
             * It would probably be cleaner to implement this with the CASE statement, but this is what
             * the rest of the code base is using, so it's a little more standardised.
             */
            string leftCoalesce = condition.Coalesce != null ? EscapeValue(condition.Coalesce) : EscapeValue(CoreUtils.GetDefault(condition.TCondition));

            // The left side is wrapped in COALESCE with the condition's Coalesce value, or the
            // default of TCondition when none is given, so a NULL left side compares as that
            // value.
            string sCondition = condition.Condition switch
            {
                Condition.Equals => "=",
                Condition.NotEquals => "<>",
                Condition.Greater => ">",
                Condition.GreaterOrEquals => ">=",
                Condition.Less => "<",
                Condition.LessOrEquals => "<=",
                _ => throw new Exception($"{condition.Condition} is not a valid condition")
            };
            
            return $"(CASE WHEN COALESCE({left}, {leftCoalesce}) {sCondition} {right} THEN " +
                   $" {resultTrue} ELSE {resultFalse} END)";
        }

        throw new Exception($"Unknown ComplexFormula type {node.GetType()}");
    }
    
    /// <summary>
    /// Resolves one requested column to an SQL expression stored in fieldmap under the column name,
    /// adding LEFT OUTER JOIN entries to tables when the value lives in another table or sub-query.
    /// Each case returns after filling the map, and columns already mapped are skipped, so a field
    /// named by columns, filter and sort is joined once. The prefix letter names this query's
    /// tables, A1 for the root table with prefix A, and nested sub-queries use the following
    /// letters.
    /// </summary>
    private void LoadFieldsAndTables(SQLiteCommand command, Type type, char prefix, Dictionary<string, string> fieldmap, List<Tuple<string, string, string, string>> tables, List<string> columns, IBaseColumn baseCol, bool useparams)
    {
        if (fieldmap.ContainsKey(baseCol.Name))
        {
            return; 
        }
        
        // Sub-queries for links and aggregates use the next letter so their inner aliases differ
        // from this query's aliases.
        char newprefix = (char)(prefix + 1);
        
        /*
         * CASE 1 - Base Column is a ComplexColumn
         * 
         * If the field is a Complex Column, create the custom expression and end the process,
         * since Complex Columns don't typically refer to other columns of other entities.
         */
        if (baseCol is IComplexColumn complexColumn)
        {
            // Complex column formulas are resolved with useparams false, so their constants are
            // embedded as escaped literals.
            fieldmap[baseCol.Name] = LoadComplexFormula(command, type, prefix, fieldmap, tables, columns, complexColumn.Formula, false);
            return;
        }

        /*
         * If the Base Column is a regular Column, then check if the Base Column is in the schema
         * 
         * Make sure the column is actually defined in the schema.
         * If it is a SubQueryColumn, then the column is a field alias, and won't be explicitly in the schema
         */
        if (baseCol is not IColumn testColumn)
            return;
        
        // DatabaseSchema describes the property; custom and standard properties are handled below,
        // and any other kind, including none, maps the name to itself.
        var prop = DatabaseSchema.Property(type, testColumn.Property);

        if (prop is CustomProperty)
        {
            // Field is a Custom Column - just select it from entire list of data.
            fieldmap[baseCol.Name] = $"{prefix}1.[{testColumn.Property}]";
            return;
        }

        if (prop is StandardProperty sp)
        {
            /* 
             * CASE 2 - Base Column is defined in the Entity itself
             */
            if (sp.Parent == null)
            {
                
                /*
                 * CASE 2A - Field is declared as a Complex Column
                 */
                var attrComplex = sp.GetAttribute<ComplexFormulaAttribute>();
                if (attrComplex != null)
                {
                    var node = attrComplex.Generator.GetFormula();
                    // The generated formula is resolved as a complex column under this property's
                    // name, which is then handled by CASE 1.
                    LoadFieldsAndTables(command, type, prefix, fieldmap, tables, columns, node.ToColumn(baseCol.Name), useparams);
                    return;
                }
                
                /*
                 * CASE 2B - Field is declared as an Aggregate
                 */
                var aggregate = sp.GetAttribute<AggregateAttribute>();
                if (aggregate != null)
                {
                    /*
                     * All "other calculator types" are computed in the SubQuery. For SUM, COUNT, etc,
                     * the value is computed in a subquery. The subquery SELECTs from the table normally,
                     * but also defines a new link in the WHERE that makes it reference the entity that
                     * this data is being computed from.
                     *
                     * In the outer query, the field only selects that value computed by the subquery,
                     * since all of the computation has been pushed through the subquery.
                     */
                    /*
                     * *WARNING* - The current setup used by Aggregate types doesn't include ANY SQL injection protection. This is
                     * okay in the mean time, however once the CoreAggregate type is fully implemented, it will replace this method
                     * of computing and the data will be computed more appropriately. This type will be removed.
                     */
                    if (!aggregate.Calculator.GetType().GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition().Equals(typeof(ICoreAggregate<,>))))
                    {
                        // Only calculators that do not implement ICoreAggregate are built here;
                        // for the others the method returns without a fieldmap entry, so no select
                        // column is produced for them.
                        Dictionary<string, string> aggregates = new()
                        {
                            {aggregate.Aggregate, GetCalculation(aggregate.Calculation, baseCol.Name, baseCol.Type)},
                        };
                        Type linkedtype = aggregate.Source;
                        var linkedcolumns = Columns.None(linkedtype);

                        /*
                         * Construct Columns - these represent the columns inside the new subtable. The
                         * ColumnName relates to the column in the main query. The columns are the "links" and the
                         * column that will be aggregated (Calculated).
                         */
                        foreach (string link in aggregate.Links.Keys)
                            linkedcolumns.Add(link);
                        foreach (string agg in aggregates.Keys)
                            linkedcolumns.Add(agg);

                        IFilter subfilter = aggregate.Filter;
                        
                        // The linked type is queried with only its link and aggregated columns,
                        // filtered by the attribute's filter and grouped by the links because the
                        // aggregates map is supplied.
                        string linkedtable = string.Format("({0})", PrepareSelectNonGeneric(linkedtype, command, newprefix, subfilter, linkedcolumns.Columns(), null, aggregates, null, null, false, useparams));

                        int linkAlias = tables.Count + 1;
                        string linkList = string.Join(" , ", aggregate.Links.Keys.Select(x => $"{prefix}{linkAlias}.{x}"));
                        var linkTable = tables.FirstOrDefault(x => x.Item1.Equals(linkedtable) && x.Item4.Equals(linkList) && !x.Item2.Equals($"{prefix}1"));
                        
                        if (linkTable == null)
                        {
                            List<string> constraints = new();
                            foreach (var key in aggregate.Links.Keys)
                            {
                                // Each link pairs a column of the sub-query with a column of the
                                // root row A1, and IFNULL lets empty and NULL keys match.
                                constraints.Add(
                                    $"IFNULL({prefix}{linkAlias}.[{key}],'') = IFNULL({prefix}1.[{aggregate.Links[key]}],'')");
                            }

                            string sLinkQuery = $"LEFT OUTER JOIN {linkedtable} {prefix}{linkAlias} ON {string.Join(" AND ", constraints)}";

                            linkTable = new Tuple<string, string, string, string>(linkedtable, $"{prefix}{linkAlias}", sLinkQuery, linkList);
                            tables.Add(linkTable);
                        }

                        // The property reads the aggregated value from the joined alias by its
                        // Aggregate column name.
                        fieldmap[baseCol.Name] = $"{linkTable.Item2}.[{aggregate.Aggregate}]";
                        return;
                    }
                    return;
                }
                
                /*
                 * CASE 2C - Field is declared as a Formula
                 */
                var formula = sp.GetAttribute<FormulaAttribute>();
                if (formula != null)
                {
                    /*
                     * Do the same as above: check if the formula is a Column. If so, then add it to
                     * the list of fields (using the same method as normal fields).
                     */
                    foreach (var field in new[] { formula.Value }.Concat(formula.Modifiers))
                    {
                        // Only formula operands that are real properties are resolved and added to
                        // the column list; the rest are left for GetFunction to insert as written.
                        if (CoreUtils.TryGetProperty(type, field, out _))
                        {
                            CheckColumn(type, columns, field);
                            LoadFieldsAndTables(command, type, prefix, fieldmap, tables, columns, Column.Create(type, field), useparams);
                        }
                    }
                    fieldmap[baseCol.Name] = GetFunction(formula, fieldmap, baseCol.Name);
                    return;
                }
                
                /*
                 * CASE 2D - Field is declared as a Condition
                 */
                var condition = sp.GetAttribute<ConditionAttribute>();
                if (condition != null)
                {
                    // Condition operands resolve into a separate map, so their expressions are
                    // used inside the CASE without becoming entries of the main fieldmap.
                    var cfieldmap = new Dictionary<string, string>();
                    if (CheckColumn(type, columns, condition.Left))
                        LoadFieldsAndTables(command, type, prefix, cfieldmap, tables, columns, Column.Create(type, condition.Left), useparams);
                    if (CheckColumn(type, columns, condition.Right))
                        LoadFieldsAndTables(command, type, prefix, cfieldmap, tables, columns, Column.Create(type, condition.Right), useparams);
                    if (CheckColumn(type, columns, condition.True))
                        LoadFieldsAndTables(command, type, prefix, cfieldmap, tables, columns, Column.Create(type, condition.True), useparams);
                    if (CheckColumn(type, columns, condition.False))
                        LoadFieldsAndTables(command, type, prefix, cfieldmap, tables, columns, Column.Create(type, condition.False), useparams);
                    fieldmap[baseCol.Name] = GetCondition(condition, cfieldmap, baseCol.Name);
                    return;
                }
                
                /* 
                 * CASE 2E - Field is declared as a Column
                 */
                fieldmap[baseCol.Name] = $"{prefix}1.[{baseCol.Name}]";
                return;
            }

            /* 
             * CASE 3 - Base Column is defined in a property of the Entity (ie a property's sub column)
             */
            string[] propertyComponents = prop.Name.Split('.');
            // The first path part names a property of the entity; while that property is an
            // enclosed entity the path is extended one part at a time, so for X.Y.Z with X
            // enclosed and X.Y a link, the link part is X.Y and the requested column is Z.
            var firstPropInfo = type.GetProperty(propertyComponents.First());
            if (firstPropInfo != null)
            {
                int enclosingPropertyCount = 1;

                while (CoreUtils.HasInterface<IEnclosedEntity>(firstPropInfo.PropertyType))
                {
                    enclosingPropertyCount++;
                    firstPropInfo = CoreUtils.GetProperty(type, string.Join(".", propertyComponents.Take(enclosingPropertyCount)));
                }
                
                // A property implementing IEntityLink<> gives the linked entity type as its
                // generic argument; otherwise the path is a plain or enclosed column of the root
                // table.
                Type? propertyEntityType = firstPropInfo.PropertyType.GetInterfaceDefinition(typeof(IEntityLink<>));
                if (propertyEntityType != null)
                {
                    /*
                     * CASE 3A - Property node is an Entity 
                     */
                    var propertyType = propertyEntityType.GenericTypeArguments[0];
                    
                    string enclosingProperty = string.Join<string>('.', propertyComponents.Take(enclosingPropertyCount)) + ".";

                    string requestedColumns = string.Join<string>('.', propertyComponents.Skip(enclosingPropertyCount));

                    PropertyInfo? innerPropInfo = propertyType.GetProperty(requestedColumns);

                    // All other requested columns under the same link prefix are gathered so one
                    // sub-query and one join serve them together; Link.Code and Link.Name then
                    // come from a single join.
                    List<string> additionalColumns = columns
                        .Where(x => x.StartsWith(enclosingProperty))
                        .Select(x => x[enclosingProperty.Length..x.Length])
                        .ToList();
                        
                    if (innerPropInfo != null && !additionalColumns.Contains(innerPropInfo.Name))
                        additionalColumns.Add(innerPropInfo.Name);

                    var childEntityLink = firstPropInfo.GetCustomAttribute<ChildEntityAttribute>();
                    if (childEntityLink != null)
                    {
                        /*
                         * CASE 3A1 - Property is a Child Entity, with multi-key link
                         * 
                         * In some instances, such as the MYOBRoute to MYOBRouteLine relationship, there are multiple columns that 
                         * represent a "link". There can be multiple routelines that make up the same MYOBRoute, but belong to a 
                         * different user. This requires a multi-link.
                         * 
                         * To achieve this, use the [Links] attribute instead of the [Link] attribute. The [Links] attribute allows
                         * multiple foreign keys in one table to constrain the "join".
                         */
                        var links = childEntityLink.Calculator.ParentLinks;

                        // Link with the ID column of the parent table (note that it's always "ID")
                        // This is the default behaviour when defining a Child Entity
                        if (!additionalColumns.Contains("ID"))
                            additionalColumns.Insert(0, "ID");

                        // Also link with each additional link specified by the [Links] attribute
                        foreach (var additionalLink in links.Keys)
                        {
                            if (!additionalColumns.Contains(additionalLink))
                                additionalColumns.Add(additionalLink);
                        }
                        
                        // The sub-query for the child type selects ID, the requested columns and
                        // every parent link column, using the child attribute's filter and sort.
                        var innerColumnList = Columns.None(propertyType).Add(additionalColumns);

                        // The inner query uses the letter two after this prefix and its grouping
                        // wrapper the letter after it, so with outer prefix A the inner alias is
                        // C1 inside B1.
                        string linkedTable = $"({PrepareSelectNonGeneric(propertyType, command, (char)(newprefix + 1), childEntityLink.Calculator.Filter, innerColumnList.Columns(), childEntityLink.Calculator.Sort, null, null, null, false, useparams)})";
                        // Grouping by the link columns leaves one row per combination of link
                        // values, so the LEFT OUTER JOIN matches each outer row at most once.
                        string sublinkedtable = $"(SELECT {string.Join(", ", additionalColumns.Select(x => $"{newprefix}1.[{x}] as [{x}]"))} FROM {linkedTable} {newprefix}1" +
                                                $" GROUP BY {string.Join(", ", links.Keys.Select(x => $"[{x}]"))})";

                        /*
                         * Also, group by the link columns so that there isn't multiple entries linked in the columns
                         * 
                         * This is because we're doing the kind of query:
                         * 
                         *    SELECT Name as Driver, ... FROM MYOB_SYSTEMUSERS A1 LEFT OUTER JOIN MYOBRoutes A2 ON A2.[ID] = A1.[DriverID]
                         * 
                         * In this query, instead we do:
                         * 
                         *    SELECT Name as Driver, ... FROM MYOB_SYSTEMUSERS A1 LEFT OUTER JOIN (SELECT ID, Description, Remarks FROM MYOBRoutes) A2 ON A2.[ID] = A1.[DriverId]
                         *    
                         * This is because we now need to select ONLY the ID column, and not all the columns from MYOBRoutes. The query
                         * transforms into
                         * 
                         *    SELECT Name as Driver, ... FROM MYOB_SYSTEMUSERS A1 LEFT OUTER JOIN (SELECT ID FROM MYOBRoutes) A2 ON A2.[ID] = A1.[DriverId]
                         *    
                         * Essentially, we're applying a SELECT ID FROM [xxx] on the table. However, we also need to include
                         * the field for the child attribute, as well as any additional link fields.
                         */
                        var linkName = $"{firstPropInfo.Name}.ID";
                        
                        // An existing join over the same grouped sub-query and link name is reused
                        // instead of joining again.
                        var linkedTableParent = tables.FirstOrDefault(x => x.Item1.Equals(sublinkedtable) && x.Item4.Equals(linkName) && !x.Item2.Equals($"{prefix}1"));
                        if (linkedTableParent == null)
                        {
                            int linkAlias = tables.Count + 1;

                            // The join matches each link column of the grouped child rows with the
                            // parent column named by the link, for example A2.[ParentID] =
                            // A1.[ID].
                            linkedTableParent = new Tuple<string, string, string, string>(sublinkedtable, $"{prefix}{linkAlias}",
                                $"LEFT OUTER JOIN {sublinkedtable} {prefix}{linkAlias} ON " +
                                $"{string.Join(" AND ", links.Select(x => $"{prefix}{linkAlias}.[{x.Key}] = {prefix}1.[{x.Value}]"))}",
                                linkName);
                            
                            tables.Add(linkedTableParent);
                        }
                        
                        /*
                         * We've now safely assembled the child entity. We now also need to select the field from the table
                         */
                        fieldmap[baseCol.Name] = $"{linkedTableParent.Item2}.[{requestedColumns}]";
                        // Since we also selected all the additional columns, we can add them to the fieldmap already to save
                        // waiting to join up the same table twice 
                        foreach (string property in additionalColumns)
                        {
                            // Every gathered column is mapped right away under its full dotted
                            // name, so later requests for them find fieldmap entries and reuse
                            // this join.
                            string propertyFieldname = $"{string.Join(".", propertyComponents.Take(enclosingPropertyCount))}.{property}";
                            if (!propertyFieldname.Equals(baseCol.Name))
                                fieldmap[propertyFieldname] = $"{linkedTableParent.Item2}.[{property}]";
                        }
                    }
                    else
                    {
                        int columncount = additionalColumns.Count;
                        // When only the link's ID is wanted no join is made, because the root
                        // table holds it in its own dotted column, for example A1.[Link.ID].
                        if (columncount.Equals(1) && additionalColumns.First().Equals("ID"))
                        {
                            fieldmap[baseCol.Name] = $"{prefix}1.[{baseCol.Name}]";
                            return;
                        }
                        
                        // Link with the ID column of the parent table (note that it's always "ID")
                        if (!additionalColumns.Contains("ID"))
                            additionalColumns.Insert(0, "ID");
                        
                        var innerColumnList = Columns.None(propertyType).Add(additionalColumns);
                        
                        // The linked type's sub-query selects ID plus the gathered columns,
                        // without a filter, using the next prefix letter.
                        string linkedtable = $"({PrepareSelectNonGeneric(propertyType, command, newprefix, null, innerColumnList.Columns(), null, null, null, null, false, useparams)})";
                        string link = $"{firstPropInfo.Name}.ID";
                        
                        var linkedTableParent = tables.FirstOrDefault(x => x.Item1.Equals(linkedtable) && x.Item4.Equals(link) && !x.Item2.Equals($"{prefix}1"));
                        if (linkedTableParent == null)
                        {
                            int tableAlias = tables.Count + 1;
                            
                            // Joined on the linked ID against the stored link column: for
                            // Link.Name this gives LEFT OUTER JOIN (SELECT ...) A2 ON A2.[ID] =
                            // A1.[Link.ID], and the field maps to A2.[Name].
                            linkedTableParent = new Tuple<string, string, string, string>(linkedtable, $"{prefix}{tableAlias}", 
                                $"LEFT OUTER JOIN {linkedtable} {prefix}{tableAlias} ON {prefix}{tableAlias}.[ID] = {prefix}1.[{string.Join(".", propertyComponents.Take(enclosingPropertyCount))}.ID]", link);
                            tables.Add(linkedTableParent);
                        }
                        
                        fieldmap[baseCol.Name] = $"{linkedTableParent.Item2}.[{string.Join(".", propertyComponents.Skip(enclosingPropertyCount))}]";
                        foreach (string column in additionalColumns)
                        {
                            string fieldname = $"{string.Join(".", propertyComponents.Take(enclosingPropertyCount))}.{column}";
                            if (!fieldname.Equals(baseCol.Name))
                                fieldmap[fieldname] = $"{linkedTableParent.Item2}.[{column}]";
                        }
                    }
                }
                else
                {
                    /*
                     * CASE 3B - Property Node is a struct of some kind, not an entity link
                     */
                    if (firstPropInfo.PropertyType.GetInterfaces().Contains(typeof(IEnclosedEntity)))
                    {
                        // Enclosed and other non-link properties are stored in the root table
                        // under their full dotted name, so both branches read A1.[X.Y].
                        fieldmap[baseCol.Name] = $"{prefix}1.[{baseCol.Name}]";
                        return;
                    }
                    else
                    {
                        fieldmap[baseCol.Name] = $"{prefix}1.[{baseCol.Name}]";
                        return;
                    }
                }
            }
            else
            {
                // When the first path part is not a property of the type, the column name itself
                // is used as the expression.
                fieldmap[baseCol.Name] = baseCol.Name;
                return;
            }
        }
        else
        {
            // Properties that are neither custom nor standard, or missing from the schema, are
            // used by name without a table alias.
            fieldmap[baseCol.Name] = baseCol.Name;
        }
    }

    /// <summary>
    /// Adds a real property of the type to the column list. Returns true when the column is a
    /// property, whether or not it was listed already, so each condition operand is resolved.
    /// </summary>
    private static bool CheckColumn(Type type, List<string> columns, string column)
    {
        if (CoreUtils.TryGetProperty(type, column, out _))
        {
            if (!columns.Contains(column))
            {
                columns.Add(column);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Collects the property names a filter tree uses, depth first and without duplicates, skipping
    /// AlwaysTrue and AlwaysFalse nodes, which name no property.
    /// </summary>
    public void AddFilterFields(IFilter? filter, List<string> fields)
    {
        if (filter == null)
            return;

        if (filter.Operator != Operator.AlwaysTrue && filter.Operator != Operator.AlwaysFalse)
        {
            if (!fields.Contains(filter.Property))
                fields.Add(filter.Property);
        }

        foreach (var and in filter.Ands)
            AddFilterFields(and, fields);
        foreach (var or in filter.Ors)
            AddFilterFields(or, fields);
    }

    /// <summary>
    /// Collects the dotted property path of each sort level, Link.Name for x =&gt; x.Link.Name,
    /// without duplicates.
    /// </summary>
    public void AddSortFields(ISortOrder? sort, List<string> fields)
    {
        if (sort == null)
            return;

        string property = CoreUtils.ExtractMemberExpression(sort.Expression).GetFullPropertyName(".");

        if (!fields.Contains(property))
            fields.Add(property);

        foreach (var then in sort.Thens)
            AddSortFields(then, fields);
    }

    /// <summary>
    /// Generates the query to select data from the database.
    /// Used both as a subroutine of the Query function, and as
    /// the query used in joins.
    /// </summary>
    /// <param name="T"></param>
    /// <param name="command"></param>
    /// <param name="prefix"></param>
    /// <param name="filter"></param>
    /// <param name="columns"></param>
    /// <param name="sort"></param>
    /// <param name="aggregates"></param>
    /// <param name="constants"></param>
    /// <param name="range"></param>
    /// <param name="distinct"></param>
    /// <param name="useparams"></param>
    /// <returns></returns>
    public string PrepareSelectNonGeneric(Type T, SQLiteCommand command, char prefix, IFilter? filter,
        IEnumerable<IBaseColumn>? columns, ISortOrder? sort, Dictionary<string, string>? aggregates,
        Dictionary<string, object?>? constants, CoreRange? range, bool distinct, bool useparams = false)
    {
        var fieldmap = new Dictionary<string, string>(); // custom/calculated property name, sql-expression
        
        // Without explicit columns every column the type defines is selected.
        var cols = CoreUtils.AsIList(columns ?? CoreUtils.GetColumns(T).Columns());
        
        /*
         * These define the list of columns that are referenced in
         * the query parameters. This is used to make the below
         * query more efficient, by not including subqueries that
         * don't need to be loaded into the JOIN.
         */
        var additionalFields = new List<string>();
        // additionalFields starts with the requested, filtered and sorted properties; link
        // resolution reads it to gather sibling columns for one join, and CheckColumn may add
        // more.
        additionalFields.AddRange(cols.OfType<IColumn>().Select(x => x.Property));
        AddFilterFields(filter, additionalFields);
        AddSortFields(sort, additionalFields);
        
        // This defines the list of tables and subqueries that make up the query, with their aliases.
        List<Tuple<string, string, string, string>> tables = new();
        // Item1 - The table or subquery to perform the LEFT OUTER JOIN on, eg "MYOBKITS"
        // Item2 - The alias used in the tablequery for this table or subquery, eg "[A1]"
        // Item3 - The table alias and join condition, eg "LEFT OUTER JOIN MYOBKITS A1 ON A1.ProductID.SKU.ID = A0.ProductID.SKU.ID"
        // Item4 - The column linked together in the above table, eg "ProductID.SKU.ID"

        string whereclause = "";
        string orderclause = "";

        string tablename = CoreUtils.EntityName(T).Split('.').Last();

        // The root table is the first entry, aliased as the prefix and 1 (A1 for prefix A), and
        // its text is the plain FROM target.
        tables.Add(new Tuple<string, string, string, string>(tablename, $"{prefix}1", $"{tablename} {prefix}1", ""));

        // Columns are resolved before the filter and sort, which then reuse the same fieldmap and
        // tables.
        foreach (var column in cols)
        {
            LoadFieldsAndTables(command, T, prefix, fieldmap, tables, additionalFields, column, useparams);
        }

        whereclause = GetFilterClauseNonGeneric(T, command, prefix, filter, tables, fieldmap, additionalFields, useparams);
        orderclause = GetSortClauseNonGeneric(T, command, sort, prefix, tables, fieldmap, additionalFields, useparams);

        /*
         * Columns to select must be failed from the fieldmap. Any column that refers
         * to a joined field will automatically be inside of the fieldmap, but the actual
         * column being loaded will not be, hence the need to check.
         *
         * Sometimes a column is requested by the user that doesn't exist in the database
         * table. This can be so that a matching query can be used, or it could be added to afterwards
         * on the client-side. Either way, no exceptions should be thrown.
         */
        var selectcolumns = new SortedDictionary<string, string>();
        additionalFields.Clear();
        
        /*
         * Prepare Columns
         */
        cols.ForEachExtended(
            c =>
            {
                // Requested columns that resolved to nothing, such as unsupported aggregates, are
                // left out of the SELECT without error.
                if (fieldmap.TryGetValue(c.Name, out string? value))
                {
                    if (aggregates != null && aggregates.TryGetValue(c.Name, out string? aggregate))
                    {
                        var subvalue = string.Format(aggregate, value);
                        // Keys are the zero-padded running count, 00000000, 00000001 and so on, so
                        // the SortedDictionary returns columns in request order, which
                        // DoQueryNonGeneric and Load rely on when they read by position; when
                        // constants are given, keys are the column names and the order becomes
                        // alphabetical.
                        selectcolumns[constants != null ? c.Name : $"{selectcolumns.Keys.Count:D8}"] =
                            $"{subvalue} as [{c.Name}]";
                    }
                    else
                    {
                        selectcolumns[constants != null ? c.Name : $"{selectcolumns.Keys.Count:D8}"] =
                            $"{value} as [{c.Name}]";
                    }
                }
            }
        );

        /*
         * A few libraries use this function for computing value columns,
         * 
         */
        if (constants != null)
        {
            foreach (var item in constants)
            {
                var value = item.Value;
                // Constant values that Encode would store as NULL, such as 0 or false, are
                // selected as NULL so they match stored defaults.
                var constant = value == null ? "NULL" : (IsNull(Encode(value, value.GetType())) ? "NULL" : EscapeValue(value));
                selectcolumns[item.Key] = $"{constant} as [{item.Key}]";
            }
        }

        List<string> query = new List<string>();
        query.Add("SELECT");
        if (distinct)
            query.Add("DISTINCT");
        query.Add(string.Join(", ", selectcolumns.Values));
        query.Add("FROM");
        // The joins follow the root table in the order they were added.
        query.AddRange(tables.Select(x => x.Item3));
        if (range != null && range.Type == CoreRangeType.Database && range.Offset != 0)
        {
            /*
             * Get DB "Offset" - aka first x record ids - and do a query such that
             * this offset is applied, but next X are kept. This is to accomodate
             * UpdateMode.Customised's offset functionality
             */
            var offsetcolumns = Columns.None(T).Add("ID");
            // A Database range offset is applied by a sub-query that selects IDs with the same
            // filter and sort under CoreRange.Database(Offset); the outer query keeps only rows
            // whose ID is not among them.
            string subquery = PrepareSelectNonGeneric(T, command, 'A', filter, offsetcolumns.Columns(), sort, null, null,
                CoreRange.Database(range.Offset), false, useparams);

            string left = $"{prefix}1.[ID]";
            string clause = $"({left} NOT IN ({subquery}))";
            whereclause = CoreUtils.IsNullOrWhiteSpace(whereclause) ? clause : $"({clause} and {whereclause})";
        }

        if (!string.IsNullOrWhiteSpace(whereclause))
        {
            query.Add("WHERE");
            query.Add(whereclause);
        }

        if (!string.IsNullOrWhiteSpace(orderclause))
        {
            query.Add("ORDER BY");
            query.Add(orderclause);
        }

        if (aggregates != null)
        {
            // With aggregates, every selected column that is not itself aggregated becomes a GROUP
            // BY term through its resolved expression.
            var groups = string.Join(", ", fieldmap
                .Where(x => cols.Any(y => y.Name.Equals(x.Key)) && !aggregates.ContainsKey(x.Key)).Select(f => f.Value));
            if (!string.IsNullOrWhiteSpace(groups))
            {
                query.Add("GROUP BY");
                query.Add(groups);
            }
        }

        if (range != null && range.Type == CoreRangeType.Database && range.Limit != Int32.MaxValue)
        {
            // int.MaxValue stands for no limit, so no LIMIT clause is added for it.
            query.Add($"LIMIT {range.Limit}");
        }

        return string.Join(" ", query);
    }

    /// <summary>
    /// Used to build SELECT queries (with JOIN commands) when joining multiple entites together
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="command"></param>
    /// <param name="prefix"></param>
    /// <param name="filter"></param>
    /// <param name="columns"></param>
    /// <param name="sort"></param>
    /// <param name="aggregates"></param>
    /// <param name="constants"></param>
    /// <param name="range"></param>
    /// <returns></returns>
    public string PrepareSelect<T>(SQLiteCommand command, char prefix, Filter<T>? filter, Columns<T>? columns,
        SortOrder<T>? sort, Dictionary<string, string>? aggregates, Dictionary<string, object?>? constants,
        CoreRange? range, bool distinct, bool useparams) where T : Entity
    {
        return PrepareSelectNonGeneric(typeof(T), command, prefix, filter, columns, sort, aggregates, constants, range, distinct, useparams);
    }

    /// <summary>
    /// Fills command with one INSERT ... ON CONFLICT statement for the entity, clearing earlier
    /// text and parameters so the same command can be reused for each item of a batch. Values from
    /// GetValues(true) become the inserted columns, and those also present in GetValues(false),
    /// except ID, become the update part.
    /// </summary>
    private void PrepareUpsertNonGeneric(Type T, SQLiteCommand command, Entity item)
    {
        command.CommandText = "";
        command.Parameters.Clear();

        // An entity without an ID gets a new Guid here, and the caller sees it on the entity
        // afterwards.
        if (item.ID == Guid.Empty)
            item.ID = Guid.NewGuid();

        var changedvalues = item.GetValues(true);
        var values = item.GetValues(false);

        /*
         * To perform an "UPSERT" (ie ON CONFLICT), we have 2 sections of "column=value" pairs. The first part is the values
         * inserted into the columns. The second part is the data inserted into the ON CONFLICT part of the action, and must
         * contain all of the relevant columns.
         */
        List<string> insertcolumns = new();
        List<string> insertdata = new();
        List<string> conflictdata = new();
        int paramcounter = 0; // Each parameter must be different; can't use indexes because parameters can't be reused
        
        foreach (var kvp in changedvalues)
        {
            var name = kvp.Key;
            var value = kvp.Value;

            // UserProperties values are not written as columns.
            if (value is UserProperties)
                continue;

            var parameter = $"@p{paramcounter++}"; 

            object? encodedValue = null;
            try
            {
                // Each value is encoded by its own runtime type; when encoding throws, the error
                // is logged and a null value is bound.
                encodedValue = Encode(value, value?.GetType()!);
            }
            catch (Exception err)
            {
                Logger.Send(LogType.Error, "",
                    $"*** Unknown Error: {err.Message}\n{err.StackTrace}");
            }

            command.Parameters.AddWithValue(parameter, encodedValue);
            
            
            // Column names are bracketed so a dotted name such as Link.ID is read as one
            // identifier.
            insertcolumns.Add($"[{name}]"); // Add column to columns list
            insertdata.Add(parameter);
            if (values.ContainsKey(name) && !name.Equals("ID"))
                conflictdata.Add($"[{name}]={parameter}");
        }

        var upsert = new List<string>
        {
            "INSERT INTO",
            CoreUtils.EntityName(T).Split('.').Last(),
            "(",
            string.Join(",", insertcolumns),
            ")",
            "VALUES",
            "(",
            string.Join(",", insertdata),
            ")",
        };
        // With nothing to update, a conflicting row is left as it is.
        if (conflictdata.Any())
        {
            upsert.Add("ON CONFLICT([ID]) DO UPDATE SET " +
                              string.Join(", ", conflictdata));
        }
        else
        {
            upsert.Add("ON CONFLICT DO NOTHING");
        }

        command.CommandText = string.Join(" ", upsert);
    }

    private void PrepareUpsert<T>(SQLiteCommand command, T item) where T : Entity
    {
        PrepareUpsertNonGeneric(typeof(T), command, item);
    }

    public void PrepareDelete<T>(SQLiteCommand command, T item) where T : Entity
    {
        command.CommandText = String.Format("DELETE FROM {0} WHERE [ID] = @p0", CoreUtils.EntityName(typeof(T)).Split('.').Last());
        command.Parameters.Clear();
        command.Parameters.AddWithValue("@p0", Encode(item.ID, typeof(Guid)));
    }

    /// <summary>
    /// Copies the current row into a new array of count slots; IDataReader.GetValues fills at most
    /// that many.
    /// </summary>
    public static object[] GetValues(IDataReader reader, int count)
    {
        var result = new object[count];
        reader.GetValues(result);
        return result;
    }

        /// <summary>
        /// Runs the same parameterised SELECT as Query&lt;T&gt; but returns raw row arrays in
        /// column order, without Decode; a null sort falls back to
        /// LookupFactory.DefineSort&lt;T&gt;().
        /// </summary>
        public IEnumerable<object[]> List<T>(Filter<T>? filter = null, Columns<T>? columns = null,
        SortOrder<T>? sort = null, CoreRange? range = null) where T : Entity, new()
    {
        var outCols = CoreUtils.GetColumns(columns);
        var result = new List<object[]>();

        using (var connection = GetReadAccess())
        using (var command = connection.CreateCommand())
        {
            var order = sort ?? LookupFactory.DefineSort<T>();
            command.CommandText = "";
            command.Parameters.Clear();
            command.CommandText = PrepareSelect(command, 'A', filter, outCols, order, null, null,
                                    range, false, true) + ";";
            
            using (var reader = command.ExecuteReader())
            {
                foreach (var item in reader)
                {
                    var values = GetValues(reader, outCols.Count);
                    result.Add(values);
                }

                reader.Close();
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the SELECT text for the given filter, columns, sort and range, built with useparams
    /// true on a command that is disposed on return.
    /// </summary>
    public string CreateSQL<T>(Filter<T>? filter, Columns<T> columns, SortOrder<T>? sort = null,
        CoreRange? range = null, bool distinct = false)
    {
        using (var connection = GetReadAccess())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "";
            command.Parameters.Clear();
            string sql = PrepareSelectNonGeneric(typeof(T), command, 'A', filter, columns, sort, null, null, range, distinct, true);
            return sql + ";";
        }
    }
    
    /// <summary>
    /// Loads rows of type T into a CoreTable whose columns follow the requested column order. A
    /// Database range is applied in SQL by PrepareSelectNonGeneric, while a Rows range is applied
    /// here by reading every row and keeping only those in the window. Each value is read with a
    /// typed getter or Decode, a value that fails becomes the column default, a failing query is
    /// logged and leaves the table empty, and externally stored columns are filled from their files
    /// afterwards.
    /// </summary>
    private CoreTable DoQueryNonGeneric(Type T, IFilter? filter = null, IColumns? columns = null,
        ISortOrder? sort = null, CoreRange? range = null, bool log = false, bool distinct = false)
    {
        DateTime start = DateTime.Now;

        IColumns outcolumns = CoreUtils.GetColumns(T, columns);
        
        IColumns externalColumns = Columns.None(T);

        // Columns whose property carries ExternalStorageAttribute are collected, because their
        // values come from files instead of the table.
        foreach (var column in outcolumns)
        {
            var prop = DatabaseSchema.Property(T, column.Property);
            if (prop == null)
                continue;
            if (prop.HasAttribute<ExternalStorageAttribute>())
            {
                externalColumns.Add(column);
            }
        }
        
        if (externalColumns.Count > 0)
        {
            // ID is needed to find each row's external files.
            outcolumns.Add("ID");
        }

        CoreTable result = new CoreTable(CoreUtils.EntityName(T));
        if ((range != null) && (range.Type == CoreRangeType.Rows))
        {
            result.Offset = range.Offset;
        }
        foreach (var column in outcolumns)
        {
            result.Columns.Add(
                new CoreColumn()
                {
                    ColumnName = column.Property,
                    DataType = column.Type
                }
            );
        }

        using (var connection = GetReadAccess())
        using (var command = connection.CreateCommand())
        {
            var order = sort ?? LookupFactory.DefineSort(T);
            command.CommandText = "";
            command.Parameters.Clear();
            string sql = PrepareSelectNonGeneric(T, command, 'A', filter, outcolumns.Columns(), order, null, null, range, distinct, true) + ";";
            command.CommandText = sql;
            try
            {
                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        int totalrows = 0;
                        while (reader.Read())
                        {
                            // A Rows range keeps rows whose zero-based position lies in [Offset,
                            // Offset + Limit), so Offset 10 with Limit 5 keeps rows 10 to 14; the
                            // sum is done in long so a Limit of int.MaxValue cannot overflow.
                            if ((range == null) || (range.Type != CoreRangeType.Rows) || 
                                ((totalrows >= range.Offset) && (totalrows < (long)range.Offset + range.Limit)))
                            {
                                var row = result.NewRow(false);
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    try
                                    {
                                        Type fieldtype = result.Columns[i].DataType;
                                        // NULL gives the column type's default, 0 for an int,
                                        // before any typed getter could throw on it.
                                        if (reader.IsDBNull(i))
                                        {
                                            row.Values.Add(CoreUtils.GetDefault(result.Columns[i].DataType));
                                        }
                                        else if (fieldtype.IsEnum)
                                        {
                                            ReadAndDecodeValue(result, reader, row, i);
                                        }
                                        else if (fieldtype == typeof(byte))
                                        {
                                            row.Values.Add(reader.GetByte(i));
                                        }
                                        else if (fieldtype == typeof(byte[]))
                                        {
                                            ReadAndDecodeValue(result, reader, row, i);
                                        }
                                        else if (fieldtype == typeof(bool))
                                        {
                                            ReadAndDecodeValue(result, reader, row, i);
                                        }
                                        else if (fieldtype == typeof(Int16))
                                        {
                                            row.Values.Add(reader.GetInt16(i));
                                        }
                                        else if (fieldtype == typeof(Int32))
                                        {
                                            row.Values.Add(reader.GetInt32(i));
                                        }
                                        else if (fieldtype == typeof(Int64))
                                        {
                                            row.Values.Add(reader.GetInt64(i));
                                        }
                                        else if (fieldtype == typeof(float))
                                        {
                                            row.Values.Add(reader.GetFloat(i));
                                        }
                                        else if (fieldtype == typeof(double))
                                        {
                                            row.Values.Add(reader.GetDouble(i));
                                        }
                                        else if (fieldtype == typeof(decimal))
                                        {
                                            row.Values.Add(reader.GetDecimal(i));
                                        }
                                        else if (fieldtype == typeof(string))
                                        {
                                            row.Values.Add(reader.GetString(i) ?? "");
                                        }
                                        else if (fieldtype == typeof(DateTime))
                                        {
                                            ReadAndDecodeValue(result, reader, row, i);
                                        }
                                        else if (fieldtype == typeof(TimeSpan))
                                        {
                                            ReadAndDecodeValue(result, reader, row, i);
                                        }
                                        else if (fieldtype == typeof(Guid))
                                        {
                                            row.Values.Add(reader.GetGuid(i));
                                        }
                                        else
                                        {
                                            ReadAndDecodeValue(result, reader, row, i);
                                        }
                                    }
                                    catch
                                    {
                                        // A value that cannot be read as its type is replaced by
                                        // that type's default instead of failing the row.
                                        row.Values.Add(CoreUtils.GetDefault(result.Columns[i].DataType));
                                    }
                                }
                                result.Rows.Add(row);
                            }

                            totalrows++;
                        }

                        // TotalRecords counts every row the query returned, not only the kept
                        // window.
                        result.TotalRecords = totalrows;
                    }

                    reader.Close();
                }
            }
            catch (Exception error)
            {
                Logger.Error($"{error.Message}: {sql}");
            }
        }

        // File contents replace the column value only for rows whose ID has a file.
        foreach (string column in externalColumns.ColumnNames())
        {
            foreach (var row in result.Rows)
            {
                var id = row.Get<Guid>("ID");
                var data = GetExternalData(T, column, id);
                if (data != null)
                {
                    row.Set<byte[]>(column, data);
                }
            }
        }
        
        if (log)
        {
            var timespan = DateTime.Now - start;
            Logger.Send(LogType.Information, "",
                $"SQLite::Query<{T.Name}>({outcolumns.Count} cols) returns {result.Rows.Count} rows in {timespan.TotalMilliseconds}ms");
        }

        return result;
    }

    private CoreTable DoQuery<T>(Filter<T>? filter, Columns<T> columns, SortOrder<T>? sort, CoreRange? range, bool log, bool distinct) where T : Entity, new()
    {
        return DoQueryNonGeneric(typeof(T), filter, columns, sort, range, log, distinct);
    }

    public CoreTable Query(Type type, IFilter? filter, IColumns? columns, ISortOrder? sort, CoreRange? range, bool log, bool distinct)
    {
        return DoQueryNonGeneric(type, filter, columns, sort, range, log, distinct);
    }

    public CoreTable Query<T>(Filter<T>? filter = null, Columns<T>? columns = null, SortOrder<T>? sort = null,
        CoreRange? range = null, bool log = false, bool distinct = false) where T : Entity, new()
    {
        return DoQuery(filter, columns, sort, range, log, distinct);
    }

    /// <summary>
    /// Restricts the filter to rows whose Deleted field equals the deletion's ID; a given filter is
    /// extended in place with that condition.
    /// </summary>
    [Obsolete]
    public CoreTable QueryDeleted<T>(Deletion deletion, Filter<T>? filter = null, Columns<T>? columns = null,
        SortOrder<T>? sort = null, CoreRange? range = null, bool log = false) where T : Entity, new()
    {
        if (filter != null)
        {
            filter.And(x => x.Deleted).IsEqualTo(deletion.ID);
        }
        else
        {
            filter = Filter<T>.Where(x => x.Deleted).IsEqualTo(deletion.ID);
        }
        
        return DoQuery(filter, columns, sort, range, false, false);
    }

    /// <summary>
    /// Reads column i as its raw SQLite value and decodes it to the table column's type; values are
    /// appended in order, so i must match the column index.
    /// </summary>
    private void ReadAndDecodeValue(CoreTable result, SQLiteDataReader reader, CoreRow row, int i)
    {
        object raw = reader.GetValue(i);
        object decoded = Decode(raw, result.Columns[i].DataType);
        row.Values.Add(decoded);
    }

    /// <summary>
    /// Builds entity objects from all columns of T. Observing is switched off while each object's
    /// properties are set and switched back on afterwards; a value that fails to decode or set is
    /// logged and skipped, and a failing query is logged and yields an empty array.
    /// </summary>
    public T[] Load<T>(Filter<T>? filter = null, SortOrder<T>? sort = null, CoreRange? range = null) where T : Entity, new()
    {
        List<T> result = new List<T>();
        var columns = CoreUtils.GetColumns<T>(null);

        using (var connection = GetReadAccess())
        using (var command = connection.CreateCommand())
        {
            try
            {
                command.CommandText = "";
                command.Parameters.Clear();
                command.CommandText = string.Concat(this.PrepareSelect(command, 'A', filter, columns, sort, null,
                    null, range, false, true), ";");
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            T item = Activator.CreateInstance<T>();
                            item.SetObserving(false);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // long columns are read with GetInt64 so Decode receives an Int64
                                // and returns it unchanged.
                                object raw = columns[i].Type == typeof(long) && !reader.IsDBNull(i)
                                    ? reader.GetInt64(i)
                                    : reader.GetValue(i);
                                try
                                {
                                    var value = Decode(raw, columns[i].Type);
                                    CoreUtils.SetPropertyValue(item, columns[i].Property, value);
                                }
                                catch (Exception err)
                                {
                                    Logger.Send(LogType.Error, "",
                                        $"*** Unknown Error: {err.Message}\n{err.StackTrace}");
                                }
                            }

                            item.SetObserving(true);
                            result.Add(item);
                        }
                    }

                    reader.Close();
                }
            }
            catch (Exception err)
            {
                Logger.Send(LogType.Error, "",
                    $"*** Unknown Error: {err.Message}\n{err.StackTrace}");
            }
        }

        return result.ToArray();
    }
    
    /// <summary>
    /// Returns the properties of T marked ExternalStorageAttribute, computed on first use and
    /// cached per type; TryAdd keeps the first array when two threads compute the same type.
    /// </summary>
    private static IProperty[] GetExternalProperties(Type T)
    {
        if (!_externalProperties.TryGetValue(T, out var data))
        {
            lock (_externalProperties)
            {
                data = DatabaseSchema.Properties(T).Where(x => x.HasAttribute<ExternalStorageAttribute>()).ToArray();
                _externalProperties.TryAdd(T, data);
            }
        }
        return data;
    }

    /// <summary>
    /// Shared by all providers, since the external property list depends only on the type.
    /// </summary>
    private static readonly Dictionary<Type, IProperty[]> _externalProperties = new();
    
    /// <summary>
    /// Saves one entity. Non-empty byte[] values of externally stored properties are taken off the
    /// entity and replaced by an empty array so the upsert does not carry them, then written to
    /// files and put back on the entity after the row is saved.
    /// </summary>
    private void OnSaveNonGeneric(Type T, Entity entity)
    {
        var externalproperties = GetExternalProperties(T);
        
        List<(IProperty, byte[])>? entities = null;
        if (externalproperties.Any())
        {
            entities = new List<(IProperty, byte[])>();
            foreach (var item in externalproperties)
            {
                if (item.Getter()(entity) is byte[] data && data.Length > 0)
                {
                    entities.Add((item, data));
                    item.Setter()(entity, Array.Empty<byte>());
                }
            }
        }
        
        using (var writer = GetWriteAccess())
        using (var command = writer.CreateCommand())
        {
            PrepareUpsertNonGeneric(T, command, entity);
            command.ExecuteNonQuery();
            if (entities != null)
            {
                foreach (var item in entities)
                {
                    var (prop, data) = item;
                    SaveExternalData(T, prop.Name, entity.ID, data);
                    prop.Setter()(entity, data);
                }
            }
        }
    }
    
    /// <summary>
    /// Saves many entities of one type inside one transaction with one reused command. External
    /// byte[] values are detached first, as for a single save, and written to files only after the
    /// commit; a failure rolls back the transaction and rethrows.
    /// </summary>
    private void OnSaveNonGeneric(Type T, IEnumerable<Entity> entities)
    {
        // AsIList keeps a lazy sequence from being enumerated more than once.
        entities = CoreUtils.AsIList(entities);
        
        if (!entities.Any())
            return;

        var externalproperties = GetExternalProperties(T);

        List<(IProperty, List<(Entity, byte[])>)>? objects = null;
        if (externalproperties.Any())
        {
            objects = new List<(IProperty, List<(Entity, byte[])>)>();
            foreach (var item in externalproperties)
            {
                var temp = new List<(Entity, byte[])>();
                foreach (var entity in entities)
                {
                    if (item.Getter()(entity) is byte[] data && data.Length > 0)
                    {
                        temp.Add((entity, data));
                        item.Setter()(entity, Array.Empty<byte>());
                    }
                }
                objects.Add((item, temp));
            }
        }

        using (var writer = GetWriteAccess())
        using (var transaction = writer.BeginTransaction())
        {
            try
            {
                using (SQLiteCommand command = writer.CreateCommand())
                {
                    foreach (var item in entities)
                    {
                        PrepareUpsertNonGeneric(T, command, item);
                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    if (objects != null)
                    {
                        foreach (var item in objects)
                        {
                            var (prop, list) = item;
                            foreach (var data in list)
                            {
                                var (entity, bytes) = data;

                                SaveExternalData(T, prop.Name, entity.ID, bytes);
                                prop.Setter()(entity, bytes);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                transaction.Rollback();
                throw;
            }
        }
    }

    private void OnSave<T>(T entity) where T : Entity
    {
        OnSaveNonGeneric(typeof(T), entity);
    }
    
    /// <summary>
    /// Returns true, or throws DbLockedException when the database factory is read-only, except for
    /// License and UserTracking types, which may still be saved then.
    /// </summary>
    public static bool CanSave(Type T)
    {
        if (DbFactory.IsReadOnly)
        {
            // Special case - always allow these to be saved to the server -
            // must be large enough to cover all possible system-generated saves,
            // which may occur after a table lock takes place, but before the 
            // machine itself is synced
            if (T.IsAssignableTo(typeof(ObmeLor.Core.License)) ||
                T.IsAssignableTo(typeof(UserTracking)))
                return true;
            
            DbFactory.LogReadOnly();
            throw new DbLockedException();
        }
        return true; 
    }

    public static bool CanSave<T>()
    {
        return CanSave(typeof(T));
    }
    
    /// <summary>
    /// CanSave throws in read-only mode, so a locked database reaches the caller as an exception
    /// from Save.
    /// </summary>
    public void Save(Type type, Entity entity)
    {
        if (!CanSave(type))
            return;
        
        OnSaveNonGeneric(type, entity);
    }

    public void Save(Type type, IEnumerable<Entity> entities)
    {
        if (!CanSave(type))
            return;
        
        OnSaveNonGeneric(type, entities);
    }

    /// <summary>
    /// Casts the items to Entity so the non-generic batch save runs with T as the table type.
    /// </summary>
    public void Save<T>(IEnumerable<T> entities) where T : Entity
    {
        Save(typeof(T), entities.Cast<Entity>());
    }

    public void Save<T>(T entity) where T : Entity
    {
        Save(typeof(T), entity);
    }
    
    /// <summary>
    /// Removes the row permanently, without recording a Deletion or applying cascades.
    /// </summary>
    public void Purge<T>(T entity) where T : Entity
    {
        if (!CanSave<T>())
            return;
        
        using (SQLiteWriteAccessor writer = GetWriteAccess())
        using (SQLiteCommand command = writer.CreateCommand())
        {
            PrepareDelete(command, entity);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Deletes every entity's row in one transaction, rolled back and rethrown on any failure.
    /// </summary>
    public void Purge<T>(IEnumerable<T> entities) where T : Entity
    {
        if (!CanSave<T>())
            return;
        
        entities = CoreUtils.AsIList(entities);
        
        if (!entities.Any())
            return;

        using (SQLiteWriteAccessor writer = GetWriteAccess())
        using (SQLiteTransaction transaction = writer.BeginTransaction())
        {
            try
            {
                using (SQLiteCommand command = writer.CreateCommand())
                {
                    foreach (var item in entities)
                    {
                        PrepareDelete(command, item);
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
            catch (Exception)
            {
                transaction.Rollback();
                throw;
            }
        }        
    }
    
    /// <summary>
    /// Deletes a list of entities from an entity table.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="parentIDs"></param>
    /// <param name="parentFields"></param>
    /// <param name="deletionData"></param>
    private void DeleteEntity<T>(Guid[] parentIDs, List<string> parentFields, DeletionData deletionData) where T : Entity, new()
    {
        // Only the columns DeletionData needs are read for each child row.
        var columns = DeletionData.DeletionColumns<T>();
        
        List<Guid> ids = new();

        // Parent IDs are handled in slices of deleteBatchSize, so 250 IDs run as 100, 100 and 50,
        // keeping each IN list bounded.
        for (int i = 0; i < parentIDs.Length; i += deleteBatchSize)
        {
            var segment = new ArraySegment<Guid>(parentIDs, i, Math.Min(deleteBatchSize, parentIDs.Length - i));
            var batch = segment.ToArray();

            Filters<T> filters = new Filters<T>();
            foreach (var pf in parentFields)
            {
                // A child matches when any of its link fields holds one of the batch IDs, because
                // the per-field filters are ORed.
                filters.Add(new Filter<T>(pf).InList(batch));
            }

            var filter = filters.CombineOr();
            var child = this.Query(filter, columns).Rows;

            foreach (var c in child)
            {
                // Each child row is recorded and its ID collected as a parent for the next cascade
                // level.
                deletionData.DeleteEntity<T>(c);
                ids.Add(c.Get<T, Guid>(x => x.ID, true));
            }
        }

        /*
         * Apply nested cascade deletion if this table also has cascade deletions to be applied
         */
        CascadeDelete(typeof(T), ids.ToArray(), deletionData);
    }

    /// <summary>
    /// Closes the generic DeleteEntity over a runtime type and calls it by reflection, so
    /// exceptions arrive wrapped in TargetInvocationException.
    /// </summary>
    private void DeleteEntity(Type T, Guid[] parentIDs, List<string> parentFields, DeletionData deletionData)
    {
        _deleteEntitiesMethod.MakeGenericMethod(T).Invoke(this, new object[] { parentIDs, parentFields, deletionData});
    }

    /// <summary>
    /// Sets the value of a columns in a list of entities from an entity table to null.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="properties"></param>
    /// <param name="parentIDs"></param>
    /// <param name="deletionData"></param>
    private void SetNullEntity<T>(List<string> properties, Guid[] parentIDs, DeletionData deletionData) where T : Entity, new()
    {
        foreach (var property in properties)
        {
            Columns<T> columns = Columns.None<T>().Add(x => x.ID).Add(property);

            for (int i = 0; i < parentIDs.Length; i += deleteBatchSize)
            {
                var segment = new ArraySegment<Guid>(parentIDs, i,
                    Math.Min(deleteBatchSize, parentIDs.Length - i));

                // Children holding one of the batch IDs in the property are recorded with their
                // ID, the property name and the current parent value; no row is changed here.
                var child = this.Query<T>(new Filter<T>(property).InList(segment.ToArray()), columns).Rows;
                foreach (var c in child)
                {
                    deletionData.SetNullEntity<T>(c.Get<T, Guid>(x => x.ID, true), property, c.Get<Guid>(property, true));
                }
            }
            
        }
    }

    private void SetNullEntity(Type T, List<string> properties, Guid[] parentIDs, DeletionData deletionData)
    {
        _setNullEntityMethod.MakeGenericMethod(T).Invoke(this, new object[] { properties, parentIDs, deletionData});
    }

    /// <summary>
    /// Applies the factory's rules for a type: delete-cascade child types are recorded through
    /// DeleteEntity, which recurses into their own children, and set-null child types through
    /// SetNullEntity.
    /// </summary>
    private void CascadeDelete(Type type, Guid[] parentIDs, DeletionData deletionData)
    {
        if (parentIDs.Length == 0) // nothing is to be done
            return;
        
        if (Factory._cascades.TryGetValue(type, out var deletions))
        {
            foreach (var (entity, fields) in deletions)
            {
                DeleteEntity(entity, parentIDs, fields, deletionData);
            }
        }

        if (Factory._setNulls.TryGetValue(type, out var setnulls))
        {
            foreach (var (entity, fields) in setnulls)
            {
                SetNullEntity(entity, fields, parentIDs, deletionData);
            }
        }
    }
    
    /// <summary>
    /// Deletes one entity. Types marked Unrecoverable are purged at once with their external files;
    /// otherwise the row is re-read, recorded with everything its cascades reach in a DeletionData,
    /// saved as a Deletion naming the table, description and user, and then purged, so Recover can
    /// restore it.
    /// </summary>
    public void Delete<T>(T entity, string userID) where T : Entity, new()
    {
        if (!CanSave<T>())
            return;
        
        if (CoreUtils.HasAttribute<UnrecoverableAttribute>(typeof(T)))
        {
            this.Purge(entity);
            
            // Purge any related data
            foreach (var prop in GetExternalProperties(typeof(T)))
            {
                DeleteExternalData(typeof(T), prop.Name, entity.ID);
            }
            
            return;
        }

        /* 
         * Gets the filter which only points to the current row
         */
        var filter = (Filter<T>)FilterBuilder.IsEqualTo<T, Guid>(Filter<T>.Where(x => x.ID), entity.ID);

        /*
         * Do a query on this entity to get the
         * surface level information about the row being deleted, stored
         * as an entity item.
         */
        entity = this.DoQuery(filter, DeletionData.DeletionColumns<T>(), null, null, false, false).Rows.First().ToObject<T>();
        var data = new DeletionData();
        data.DeleteEntity(entity);

        CascadeDelete(typeof(T), new[]{entity.ID}, data);

        // HeadTable holds the type's name, which GetDeletionTypes(Deletion) later matches against
        // entity type names.
        var table = typeof(T).Name;
        Deletion deletion = new Deletion()
        {
            DeletionDate = DateTime.Now,
            HeadTable = table,
            Description = entity.ToString() ?? "",
            DeletedBy = userID,
            Data = Serialization.Serialize(data, false)
        };
        
        // The Deletion record is written before the row is purged, so a failure during the purge
        // leaves the record in place.
        this.OnSave(deletion);
        
        this.Purge(entity);
    }
    
    /// <summary>
    /// Batch form of Delete: one DeletionData and one Deletion cover all entities, and the cascade
    /// starts from every requested ID; nothing is recorded or purged when none of the entities are
    /// found in the table.
    /// </summary>
    public void Delete<T>(IEnumerable<T> entities, string userID) where T : Entity, new()
    {
        if (!CanSave<T>())
            return;
        
        entities = CoreUtils.AsIList(entities);
        
        if (!entities.Any())
            return;

        if (CoreUtils.HasAttribute<UnrecoverableAttribute>(typeof(T)))
        {
            this.Purge(entities);

            // Purge any related data
            foreach (var prop in GetExternalProperties(typeof(T)))
            {
                foreach (var entity in entities)
                {
                    DeleteExternalData(typeof(T), prop.Name, entity.ID);
                }
            }

            
            return;
        }

        var ids = entities.Select(x => x.ID).ToArray();
        
        /* 
         * Gets the filter which points to the all rows in the list of deleted entities
         */
        var filter = FilterBuilder.InList(Filter<T>.Where(x => x.ID), ids);

        /*
         * Do a query on this entity to get the
         * surface level information about the row being deleted, stored
         * as an entity item.
         */
        var loaded = (from entity in this.DoQuery(filter, DeletionData.DeletionColumns<T>(), null, null, false, false).Rows select entity.ToObject<T>()).ToList();
        if (!loaded.Any())
            return;

        var data = new DeletionData();
        foreach (var entity in loaded)
        {
            data.DeleteEntity(entity);
        }

        CascadeDelete(typeof(T), ids, data);

        var table = typeof(T).Name;
        Deletion deletion = new Deletion()
        {
            DeletionDate = DateTime.Now,
            HeadTable = table,
            Description = $"Deleted {loaded.Count} entries",
            DeletedBy = userID,
            Data = Serialization.Serialize(data, false)
        };
        
        this.OnSave(deletion);
        
        this.Purge(entities);
    }

    /// <summary>
    /// Adds the type and then, depth first, every type reachable through the factory's cascade map,
    /// so A cascading to B and B to C gives [A, B, C].
    /// </summary>
    private void AddDeletionType(Type type, List<Type> deletions)
    {
        deletions.Add(type);
        
        if (!Factory._cascades.TryGetValue(type, out var cascades))
            return;

        foreach (var cascade in cascades)
        {
            AddDeletionType(cascade.Item1, deletions);
        }
    }

    /// <summary>
    /// Per-provider cache of GetDeletionTypes results, keyed by head type.
    /// </summary>
    private Dictionary<Type, List<Type>> _allCascades = new Dictionary<Type, List<Type>>();

    private List<Type> GetDeletionTypes(Type type)
    {
        if (_allCascades.TryGetValue(type, out var result))
            return result;
        
        result = new List<Type>();
        
        AddDeletionType(type, result);

        _allCascades[type] = result;
        return result;
    }
    
    /// <summary>
    /// Discards a Deletion for good: external files of every recorded cascaded entity are deleted,
    /// then the Deletion row itself is purged; recorded type names that do not resolve to an entity
    /// are skipped.
    /// </summary>
    public void Purge(Deletion deletion)
    {
        if (!CanSave<Deletion>())
            return;
            
        DeletionData? data = Serialization.Deserialize<DeletionData>(deletion.Data, false);
        if (data != null)
        {
            foreach (var (type, table) in data.Cascades)
            {
                if (CoreUtils.TryGetEntity(type, out Type? t))
                {
                    foreach (var prop in GetExternalProperties(t))
                    {
                        foreach (var entity in table.ToObjects(t).Cast<Entity>())
                        {
                            DeleteExternalData(t, prop.Name, entity.ID);
                        }
                    }
                }
            }
        }
        
        Purge<Deletion>(deletion);
    }

    /// <summary>
    /// Restores a Deletion: each set-null record is applied by reloading the child and writing the
    /// stored parent ID back into its property, then every recorded cascaded table is saved again
    /// as entities, and finally the Deletion row is purged.
    /// </summary>
    public void Recover(Deletion deletion)
    {
        if (!CanSave<Deletion>())
            return;
        
        /*
         * Deletion ID was not set when the deletion object was
         * specified. If this is the case, the deletion will be
         * impossible to take place, and may either do nothing or
         * remove irrelevant data . Bail out to be safe.
         */
        if (deletion.ID == Guid.Empty)
        {
            Logger.Send(LogType.Error, "", $"Empty Deletion ID; Recovery cancelled");
            return;
        }
        
        DeletionData? data = Serialization.Deserialize<DeletionData>(deletion.Data, false);
        
        if (data == null)
        {
            Logger.Send(LogType.Error, "", $"Deletion Data deserialisation failed; Recovery cancelled");
            return;
        }

        foreach (var (type, setnulls) in data.SetNulls)
        {
            if (CoreUtils.TryGetEntity(type, out Type? t))
            {
                var items = new List<Entity>();
                foreach (var item in setnulls)
                {
                    // Only ID and the recorded property are loaded, limited to one row; a child
                    // that no longer exists is skipped.
                    var row = DoQueryNonGeneric(t, Filter.Create<Entity>(t, x => x.ID).IsEqualTo(item.EntityID),
                        Columns.None(t).Add<Entity>(x => x.ID).Add(item.Property), null, CoreRange.Database(1), false,
                        false).Rows.FirstOrDefault();

                    if (row != null)
                    {
                        var entity = row.ToObject(t) as Entity;
                        CoreUtils.SetPropertyValue(entity, item.Property, item.ParentID);
                        items.Add(entity);
                    }
                }
                OnSaveNonGeneric(t, items);
            }
        }

        foreach ((string type, CoreTable table) in data.Cascades)
        {
            if (CoreUtils.TryGetEntity(type, out Type? t))
                OnSaveNonGeneric(t, table.ToObjects(t).Cast<Entity>());
        }

        Purge<Deletion>(deletion);
    }
    
    public List<Type> GetDeletionTypes(Deletion deletion)
    {
        // First throws when no entity type has the recorded HeadTable name.
        var type = CoreUtils.Entities.First(x => x.Name == deletion.HeadTable);
        return GetDeletionTypes(type);
    }

    #region External Data
    
    /// <summary>
    /// Folder for one external value: next to the database file in a folder named after that file
    /// plus .data, then the type name, the column name and the first two characters of the ID
    /// string, so an ID starting 3f goes into folder 3f.
    /// </summary>
    private string ExternalDataFolder(Type T, string columnName, string idString)
        => Path.Combine((Path.GetDirectoryName(Factory.URL) ?? ""), Path.GetFileName(Factory.URL) + ".data", T.Name, columnName, idString.Substring(0, 2));
    
    private byte[]? GetExternalData(Type T, string columnName, Guid id)
    {
        var idString = id.ToString();
        string path = Path.Combine(ExternalDataFolder(T, columnName, idString), idString);

        // A missing file gives null, which leaves the table's value in place.
        if (File.Exists(path))
            return File.ReadAllBytes(path);

        return null;
    }

    /// <summary>
    /// CreateDirectory creates every missing folder level and does nothing for existing ones, and
    /// the file is then overwritten in full.
    /// </summary>
    private void SaveExternalData(Type T, string columnName, Guid id, byte[] data)
    {
        var idString = id.ToString();
        var folder = ExternalDataFolder(T, columnName, idString);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, idString), data);
    }

    /// <summary>
    /// A missing file is not an error; the method just returns.
    /// </summary>
    private void DeleteExternalData(Type T, string columnName, Guid id)
    {
        var idString = id.ToString();
        var folder = ExternalDataFolder(T, columnName, idString);
        Directory.CreateDirectory(folder);
        
        string path = Path.Combine(folder, idString);
        if (File.Exists(path))
            File.Delete(path);
    }
    
    #endregion

    public enum AggregateType
    {
        None = 0,
        Sum = 1,
        Count = 2,
    }
}
