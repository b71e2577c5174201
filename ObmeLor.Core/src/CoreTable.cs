/*
 * Holds tabular data as an ordered list of named, typed columns and a lazily created list of rows,
 * and moves that data between objects, other tables, dictionaries, tuples, lookups, ADO.NET
 * DataTables and a binary stream. Columns are set up first, from a type's properties, a column
 * list or one at a time. Rows are then filled by column name or by position, so several
 * conversions depend on row values lining up with the order of Columns. Reading values from
 * objects goes through a getter cache that the first FillRow builds and later calls reuse by
 * column index. Binary writing and reading share one fixed field order, and the generic subclass
 * and the adapter fix the object type for the conversion methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace ObmeLor.Core
{
    [Serializable]
    public class CoreTable : ICoreTable, ISerializeBinary
    {
        /// <summary>
        /// Column order is the index order used by row values, the getter cache, binary reading and
        /// writing, and DataTable export, so positions here must stay stable once rows exist.
        /// </summary>
        private readonly List<CoreColumn> columns = new();
        /// <summary>
        /// Left null until the Rows property first creates it.
        /// </summary>
        private List<CoreRow>      rows;
        /// <summary>
        /// Set only by the constructor and by ReadBinary; there is no setter.
        /// </summary>
        private string             tableName;

        public string TableName => tableName;

        /// <summary>
        /// Holds one getter per column, in column order, built by the first FillRow(row, object). A
        /// null entry makes FillRow read that column by name instead. The backing field is
        /// NonSerialized, so runtime serialization of the table does not carry it.
        /// </summary>
        [field: NonSerialized]
        public IList<Func<object, object>> Getters { get; } = new List<Func<object, object>>();
        
        [field: NonSerialized]
        public Dictionary<string,IList<Action<object, object>>> Setters { get; } 
            = new Dictionary<string, IList<Action<object, object>>>();

        public int TotalRecords { get; set; }
        public int Offset       { get; set; }

        public List<CoreColumn> Columns => columns;
        public List<CoreRow>    Rows
        {
            get
            {
                // Creating the list on first access means every member can use Rows without a null
                // check, including a table filled by ReadBinary.
                if (rows == null)
                {
                    rows = new List<CoreRow>();
                }

                return rows;
            }
        }

        /// <summary>
        /// A table made this way has an empty name until ReadBinary replaces it.
        /// </summary>
        public CoreTable() : this("")
        {
        }

        public CoreTable(string tableName)
        {
            this.tableName = tableName;
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the name is empty and the columns come from
        /// the type's schema properties.
        /// </summary>
        public CoreTable(Type type) : this()
        {
            LoadColumns(type);
        }

        public void AddColumn<TData>(string column)
        {
            Columns.Add(new CoreColumn(typeof(TData), column));
        }

        public void AddColumn(Type dataType, string column)
        {
            Columns.Add(new CoreColumn(dataType, column));
        }

        /// <summary>
        /// The column is named from the expression's property path joined with "." and must later
        /// be looked up by that same dotted name.
        /// </summary>
        public void AddColumn<T>(Expression<Func<T, object>> column)
        {
            Columns.Add(new CoreColumn
                        {
                            ColumnName = CoreUtils.GetFullPropertyName(column, "."),
                            DataType   = column.ReturnType
                        });
        }

        /// <summary>
        /// Uses exact, case-sensitive equality, unlike GetColumnIndex, which ignores case. A name
        /// can therefore fail here and still resolve to an index there.
        /// </summary>
        public bool HasColumn(string column)
        {
            return Columns.Any(x => x.ColumnName == column);
        }

        /// <summary>
        /// The row is bound to this table but is not added to Rows; callers add it themselves. With
        /// populate set, each column is given the default value for its DataType, looked up by
        /// column name.
        /// </summary>
        public CoreRow NewRow(bool populate = false)
        {
            var result = new CoreRow(this);

            if (populate)
            {
                foreach (var column in Columns)
                {
                    result[column.ColumnName] = CoreUtils.GetDefault(column.DataType);
                }
            }

            return result;
        }

        /// <summary>
        /// Appends one column per property that DatabaseSchema reports for the type and keeps any
        /// columns already present, so calling it twice duplicates columns.
        /// </summary>
        public void LoadColumns(Type T)
        {
            foreach (var property in DatabaseSchema.Properties(T))
            {
                Columns.Add(new CoreColumn
                            {
                                ColumnName = property.Name,
                                DataType   = property.PropertyType
                            });
            }
        }

        /// <summary>
        /// Appends, like LoadColumns(Type), and takes the name from each entry's Property and the
        /// type from its Type.
        /// </summary>
        public void LoadColumns(IColumns columns)
        {
            foreach (var column in columns)
            {
                Columns.Add(new CoreColumn
                            {
                                ColumnName = column.Property,
                                DataType   = column.Type
                            });
            }
        }

        /// <summary>
        /// Unlike the other LoadColumns overloads, this one replaces the existing columns. It adds
        /// fresh CoreColumn instances, so later changes to the source columns do not reach this
        /// table.
        /// </summary>
        public void LoadColumns(IEnumerable<CoreColumn> columns)
        {
            Columns.Clear();
            foreach (var column in columns)
            {
                Columns.Add(new CoreColumn
                            {
                                ColumnName = column.ColumnName,
                                DataType   = column.DataType
                            });
            }
        }

        /// <summary>
        /// Hands each source row's Values to the new row's LoadValues without any name matching.
        /// The source table should therefore share this table's column layout and order.
        /// </summary>
        public void AddPage(CoreTable table)
        {
            foreach (var row in table.Rows)
            {
                var newrow = NewRow();
                newrow.LoadValues(row.Values);
                Rows.Add(newrow);
            }
        }

        public void LoadRows(IEnumerable<object> objects)
        {
            foreach (var obj in objects)
            {
                LoadRow(obj);
            }
        }

        /// <summary>
        /// Builds a row from the object through the getter cache, appends it to Rows and returns it
        /// so the caller can adjust it further.
        /// </summary>
        public CoreRow LoadRow(object obj)
        {
            var result = NewRow();
            FillRow(result, obj);

            Rows.Add(result);
            return result;
        }
        
        /// <summary>
        /// Copies by column name through FillRow(row, row), so the source table may have a
        /// different column set or order. Columns the source lacks stay as NewRow left them.
        /// </summary>
        public void LoadRows(IEnumerable<CoreRow> rows)
        {
            foreach(var row in rows)
            {
                var result = NewRow();
                FillRow(result, row);
                Rows.Add(result);
            }
        }

        /// <summary>
        /// For each source row, every mapping reads its From expression under T1 and writes the
        /// result to its To expression under T2. The customization callback runs after the mapped
        /// values are set and before the row is added to Rows, so it can override any of them.
        /// </summary>
        public void LoadFrom<T1,T2>(CoreTable table, CoreFieldMap<T1,T2> mappings, Action<CoreRow> customization = null)
        {
            foreach (var row in table.Rows)
            {
                var newrow = NewRow();
                foreach (var mapping in mappings.Fields)
                {
                    newrow.Set<T2, object>(mapping.To, row.Get<T1, object>(mapping.From, true));
                }

                customization?.Invoke(newrow);
                Rows.Add(newrow);
            }
        }

        /// <summary>
        /// Reads the columns in index order from the object into the row.
        /// </summary>
        public void FillRow(CoreRow row, object obj)
        {
            // The cache is built only when it is empty. It is built from the first object's type
            // and indexed by column position, so later calls assume objects of that same type and
            // an unchanged column list.
            bool cache                = Getters.Count == 0;
            for (var idx = 0; idx < Columns.Count; idx++)
            {
                try
                {
                    // A column with no matching schema property gets a null entry, which keeps the
                    // list aligned with the column indexes.
                    if (cache) Getters.Add(DatabaseSchema.Property(obj.GetType(), Columns[idx].ColumnName)?.Getter());
                    var getter = Getters[idx];

                    // Cached getters are used when present; otherwise the value is looked up by
                    // property name on every call.
                    if (getter != null)
                        row.Set(idx, getter(obj));
                    else
                        row.Set(idx, CoreUtils.GetPropertyValue(obj, Columns[idx].ColumnName));
                }
                catch (Exception e)
                {
                    // The error is logged per column and the loop goes on, so one bad column
                    // leaves that cell unchanged and still fills the rest of the row.
                    Logger.Send(LogType.Error, "",
                                        $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Matches columns by exact name. Destination columns with no counterpart in the source are
        /// skipped, and an error on one column is logged without stopping the others.
        /// </summary>
        public void FillRow(CoreRow row, CoreRow from)
        {
            foreach (var col in Columns)
            {
                try
                {
                    if (from.Table.Columns.Any(x => x.ColumnName.Equals(col.ColumnName)))
                    {
                        row[col.ColumnName] = from[col.ColumnName];
                    }
                }
                catch (Exception e)
                {
                    // We don't want this to die for one odd glitch or missing data.
                    Logger.Send(LogType.Error, "",
                                        $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Removes the rows for which the predicate returns false, in place.
        /// </summary>
        public void Filter(Func<CoreRow, bool> predicate)
        {
            // Walks backwards so that removing a row never shifts the rows still to be visited.
            // For example, with 3 rows where row 1 fails, i goes 2, 1, 0 and row 2 is already
            // checked before row 1 is removed.
            for (int i = Rows.Count - 1; i > -1; i--)
            {
                var row = Rows[i];
                if (!predicate.Invoke(row))
                    Rows.Remove(row);
            }
        }

        /// <summary>
        /// Both keycol and displaycol must name existing columns, because their DataTypes set the
        /// generic arguments of the result.
        /// </summary>
        public IDictionary ToDictionary(string keycol, string displaycol, string sortcol = "")
        {
            var keyColumn     = Columns.FirstOrDefault(x => x.ColumnName.Equals(keycol));
            var displayColumn = Columns.FirstOrDefault(x => x.ColumnName.Equals(displaycol));

            // Builds Dictionary<K, V> through reflection, so the key and value types match the
            // column types. A key column of int and a display column of string, for example, give
            // Dictionary<int, string>.
            var result = 
                Activator.CreateInstance(typeof(Dictionary<,>)
                           .MakeGenericType(keyColumn.DataType, displayColumn.DataType)) as IDictionary;

            // An empty or whitespace sortcol keeps the table order; otherwise the rows are ordered
            // by that column, with ties kept in table order.
            var rows = string.IsNullOrWhiteSpace(sortcol)
                ? Rows
                : Rows.OrderBy(x => x.Get<object>(sortcol, true))
                      .ToList();

            foreach (var row in rows)
            {
                // Assignment through the indexer means a duplicate key keeps the last row in
                // sorted order. Rows (1, "A") and then (1, "B") give {1: "B"}.
                result[row[keycol]] = row[displaycol];
            }

            return result;
        }

        /// <summary>
        /// Typed version of the string-keyed overload: key, value and optional sort are expressions
        /// over T, and a later row wins on a duplicate key.
        /// </summary>
        public Dictionary<TKey, TValue>
            ToDictionary<T, TKey, TValue>(Expression<Func<T, TKey>> key, Expression<Func<T, TValue>> value,
                                          Expression<Func<T, object>> sort = null)
        {
            var                result = new Dictionary<TKey, TValue>();

            var rows = sort == null ? Rows : Rows.OrderBy(x => x.Get<T,object>(sort, true)).ToList();

            foreach (var row in rows)
            {
                result[row.Get(key, true)] = row.Get(value, true);
            }

            return result;
        }

        /// <summary>
        /// Each value is the listed columns joined with " : ". A row with "Smith" and 42 becomes
        /// "Smith : 42", and a null value adds an empty segment, as string.Join does.
        /// </summary>
        public Dictionary<TKey, string> ToDictionary<T, TKey>(Expression<Func<T, TKey>>     key,
                                                              Expression<Func<T, object>>[] values,
                                                              Expression<Func<T, object>>   sort = null)
        {
            var                result = new Dictionary<TKey, string>();

            var rows = sort == null ? Rows : Rows.OrderBy(x => x.Get<T,object>(sort, true)).ToList();

            foreach (var row in rows)
            {
                var value = new List<object>();

                foreach (var valuecol in values)
                {
                    value.Add(row.Get(valuecol, true));
                }

                result[row.Get(key, true)] = string.Join(" : ", value);
            }

            return result;
        }

        /// <summary>
        /// The value is computed from the whole row by the callback, which allows values built from
        /// several columns.
        /// </summary>
        public Dictionary<TKey, TValue>
            ToDictionary<T, TKey, TValue>(Expression<Func<T, TKey>> key, Func<CoreRow, TValue> value,
                                          Expression<Func<T, object>> sort = null)
        {
            var                result = new Dictionary<TKey, TValue>();

            var rows = sort == null ? Rows : Rows.OrderBy(x => x.Get<T, object>(sort, true)).ToList();

            foreach (var row in rows)
            {
                result[row.Get(key, true)] = value(row);
            }

            return result;
        }

        /// <summary>
        /// Writes into the caller's dictionary, overwriting existing keys and keeping unrelated
        /// entries. Rows are taken in table order.
        /// </summary>
        public void LoadDictionary<T, TKey, TValue>(Dictionary<TKey, TValue> dictionary, Expression<Func<T, TKey>> key,
                                                    Expression<Func<T, TValue>> value)
        {
            foreach (var row in Rows)
            {
                dictionary[row.Get(key, true)] = row.Get(value, true);
            }
        }

        /// <summary>
        /// Fills and returns the same dictionary the caller passed, using the " : " join of the
        /// value columns as the overload with a values array does.
        /// </summary>
        public Dictionary<TKey, string> IntoDictionary<T, TKey>(Dictionary<TKey, string> result,
                                                                Expression<Func<T, TKey>> key,
                                                                params Expression<Func<T, object>>[] values)
        {
            foreach (var row in Rows)
            {
                var value = new List<object>();

                foreach (var valuecol in values)
                {
                    value.Add(row.Get(valuecol, true));
                }

                result[row.Get(key, true)] = string.Join(" : ", value);
            }

            return result;
        }

        /// <summary>
        /// Returns the caller's dictionary after filling it with the callback's value for each row;
        /// a later row wins on a duplicate key.
        /// </summary>
        public Dictionary<TKey, TValue> IntoDictionary<T, TKey, TValue>(Dictionary<TKey, TValue> result,
                                                                        Expression<Func<T, TKey>> key,
                                                                        Func<CoreRow, TValue> value)
        {
            foreach (var row in Rows)
            {
                result[row.Get(key, true)] = value(row);
            }

            return result;
        }

        /// <summary>
        /// DataColumn does not accept Nullable&lt;T&gt; as its DataType, so the underlying type is
        /// used: int? becomes int, and non-nullable types pass through unchanged.
        /// </summary>
        private static Type ConvertColumnTypeToDataColumnType(Type type)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                return type.GenericTypeArguments[0];
            }
            return type;
        }

        /// <summary>
        /// The DataTable's columns follow Columns in order, with any additional columns after them.
        /// </summary>
        public DataTable ToDataTable(string name = "", IColumns additionalColumns = null)
        {
            var result = new DataTable(name);

            foreach (var dc in Columns)
            {
                // DataTable column names replace dots with underscores, so "Customer.Name" becomes
                // "Customer_Name". CopyTo(DataTable) depends on the same rule.
                result.Columns.Add(dc.ColumnName.Replace('.', '_'), ConvertColumnTypeToDataColumnType(dc.DataType));
            }
            
            if(additionalColumns != null)
                foreach(var dc in additionalColumns)
                {
                    result.Columns.Add(dc.Property.Replace('.', '_'), ConvertColumnTypeToDataColumnType(dc.Type));
                }

            foreach (var cr in Rows)
            {
                var dr = result.NewRow();
                // Values are assigned by position through ItemArray, so each row's Values must be
                // in the same order as Columns.
                dr.ItemArray = cr.Values.ToArray();
                result.Rows.Add(dr);
            }

            return result;
        }

        /// <summary>
        /// The result is lazy: each enumeration converts the rows again and sees the rows present
        /// at that moment.
        /// </summary>
        public IEnumerable<BaseObject> ToObjects(Type T)
        {
            return Rows.Select(x => x.ToObject(T));
        }

        public IEnumerable<T> ToObjects<T>() where T : BaseObject, new()
        {
            return Rows.Select(x => x.ToObject<T>());
        }

        /// <summary>
        /// Converts eagerly into a list sized to the row count, so the result is a snapshot that
        /// later row changes do not affect.
        /// </summary>
        public List<T> ToList<T>() where T : BaseObject, new()
        {
            var rows   = Rows;
            var result = new List<T>(rows.Count);
            for (var i = 0; i < rows.Count; i++)
            {
                result.Add(rows[i].ToObject<T>());
            }

            return result;
        }

        /// <summary>
        /// Eager counterpart of ToObjects(Type); each element is created through the row's ToObject
        /// for the given type.
        /// </summary>
        public BaseObject[] ToArray(Type T)
        {
            var rows    = Rows;
            var objects = new BaseObject[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                objects[i] = rows[i].ToObject(T);
            }

            return objects;
        }

        public T[] ToArray<T>() where T : BaseObject, new()
        {
            var rows    = Rows;
            var objects = new T[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                objects[i] = rows[i].ToObject<T>();
            }

            return objects;
        }

        /// <summary>
        /// Lazy, like ToObjects: the rows are read each time the sequence is enumerated. The
        /// overloads below differ only in the number of items.
        /// </summary>
        public IEnumerable<Tuple<T1, T2>>
            ToTuples<TType, T1, T2>(Expression<Func<TType, T1>> item1, Expression<Func<TType, T2>> item2)
        {
            return Rows.Select(row => new Tuple<T1, T2>(row.Get(item1, true), row.Get(item2, true)));
        }

        public IEnumerable<Tuple<T1, T2, T3>> ToTuples<TType, T1, T2, T3>(Expression<Func<TType, T1>> item1,
                                                                          Expression<Func<TType, T2>> item2,
                                                                          Expression<Func<TType, T3>> item3)
        {
            return Rows.Select(row => new Tuple<T1, T2, T3>(
                                   row.Get(item1, true),
                                   row.Get(item2, true),
                                   row.Get(item3, true)
                                  )
                              );
        }

        public IEnumerable<Tuple<T1, T2, T3, T4>> ToTuples<TType, T1, T2, T3, T4>(Expression<Func<TType, T1>> item1,
                                                                                  Expression<Func<TType, T2>> item2,
                                                                                  Expression<Func<TType, T3>> item3,
                                                                                  Expression<Func<TType, T4>> item4)
        {
            return Rows.Select(
                           row => new Tuple<T1, T2, T3, T4>(
                                  row.Get(item1, true),
                                  row.Get(item2, true),
                                  row.Get(item3, true),
                                  row.Get(item4, true)
                                 )
                          );
        }

        public IEnumerable<Tuple<T1, T2, T3, T4, T5>> ToTuples<TType, T1, T2, T3, T4, T5>(
            Expression<Func<TType, T1>> item1,
            Expression<Func<TType, T2>> item2,
            Expression<Func<TType, T3>> item3,
            Expression<Func<TType, T4>> item4,
            Expression<Func<TType, T5>> item5)
        {
            return Rows.Select(row => new Tuple<T1, T2, T3, T4, T5>(
                                   row.Get(item1, true),
                                   row.Get(item2, true),
                                   row.Get(item3, true),
                                   row.Get(item4, true),
                                   row.Get(item5, true)
                                  )
                              );
        }

        /// <summary>
        /// The target DataTable must already have columns named as ToDataTable names them, with
        /// dots turned into underscores. Values are taken from each row by column position.
        /// </summary>
        public void CopyTo(DataTable table)
        {
            List<string> columns = new List<string>();
            foreach (var c in Columns)
                columns.Add(c.ColumnName.Replace('.', '_'));

            foreach (var r in Rows)
            {
                var newrow = table.NewRow();
                for (int i = 0; i < columns.Count; i++)
                {
                    newrow[columns[i]] = r.Values[i];
                }

                table.Rows.Add(newrow);
            }
        }

        /// <summary>
        /// Copies by exact column name into rows made by the target's NewRow. Target columns with
        /// no source counterpart keep NewRow's state, and source columns missing from the target
        /// are dropped.
        /// </summary>
        public void CopyTo(CoreTable table)
        {
            foreach (var r in Rows)
            {
                var newrow = table.NewRow();
                foreach (var column in Columns)
                {
                    if (table.Columns.Any(x => x.ColumnName.Equals(column.ColumnName)))
                    {
                        newrow[column.ColumnName] = r[column.ColumnName];
                    }
                }

                table.Rows.Add(newrow);
            }
        }

        /// <summary>
        /// Resolves the column index once, then reads that index from every row. With distinct set,
        /// Distinct uses default equality and keeps the first occurrence order.
        /// </summary>
        public TValue[] ExtractValues<TSource,TValue>(Expression<Func<TSource,TValue>> column, bool distinct = true)
        {
            var columnIdx = GetColumnIndex(column);
            if (distinct)
                return Rows.Select((r) => r.Get<TValue>(columnIdx, true)).Distinct().ToArray();
            else
                return Rows.ToArray(r => r.Get<TValue>(columnIdx, true));
        }
        
        public TValue[] ExtractValues<TValue>(string column, bool distinct = true)
        {
            var columnIdx = GetColumnIndex(column);
            if (distinct)
                return Rows.Select((r) => r.Get<TValue>(columnIdx, true)).Distinct().ToArray();
            else
                return Rows.ToArray(r => r.Get<TValue>(columnIdx, true));
        }

        public int GetColumnIndex<T>(Expression<Func<T, object>> column)
        {
            return GetColumnIndex(CoreUtils.GetFullPropertyName(column, "."));
        }

        public int GetColumnIndex<T,TValue>(Expression<Func<T, TValue>> column)
        {
            return GetColumnIndex(CoreUtils.GetFullPropertyName(column, "."));
        }

        /// <summary>
        /// Matches the first column whose name is equal under a case-insensitive current-culture
        /// comparison and returns -1 when none matches, so "customer.name" finds "Customer.Name".
        /// </summary>
        public int GetColumnIndex(string columnname)
        {
            for (int i = 0; i < Columns.Count; i++)
            {
                if (Columns[i].ColumnName.Equals(columnname, StringComparison.CurrentCultureIgnoreCase))
                    return i;
            }

            return -1;
        }

        #region Grouping
        /// <summary>
        /// GroupBy is deferred, so the rows are read when the groups are enumerated.
        /// </summary>
        public IEnumerable<IGrouping<TKey, TValue>> ToGroups<T, TKey, TValue>(Expression<Func<T, TKey>> key, Expression<Func<T, TValue>> value)
        {
            return Rows.GroupBy(r => r.Get(key, true), r => r.Get(value, true));
        }
        /// <summary>
        /// The lookup is built eagerly from the current rows and wrapped in a MutableLookup.
        /// </summary>
        public IMutableLookup<TKey, TValue> ToLookup<T, TKey, TValue>(Expression<Func<T, TKey>> key, Expression<Func<T, TValue>> value, Expression<Func<T, object>> sort = null)
        {
            return new MutableLookup<TKey, TValue>(Rows.ToLookup(r => r.Get(key, true), r => r.Get(value, true)));
        }

        public IMutableLookup<TKey, TValue> ToLookup<T, TKey, TValue>(Expression<Func<T, TKey>> key, Func<CoreRow, TValue> value, Expression<Func<T, object>> sort = null)
        {
            return new MutableLookup<TKey, TValue>(Rows.ToLookup(r => r.Get(key, true), r => value(r)));
        }

        #endregion
        
        #region Binary Serialize/Deserialize
        
        /// <summary>
        /// The field order is the table name, then, when includeColumns is set, each column as the
        /// flag true, its name and its entity type name, ended by false. After that come the row
        /// count and every value, row by row in column order. A table with 2 columns and 3 rows
        /// thus writes 3 column flags, then 3, then 6 values.
        /// </summary>
        public void WriteBinary(CoreBinaryWriter writer, bool includeColumns)
        {
            writer.Write(TableName);

            if (includeColumns)
            {
                foreach (var col in Columns)
                {
                    writer.Write(true);
                    writer.Write(col.ColumnName);
                    writer.Write(CoreUtils.EntityName(col.DataType));
                }

                writer.Write(false);
            }

            // The row count comes first so the reader knows how many rows of values follow.
            writer.Write(Rows.Count);
            foreach (var row in Rows)
            {
                foreach (var col in Columns)
                {
                    var val = row[col.ColumnName];
                    // Each value is written according to its column's declared DataType, so values
                    // have to fit that type.
                    SerializationUtils.WriteBinaryValue(writer, col.DataType, val);
                }
            }
        }

        /// <summary>
        /// Always includes the column headers, which pairs with DeserializeBinary reading them
        /// back.
        /// </summary>
        public void SerializeBinary(CoreBinaryWriter writer)
        {
            WriteBinary(writer,true);
        }

        /// <summary>
        /// Mirrors WriteBinary. A null columns list means the stream carries the column headers;
        /// otherwise the stream must have been written without them and its values must follow the
        /// supplied columns in order.
        /// </summary>
        public void ReadBinary(CoreBinaryReader reader, IList<CoreColumn> columns)
        {
            tableName = reader.ReadString();
            Columns.Clear();
            if (columns == null)
            {
                // Each column entry starts with the flag true and the list ends at false, matching
                // the terminator that WriteBinary writes.
                while (reader.ReadBoolean())
                {
                    var name = reader.ReadString();
                    var datatype = CoreUtils.GetEntity(reader.ReadString());
                    Columns.Add(new CoreColumn(datatype, name));
                }
            }
            else
            {
                // The supplied CoreColumn instances are added as they are, not copied.
                foreach (var column in columns)
                    Columns.Add(column);
            }

            // Existing rows are discarded, so reading replaces the table's contents instead of
            // appending.
            Rows.Clear();
            var count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var newrow = NewRow();
                foreach (var col in Columns)
                {
                    var val = SerializationUtils.ReadBinaryValue(reader, col.DataType);
                    // Values are appended straight into the row's Values in column order. The
                    // order of Columns must therefore match the order in which the values were
                    // written.
                    newrow.Values.Add(val);
                }

                Rows.Add(newrow);
            }
        }

        /// <summary>
        /// Reads a stream written by SerializeBinary, which carries the column headers.
        /// </summary>
        public void DeserializeBinary(CoreBinaryReader reader)
        {
            ReadBinary(reader,null);
        }
        #endregion

    }

    /// <summary>
    /// Maps a CoreTable to a list of objects of type T
    /// </summary>
    public class CoreTable<T> : CoreTable where T : BaseObject, new()
    {
        /// <summary>
        /// These members call the generic base methods with T fixed, so callers do not repeat the
        /// type argument.
        /// </summary>
        public new IEnumerable<T> ToObjects() => this.ToObjects<T>();
        public new List<T>        ToList()    => this.ToList<T>();
        public new T[]            ToArray()   => this.ToArray<T>();
        public TValue[] ExtractValues<TValue>(Expression<Func<T, TValue>> column, bool distinct = true) => ExtractValues<T, TValue>(column, distinct);
    }
    
    /// <summary>
    /// Presents a table's rows as objects of type T for indexing and enumeration.
    /// </summary>
    public class CoreTableAdapter<T> : IEnumerable<T> where T : BaseObject, new()
    {
        public CoreTableAdapter(CoreTable table)
        {
            _table = table;
        }

        private List<T>             _objects;
        private readonly CoreTable         _table;

        /// <summary>
        /// Converts every row once, on the first indexer access or enumeration, and reuses that
        /// list afterwards. Rows added to or removed from the table later do not appear in the
        /// adapter.
        /// </summary>
        private List<T> Objects => _objects ??= _table.Rows.Select(row => row.ToObject<T>()).ToList();
        
        public T this[int index] => Objects[index];
        public IEnumerator<T> GetEnumerator() { return GetObjects(); }

        IEnumerator IEnumerable.GetEnumerator()       { return GetObjects(); }

        private IEnumerator<T> GetObjects()
        {
            return Objects.GetEnumerator();
        }
    }
}
