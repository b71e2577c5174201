/*
 * Creates and migrates an SQLite database file so that its tables, views, triggers and indexes
 * match the registered entity types. Start is the entry point. It orders the types by their entity
 * links, brings the CustomProperty table up to date and loads its rows, creates missing tables and
 * checks each table's columns against the declared properties, then reconciles triggers, indexes
 * and views. Current state is read from sqlite_master by LoadMetaData and parsed into per-name
 * maps of columns, triggers and indexes, and it is reread after each step that can change the
 * schema. RebuildTable is the common migration path, and MainProvider, set by Start, carries every
 * statement, so the other public maintenance methods must run after Start.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Text;

using ObmeLor.Core;

namespace ObmeLor.Database.SQLite;

public class SQLiteProviderFactory : IProviderFactory
{
    /// <summary>
    /// Entity types to manage, which must be assigned before Start. Their listed order does not
    /// matter, because every caller first passes them through LoadType. A type carrying AutoEntity
    /// becomes a view rather than a table.
    /// </summary>
    public Type[] Types { get; set; } = Array.Empty<Type>();
    
    /// <summary>
    /// Set by Start when a .chk file sits beside the database. While it is set, CheckFields
    /// rebuilds every table it checks even when the columns match, and Start finishes with VACUUM.
    /// </summary>
    private bool bForceRebuild = false;
    private bool RebuildTriggers = false;

    /// <summary>
    /// Filled by LoadDeletions and keyed by the type whose rows are deleted. Each entry pairs a
    /// referencing type with the sorted link column names whose rows are deleted along with it, and
    /// LoadTrigger turns these into DELETE statements.
    /// </summary>
    internal Dictionary<Type, List<Tuple<Type, List<string>>>> _cascades = new();
    /// <summary>
    /// Same shape as _cascades, but for link columns without a Cascade relationship. LoadTrigger
    /// sets these columns to NULL instead of deleting the rows.
    /// </summary>
    internal Dictionary<Type, List<Tuple<Type, List<string>>>> _setNulls = new();
    /// <summary>
    /// Path of the database file. Start derives the .chk marker name and the numbered backup names
    /// from it by swapping the extension.
    /// </summary>
    public string URL { get; set; }

    public SQLiteProviderFactory(string filename)
    {
        // For "data/app.db" this creates "data" when it is missing. A bare file name gives an
        // empty directory part, so nothing is created.
        var dir = Path.GetDirectoryName(filename);
        if (!CoreUtils.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        URL = filename;
    }
    
    /// <summary>
    /// Each call builds a separate provider that shares this factory's settings and cascade maps.
    /// The logger is assigned after construction.
    /// </summary>
    public SQLiteProvider NewProvider(Logger logger)
    {
        return new SQLiteProvider(this) { Logger = logger };
    }

    IProvider IProviderFactory.NewProvider(Logger logger) => NewProvider(logger);
    
    /// <summary>
    /// Created in Start and used for every schema statement and metadata read. ForceRecreateViews,
    /// InitializeNulls, UpdateNotesFields and DropRedundantTables dereference it, so they need
    /// Start to have run first.
    /// </summary>
    private SQLiteProvider MainProvider;

    private class MetadataEntry
    {
        public string Name { get; set; }
        public string SQL { get; set; }
    }

    private class Metadata
    {
        public List<MetadataEntry> Tables { get; init; }
        public List<MetadataEntry> Views { get; init; }
        public List<MetadataEntry> Indexes { get; init; }
        public List<MetadataEntry> Triggers { get; init; }

        public Metadata()
        {
            Tables = new List<MetadataEntry>();
            Views = new List<MetadataEntry>();
            Indexes = new List<MetadataEntry>();
            Triggers = new List<MetadataEntry>();
        }
    }
    
    public void Start()
    {
        
        // A file with the database's name and a .chk extension requests a full rebuild; for
        // example, URL "app.db" gives "app.chk".
        var chkfile = Path.ChangeExtension(URL, "chk");
        bForceRebuild = File.Exists(chkfile);

        // A missing database is created empty. An existing one that is about to be force-rebuilt
        // is first copied to the first free three-digit extension, app.000, then app.001 and so
        // on, so earlier backups are never overwritten.
        if (!File.Exists(URL)) SQLiteConnection.CreateFile(URL);
        else if (bForceRebuild)
        {
            var n = 0;
            while (File.Exists(Path.ChangeExtension(URL, $"{n:D3}")))
            {
                n += 1;
            }
            File.Copy(URL, Path.ChangeExtension(URL, $"{n:D3}"));
        }
        
        MainProvider = NewProvider(Logger.Main);
        // One write access is held for the whole of Start and handed to every create, check and
        // rebuild step below.
        using var access = MainProvider.GetWriteAccess();

        // WAL journal mode is a persistent property of an SQLite file, so setting it on each start
        // keeps it in force.
        MainProvider.ExecuteSQL(access, "PRAGMA journal_mode=WAL;");

       
        // CheckProperties runs for every registered type before any table is touched.
        foreach (var type in Types)
            DatabaseSchema.CheckProperties(type);
        
        // LoadType builds an order in which linked-to types tend to come before the types that
        // link to them. Tables are created and checked in that order.
        var ordered = new List<Type>();
        foreach (var type in Types)
            LoadType(type, ordered);
        
        var metadata = LoadMetaData();
        // The table name is the last dot-separated segment of the entity name, the same rule
        // CreateTable applies, so lookups in metadata match the tables it creates.
        var CustomPropertyEntity = CoreUtils.EntityName(typeof(CustomProperty)).Split('.').Last();
        // CustomProperty is handled first because its rows are loaded and passed to
        // DatabaseSchema.Load below. The same rows are then passed into every later create and
        // check.
        if (!metadata.TryGetValue(CustomPropertyEntity, out var custommetadata))
        {
            Log(LogType.Message, "Creating Table: CustomProperty");
            CreateTable(access, typeof(CustomProperty), true, Array.Empty<CustomProperty>(), false);
        }
        else
        {
            CheckFields(access, typeof(CustomProperty), custommetadata.Item1, Array.Empty<CustomProperty>(), false);
        }
        var customproperties = MainProvider.Load<CustomProperty>(null);
        DatabaseSchema.Load(customproperties);

        // Reload to take into account any changes in how tables are stored.
        metadata = LoadMetaData();
        
        // Make sure tables exist
        foreach (var type in ordered)
        {
            // Auto entities are views. They are skipped here and are created or checked by
            // LoadViews after triggers and indexes.
            if (type.GetCustomAttribute<AutoEntity>() != null)
                continue;
            
            var AEntity = CoreUtils.EntityName(type).Split('.').Last();
            if (!metadata.ContainsKey(AEntity))
            {
                Log(LogType.Message, "Creating Table: " + type.Name);
                CreateTable(access, type, true, customproperties, false);
            }
        }

        // Reload metadata to take into account new tables
        metadata = LoadMetaData();
        
        // Make sure tables are OK
        foreach (var type in ordered)
        {
            if (type.GetCustomAttribute<AutoEntity>() != null)
                continue;
            
            var AEntity = CoreUtils.EntityName(type).Split('.').Last();
            // The indexer expects every non-auto type to have an entry by now. A table whose sql
            // failed to parse in LoadMetaData has no entry, and the lookup throws.
            CheckFields(access, type, metadata[AEntity].Item1, customproperties, false);
        }
        
        // Triggers and indexes follow the column checks because any RebuildTable call drops every
        // trigger and view in the database and that table's indexes. Views come last, so they
        // select from tables in their final shape.
        LoadTriggers(access, ordered);
        LoadIndexes(access, ordered);
        LoadViews(access, ordered, customproperties, false);
        
        if (bForceRebuild)
        {
            // After a forced rebuild the file is compacted and the marker is deleted, so the next
            // start runs normally. If any step above throws, the marker stays and the rebuild is
            // tried again next time.
            MainProvider.ExecuteSQL(access, "VACUUM;");
            File.Delete(chkfile);
        }
    }

    public bool IsRelational() => true;

    /// <summary>
    /// Reads one column from CREATE TABLE text, starting just after a '['. The name runs to the
    /// next ']', and the definition runs from the first non-space after it up to the next ',' or
    /// ')'. For "[ID] TEXT PRIMARY KEY, [Name] TEXT )" starting at 'I', it stores fields["ID"] =
    /// "TEXT PRIMARY KEY" and leaves i on the comma. A repeated name overwrites the earlier entry.
    /// </summary>
    private void ParseField(string sql, ref int i, Dictionary<string,string> fields)
    {
        var j = i;
        while (j < sql.Length)
        {
            if (sql[j] == ']') break;
            j++;
        }

        // When no ']' is found, j equals the text length and the name is the rest of the text.
        var field = sql[i..j];
        j++;
        while (j < sql.Length)
        {
            if (!char.IsWhiteSpace(sql[j])) break;
            j++;
        }

        i = j;
        while (i < sql.Length)
        {
            if (sql[i] == '\'')
            {
                while (i < sql.Length)
                {
                    if (sql[i] == '\'') break;
                    i++;
                }

                i++;
            }
            else if (sql[i] == ',' || sql[i] == ')') break;
            else i++;
        }
        // The definition is trimmed so it compares equal to the strings LoadFields produces, which
        // CreateTable writes as "[name] definition".
        fields[field] = sql[j..i].Trim();
    }
    
    /// <summary>
    /// Returns a map of column name to definition. For tables it walks the text after the first '('
    /// and parses each bracketed column. Unbracketed text is stepped over, and the first ')'
    /// reached between columns ends the scan. For views only the names are recovered, each with an
    /// empty definition.
    /// </summary>
    private Dictionary<string, string> ParseTableMetadata(string table, string sql, bool isTable)
    {
        var Fields = new Dictionary<string, string>();
        
        if (isTable)
        {
            var i = sql.IndexOf('(') + 1;
            // IndexOf returns -1 when there is no '(', which becomes 0 after the +1.
            if (i == 0) throw new Exception("Expected 'CREATE TABLE " + table + " ('");
            
            while (i < sql.Length)
            {
                var c = sql[i];
                if (char.IsWhiteSpace(c)) i++;
                else if (c == ')') break;
                else if (c == '[')
                {
                    i++;
                    ParseField(sql, ref i, Fields);
                }
                else
                {
                    i++;
                }
            }
        }
        else
        {
            // View text is cut down to its select list. Quotes and "DISTINCT " are removed, the
            // part after the last " AS SELECT " is kept, and everything from the first " FROM " on
            // is discarded.
            sql = sql.Replace("\"", "").Replace("DISTINCT ", "");
            sql = sql.Split(new string[] { " AS SELECT " } , StringSplitOptions.TrimEntries).Last();
            sql = sql.Split(new string[] { " FROM " }, StringSplitOptions.TrimEntries).First();
            var columns = sql.Replace("\n\t", "").Replace("\t", " ").Replace("\"", "").Trim().Split(',');

            foreach (var column in columns)
            {
                var C = column.Trim().Replace("\t", " ").Replace("\"", "").Replace("[", "").Replace("]", "");

                 // After bracket removal, "T0.[Qty] as [Quantity]" becomes "T0.Qty as Quantity"
                 // and is stored as Quantity. A column without " as " is stored under its whole
                 // text, and a column aliased from a bare NULL literal is left out of the result.
                 var parts = C.Split(" as ");
                 if (parts.Length == 1)
                 {
                     Fields[C] = "";
                 }
                 else if (parts.Length == 2)
                 {
                     C = parts[1];
                     // Deal with NULL special case
                     if (parts[0] == "NULL")
                     {
                         // DO Nothing!
                     }
                     else
                         Fields[C] = "";
                 }
                
            }

        }               
        
        return Fields;
    }

    /// <summary>
    /// Returns, for each table or view name, a tuple of its parsed columns, its triggers and its
    /// indexes, with triggers and indexes mapped from their names to their SQL text. A trigger or
    /// index is attached to the name it is defined on and is ignored when that name has no entry.
    /// </summary>
    private Dictionary<string, Tuple<Dictionary<string, string>, Dictionary<string,string>, Dictionary<string,string>>> LoadMetaData()
    {
        // Read metadata from existing tables.
        var result = new Dictionary<string, Tuple<Dictionary<string, string>,Dictionary<string, string>, Dictionary<string,string>>>();
        using (var read = MainProvider.GetReadAccess())
        using (var cmd = read.CreateCommand())
        {
            // ORDER BY type lists tables before views.
            cmd.CommandText = "SELECT tbl_name, sql, type FROM sqlite_master WHERE type='table' or type='view' ORDER BY type;";
            using (var reader = cmd.ExecuteReader())
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        var name = reader.GetString(0);
                        var sql = reader.GetString(1);
                        var isTable = reader.GetString(2).Equals("table");
                        // A definition that cannot be parsed is logged and left out of the result,
                        // and reading continues with the next row.
                        try
                        {
                            result[name] = new Tuple<Dictionary<string, string>,Dictionary<string, string>,Dictionary<string,string>>(ParseTableMetadata(name, sql, isTable), new(), new());
                        } catch (Exception e)
                        {
                            Log(LogType.Error, "Invalid table metadata for " + name + ": " + e.FormatException());
                        }
                    }
                }
                reader.Close();
            }
            
            // Read index info
            cmd.CommandText = "select name, tbl_name, sql from sqlite_master where type='index' and sql is not null;";
            using (var reader = cmd.ExecuteReader())
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        var index = reader.GetString(0);
                        var name = reader.GetString(1);
                        if (result.ContainsKey(name))
                        {
                            var meta = result[name];
                            var sql = reader.GetString(2);
                            meta.Item3[index] = sql;
                        }
                    }
                }
            }
            
            // Read trigger info
            cmd.CommandText = "select name, tbl_name, sql from sqlite_master where type='trigger';";
            using (var reader = cmd.ExecuteReader())
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        var trigger = reader.GetString(0);
                        var name = reader.GetString(1);
                        if (result.ContainsKey(name))
                        {
                            var meta = result[name];
                            var sql = reader.GetString(2);
                            meta.Item2[trigger] = sql;
                        }
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Rereads metadata because rebuilds during the column checks may have dropped triggers. Those
    /// triggers then appear absent and are created again.
    /// </summary>
    private void LoadTriggers(SQLiteWriteAccessor access, IEnumerable<Type> ordered)
    {
        var metadata = LoadMetaData();
        foreach (var type in ordered)
        {
            if (type.GetCustomAttribute<AutoEntity>() != null)
                continue;
            
            CheckTriggers(access, type, metadata[type.Name].Item2);
        }
    }
    
    /// <summary>
    /// Rereads metadata so that indexes dropped by table rebuilds are seen as absent and are
    /// re-created.
    /// </summary>
    private void LoadIndexes(SQLiteWriteAccessor access, IEnumerable<Type> ordered)
    {
        var metadata = LoadMetaData();
        foreach (var type in ordered)
        {
            if (type.GetCustomAttribute<AutoEntity>() != null)
                continue;
            
            CheckIndexes(access, type, metadata[type.Name].Item3);
        }
    }

    /// <summary>
    /// Creates or checks the view of each auto entity and passes over the table types in ordered.
    /// Metadata is read once, before any view is created, so views dropped during table rebuilds
    /// count as missing and are created.
    /// </summary>
    private void LoadViews(SQLiteWriteAccessor access, IEnumerable<Type> ordered, CustomProperty[] customProperties, bool initialiseNulls)
    {
        var metadata = LoadMetaData();
        
        // Make sure tables exist
        foreach (var type in ordered)
        {
            if (type.GetCustomAttribute<AutoEntity>() is { } autoattribute)
            {
                if (!metadata.TryGetValue(type.Name, out var meta))
                {
                    Log(LogType.Message, "Creating Table: " + type.Name);
                    CreateTable(access, type, true, customProperties, initialiseNulls);
                }
                else
                {
                    CheckFields(access, type, meta.Item1, customProperties, initialiseNulls);
                }
            }
            
        }
        
    }
    
    /// <summary>
    /// Adds type and then, depth first, every type it links to. A type with no link properties is
    /// inserted at the front, and one with links is appended before its targets are visited. For
    /// {Order, Customer}, where Order links to Customer, Order is appended and then Customer is
    /// inserted at index 0, giving [Customer, Order]. The Contains check runs before recursion,
    /// which stops link cycles.
    /// </summary>
    private static void LoadType(Type type, List<Type> into)
    {
        // IF the type has already been loaded - no need to do anything more!
        if (into.Contains(type))
            return;
        
        var LinkFields = type.GetProperties().Where(x => x.PropertyType.GetInterfaces().Contains(typeof(IEntityLink))).ToArray();
        if (!LinkFields.Any())
        {
            into.Insert(0, type);
            return;
        }
     
        into.Add(type);
        foreach (var link in LinkFields)
        {
            // The linked entity type is the first generic argument of the nearest base class of
            // the link's type that has generic arguments. A property whose base chain has none
            // adds nothing.
            var linktype = link.PropertyType.BaseType;
            
            while (linktype != null && !linktype.GetGenericArguments().Any())
            {
                linktype = linktype.BaseType;
            }

            linktype = linktype?.GetGenericArguments().FirstOrDefault();

            if (linktype != null && linktype != type)
                LoadType(linktype, into);
        }
    }
    
    /// <summary>
    /// Joins property names with dots, so Customer followed by ID gives "Customer.ID", the naming
    /// used for nested link columns.
    /// </summary>
    private string ColumnName(params PropertyInfo[] properties)
    {
        var names = new List<string>();
        foreach (var property in properties)
        {
            names.Add(property.Name);
        }
        return string.Join(@".", names);
    }

    /// <summary>
    /// Maps a CLR type to an SQLite column type. The tests run in order and the first match wins,
    /// so an ordinal type is INT even if a later test would also match. Dates and enums map to
    /// TEXT, TimeSpan and decimal to REAL, byte arrays, string arrays and IPackable values to BLOB,
    /// and anything else to TEXT.
    /// </summary>
    private string ColumnType(Type type)
    {
        if (type.IsOrdinal()) return "INT";
        if (type.IsEnum) return "TEXT";
        if (type == typeof(DateTime)) return "TEXT";
        if (type == typeof(TimeSpan)) return "REAL";
        if (type == typeof(string[])) return "BLOB";
        if (type == typeof(byte[])) return "BLOB";
        if (type.IsFloatingPoint() || type == typeof(decimal)) return "REAL";
        if (type.GetInterfaces().Contains(typeof(IPackable)))
            return "BLOB";
        return "TEXT";
    }

    /// <summary>
    /// Fills fields with column name to definition, the same text ParseTableMetadata recovers from
    /// a stored table, such as "TEXT PRIMARY KEY" for ID. Only properties marked as database
    /// columns are included. With initialiseNulls each definition also gets DEFAULT and the escaped
    /// default value for its property type, which is how InitializeNulls changes the stored
    /// definitions.
    /// </summary>
    private void LoadFields(Type type, Dictionary<string, string> fields, bool initialiseNulls)
    {
        var aEntity = type.GetCustomAttribute<AutoEntity>();
        // An auto entity takes its columns from its generator's definition type rather than from
        // itself; an interface definition also holds those of the interfaces it extends (IEntity's ID).
        var definition = aEntity?.Generator is not null ? aEntity.Generator.Definition : type;
        foreach (var column in (definition.IsInterface ? definition.GetInterfaces() : []).Prepend(definition).SelectMany(DatabaseSchema.Properties)
                     .Where(x => x.IsDBColumn))
        {
            var nullvalue = SQLiteProvider.EscapeValue(SQLiteProvider.GetColumnDefaultValue(column.PropertyType));
            fields[column.Name] = ColumnType(column.PropertyType) +
                                  (column.Name.Equals(("ID")) ? " PRIMARY KEY" : "") +
                                    (initialiseNulls ? $" DEFAULT {nullvalue}" : "");
        }
    }
    
    /// <summary>
    /// Lists the CREATE INDEX statements a table should have: one for each link column ending in
    /// .ID and one for each property with SecondaryIndexAttribute. For Order with a Customer link
    /// this yields "CREATE INDEX idxOrderCustomerID ON Order ([Customer.ID])". CheckIndexes
    /// compares these strings exactly with the stored sql, so changing the formatting here drops
    /// and re-creates every index.
    /// </summary>
    private List<string> LoadIndexes(Type type)
    {
        var indexes = new List<string>();
        foreach (var column in DatabaseSchema.Properties(type).Where(x => x.IsDBColumn))
        {
            if ((column.Parent?.IsEntityLink ?? false) && column.Name.EndsWith(".ID"))
            {
                var tablename = CoreUtils.EntityName(type).Split('.').Last();
                indexes.Add(string.Format("CREATE INDEX idx{0}{1} ON {0} ([{2}])", tablename, column.Name.Replace(".",""), column.Name));
            }
            else if (column.HasAttribute<SecondaryIndexAttribute>())
            {
                var tablename = CoreUtils.EntityName(type).Split('.').Last();
                indexes.Add(String.Format("CREATE INDEX idx{0}{1} ON {0} ([{2}])", tablename, column.Name.Replace(".",""), column.Name));
            }
        }

        return indexes;
    }

    /// <summary>
    /// Records how deleting a row of type affects other tables. Every non-auto type is scanned for
    /// non-calculated properties whose parent link targets type. Links whose
    /// EntityRelationshipAttribute specifies Cascade go to the delete list, and all others,
    /// including links with no attribute, go to the set-null list.
    /// </summary>
    private void LoadDeletions(Type type)
    {
        var deletions = new List<Tuple<Type, List<string>>>();
        var setNulls = new List<Tuple<Type, List<string>>>();
        foreach (var linktype in Types.Where(x => x.GetCustomAttribute<AutoEntity>() == null))
        { // For each entity type, find the entity properties that use this one as a link
            var fields = new List<string>();
            var setnull = new List<string>();
            foreach (var link in DatabaseSchema.LocalProperties(linktype).Where(x =>
                         x.Parent is { IsEntityLink: true } && x.Parent.PropertyType.GetInterfaceDefinition(typeof(IEntityLink<>))?.GenericTypeArguments[0] == type &&
                         !x.IsCalculated))
            {
                var ERAttribute = link.Parent?.GetAttribute<EntityRelationshipAttribute>();
                if (ERAttribute is not null && ERAttribute.Action == DeleteAction.Cascade)
                    fields.Add(link.Name);
                else
                    setnull.Add(link.Name);
            }

            // Sorting fixes the column order, so LoadTrigger builds the same trigger text on each
            // run and CheckTriggers does not replace an unchanged trigger.
            setnull.Sort();
            fields.Sort();
            if (setnull.Count > 0)
                setNulls.Add(new Tuple<Type, List<string>>(linktype, setnull));
            if (fields.Count > 0)
                deletions.Add(new Tuple<Type, List<string>>(linktype, fields));
        }
        // Entries are written only when they are non-empty; LoadTrigger treats a missing key as
        // nothing to do.
        if (deletions.Count > 0)
            _cascades[type] = deletions;
        if (setNulls.Count > 0)
            _setNulls[type] = setNulls;
    }

    /// <summary>
    /// Builds one BEFORE DELETE trigger per table that nulls links first and then deletes cascaded
    /// rows. If Order.[Customer.ID] cascades, deleting a Customer runs "DELETE FROM Order WHERE
    /// [Customer.ID] = old.ID;" inside the trigger. Returns null when no table refers to this type.
    /// </summary>
    private string LoadTrigger(Type type)
    {
        var delete = new List<string>();

        if (_setNulls.TryGetValue(type, out var setNulls))
        {
            foreach (var (linktype, fields) in setNulls)
            {
                foreach (var field in fields)
                {
                    delete.Add($@"UPDATE {linktype.Name} SET [{field}] = NULL WHERE [{field}] = old.ID;");
                }
            }
        }
        if (_cascades.TryGetValue(type, out var deletions))
        {
            foreach (var (linktype, fields) in deletions)
            {
                foreach (var field in fields)
                {
                    delete.Add($@"DELETE FROM {linktype.Name} WHERE [{field}] = old.ID;");
                }
            }
        }

        if (delete.Count == 0)
            return null;
        
        return $"CREATE TRIGGER {type.Name}_BEFOREDELETE BEFORE DELETE ON {type.Name} FOR EACH ROW BEGIN {string.Join(' ', delete)} END";
    }

    /// <summary>
    /// Drops and re-creates the view of every auto entity that has a generator, even when its
    /// columns are unchanged, by going through RebuildTable's view branch. A write access is opened
    /// for each view and released at the end of that iteration.
    /// </summary>
    public void ForceRecreateViews()
    {
        var ordered = new List<Type>();
        foreach (var type in Types)
            LoadType(type, ordered);
        
        var customproperties = MainProvider.Load<CustomProperty>(null);

        var metadata = LoadMetaData();
        foreach(var type in ordered.Where(x => x.GetCustomAttribute<AutoEntity>()?.Generator != null))
        {
            var aEntity = type.GetCustomAttribute<AutoEntity>();
            var entity = CoreUtils.EntityName(type).Split('.').Last();
            if (!metadata.ContainsKey(entity))
            {
                Log(LogType.Message, "Creating Table: " + CoreUtils.EntityName(type).Split('.').Last());
                using var access = MainProvider.GetWriteAccess();
                CreateTable(access, type, true, customproperties, false);
            }
            else
            {

                var fields = new Dictionary<string, string>();
                // fields is passed only as RebuildTable's type_fields, which the view branch does
                // not read.
                LoadFields(aEntity.Generator.Definition, fields, false);
                using var access = MainProvider.GetWriteAccess();
                RebuildTable(access, type, metadata[entity].Item1, fields, customproperties, false);
            }
        }

    }
    
    /// <summary>
    /// Views must expose the standard ID, audit and Deleted columns; any the generator's definition lacks
    /// are returned with null values so they can be selected as NULL.
    /// </summary>
    private Dictionary<string, object> CheckDefaultColumns(IAutoEntityGenerator generator, bool initialiseNulls)
    {
        // Only the keys of defFields are used here. initialiseNulls changes only the definition
        // strings, and those are discarded.
        var defFields = new Dictionary<string, string>();
        LoadFields(generator.Definition, defFields, initialiseNulls);
        
        var fields = new Dictionary<string, object>();
        if (!defFields.ContainsKey("ID"))
            fields["ID"] = null;
        if (!defFields.ContainsKey("Created"))
            fields["Created"] = null;
        if (!defFields.ContainsKey("CreatedBy"))
            fields["CreatedBy"] = null;
        if (!defFields.ContainsKey("LastUpdate"))
            fields["LastUpdate"] = null;
        if (!defFields.ContainsKey("LastUpdateBy"))
            fields["LastUpdateBy"] = null;
        if (!defFields.ContainsKey("Deleted"))
            fields["Deleted"] = null;
        return fields;
    }

    /// <summary>
    /// Executes a single CREATE statement for type. An auto entity becomes a view whose SELECT is
    /// built according to its generator kind, and any other type becomes a table whose columns come
    /// from LoadFields. A failure is logged and rethrown to the caller.
    /// </summary>
    private void CreateTable(SQLiteWriteAccessor access, Type type, bool includeconstraints,
        CustomProperty[] customproperties, bool initialiseNulls)
    {
        // get the properties of the class
        var tablename = CoreUtils.EntityName(type).Split('.').Last();
        var query = new List<string>();

        var aEntity = type.GetCustomAttribute<AutoEntity>();
        if (aEntity != null)
        {
            using(var command = access.CreateCommand())
            {
                // Any existing view under this name is dropped first so that CREATE VIEW does not
                // fail on a name already in use.
                command.CommandText = "select name from sqlite_master where type='view' and name='" + tablename + "';";
                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            MainProvider.ExecuteSQL(access, string.Format("DROP VIEW {0}", reader.GetString(0)));
                        }
                    }
                }
            }
            
            query.Add("CREATE VIEW");
            query.Add(CoreUtils.EntityName(type).Split('.').Last());
            query.Add("AS");

            // For union views, each source table contributes one SELECT that yields the
            // definition's columns, and the selects are joined with UNION.
            if (aEntity.Generator is IAutoEntityUnionGenerator ugenerator)
            {
                var selects = new List<string>();
                foreach (var priTable in ugenerator.Tables)
                {
                    var priColumns = new List<IBaseColumn>();
                    var priFields = CheckDefaultColumns(ugenerator, initialiseNulls);
                    var priProps = new Dictionary<string, string>();
                    LoadFields(ugenerator.Definition, priProps, initialiseNulls);
                    
                    var secProps = new Dictionary<string, string>();
                    LoadFields(priTable.Entity, secProps, initialiseNulls);
                    
                    // Each definition column is filled, in order of preference, from an explicit
                    // mapping, a constant, a same-named column on the source entity, or NULL.
                    // Constants and NULLs go into priFields, which the select emits as literal
                    // columns. Standard columns the definition lacks start in priFields as NULL.
                    foreach (var field in priProps.Keys)
                    {
                        var map = priTable.Mappings.FirstOrDefault(x => string.Equals(x.Target.Property, field));
                        if (map != null)
                        {
                            priColumns.Add(map.Source);
                        }
                        else
                        {
                            var cns = priTable.Constants.FirstOrDefault(x => string.Equals(x.Mapping.Property, field));
                            if (cns != null)
                            {
                                priFields[field] = cns.Value;
                            }
                            else
                                if (secProps.ContainsKey(field))
                                    priColumns.Add(Column.Create(type, field));
                                else
                                    priFields[field] = null;                            
                        }
                    }
                    
                    var select = MainProvider.PrepareSelectNonGeneric(priTable.Entity, new SQLiteCommand(), 'A', priTable.Filter, priColumns, null, null, priFields, null, ugenerator.Distinct);
                    selects.Add(select);
                }
                
                // UNION rather than UNION ALL, so rows that are equal across sources appear once.
                query.Add(string.Join(" UNION ", selects));
                
            } else if (aEntity.Generator is IAutoEntityCrossGenerator cgenerator)
            {
                // Cross views join two entities on their link columns and expose one property of
                // each under its mapped name, plus NULL for each standard column the definition
                // lacks.
                var priFields = new List<string>();
                
                foreach (var priField in CheckDefaultColumns(cgenerator, initialiseNulls))
                    priFields.Add(SQLiteProvider.EscapeValue(priField.Value) + " as [" + priField.Key + "]");
                
                // Left entity fields
                var query2 =
                    $@"SELECT {(cgenerator.Distinct ? "DISTINCT" : "")} {cgenerator.LeftEntity()}.[{cgenerator.LeftProperty()}] as [{cgenerator.LeftMapping()}], {cgenerator.RightEntity()}.[{cgenerator.RightProperty()}] as [{cgenerator.RightMapping()}], {string.Join(", ", priFields)} FROM {cgenerator.LeftEntity()}, {cgenerator.RightEntity()} WHERE {cgenerator.LeftEntity()}.[{cgenerator.LeftLink()}] = {cgenerator.RightEntity()}.[{cgenerator.RightLink()}]";
                
                query.Add(query2);
            }
            else if (aEntity.Generator is IAutoEntityCartesianGenerator xgenerator)
            {
                // Cartesian views wrap each source's select as a subquery named T0, T1 and so on,
                // in source order. The subqueries are listed comma-separated in FROM, so the rows
                // are every combination of the sources' rows; with two sources the FROM reads
                // "(...) T0, (...) T1".
                var columns = new List<string>();
                var tables = new List<string>();
                var joins = new List<string>();
                
                int idx = 0;
                foreach (var source in xgenerator.Tables)
                {
                    var select = MainProvider.PrepareSelectNonGeneric(source.Type, new SQLiteCommand(), 'A', source.Filter, source.Columns.Columns(), null,
                        null, null, null, xgenerator.Distinct);
                    
                    tables.Add($"({select}) T{idx}");
                    
                    foreach (var mapping in source.Mappings)
                        columns.Add($"T{idx}.[{mapping.Column.Property}] as [{mapping.Mapping.Property}]");
                    
                    idx += 1;
                    
                }

                // Constants and the missing standard columns are added as literal columns after
                // the mapped ones.
                foreach (var constant in xgenerator.Constants)
                    columns.Add(SQLiteProvider.EscapeValue(constant.Constant) + " as [" + constant.Mapping.Property + "]");
                
                foreach (var priField in CheckDefaultColumns(xgenerator, initialiseNulls))
                    columns.Add(SQLiteProvider.EscapeValue(priField.Value) + " as [" + priField.Key + "]");


                var sqlBuilder = new StringBuilder();
                sqlBuilder.Append("SELECT ");
                sqlBuilder.Append(string.Join(", ", columns));
                sqlBuilder.Append(" FROM ");
                sqlBuilder.Append(string.Join(", ", tables));
                if (joins.Any())
                    sqlBuilder.Append($" WHERE {string.Join(" AND ", joins)}");

                query.Add(sqlBuilder.ToString());
                
            }
            else if (aEntity.Generator is IAutoEntitySummaryGenerator sgenerator)
            {
                // Summary views group the source table, aliased A1, by its ID columns. ID and the
                // audit columns are selected as NULL literals.
                var columns = new List<string>()
                {
                    "NULL as [ID]",
                    "NULL as [Created]",
                    "NULL as [CreatedBy]",
                    "NULL as [LastUpdate]",
                    "NULL as [LastUpdateBy]"
                };
                var groups = new List<string>();
                var having = "";

                foreach (var idcolumn in sgenerator.IDColumns())
                {
                    columns.Add($"A1.[{idcolumn.Source}] as [{idcolumn.Property}]");
                    groups.Add($"A1.[{idcolumn.Source}]");
                }

                using (var cmd = access.CreateCommand())
                {
                    var tableMaps = new Dictionary<string, string>();
                    var tables = new List<Tuple<string, string, string, string>>();
                    var priorJoins = new List<string>();
                    
                    // tableMaps, tables and priorJoins are shared by all aggregate formulas and by
                    // the having clause, so they accumulate what each formula needed.
                    foreach (var aggregate in sgenerator.AggregateColumns())
                    {
                        var formula = MainProvider.LoadComplexFormula(cmd, sgenerator.SourceType, 'A', tableMaps, tables, priorJoins, 
                            aggregate.Definition.GetFormula(),false);
                        // The aggregate function name is prefixed directly to the formula text. An
                        // aggregate kind not listed leaves the formula unwrapped.
                        var newsql = aggregate.Aggregate == AutoEntitySummaryAggregate.Sum ? "sum" + formula :
                            aggregate.Aggregate == AutoEntitySummaryAggregate.Avg ? "avg" + formula :
                            aggregate.Aggregate == AutoEntitySummaryAggregate.Count ? "count" + formula :
                            aggregate.Aggregate == AutoEntitySummaryAggregate.Min ? "min" + formula :
                            aggregate.Aggregate == AutoEntitySummaryAggregate.Max ? "max" + formula :
                            formula;
                        columns.Add(newsql + " as [" + aggregate.Property + "]");
                    }

                    if (sgenerator.HavingFilter is not null)
                    {
                        having = MainProvider.GetFilterClauseNonGeneric(sgenerator.Definition, cmd, 'A',
                            sgenerator.HavingFilter, tables, tableMaps, priorJoins, false);
                        having = having.Replace("A1.", "");
                    }
                }

                var sql = $@"SELECT
  {string.Join(",\n  ", columns)} 
FROM 
  {sgenerator.SourceType.Name.Split('.').Last()} A1 
GROUP BY
  {string.Join(",\n  ", groups)}";
                // HAVING is appended only when the filter produced non-blank text.
                if (!string.IsNullOrWhiteSpace(having))
                {
                    sql += $@"
HAVING 
  {having}";
                }

                query.Add(sql);
            }

            query.Add(";");
        }
        else
        {
            // Table text takes the form "CREATE TABLE Order ( [ID] TEXT PRIMARY KEY, [Customer.ID]
            // TEXT );" with columns in LoadFields order, and ParseField recovers exactly these
            // definitions.
            query.Add("CREATE TABLE");
            query.Add(CoreUtils.EntityName(type).Split('.').Last());
            query.Add("(");

            // Fields
            var fields = new Dictionary<string, string>();
            var constraints = new List<string>();

            LoadFields(type, fields, initialiseNulls);


            var parts = new List<string>();
            foreach (var field in fields.Keys)
            {
                parts.Add($"[{field}] {fields[field]}");
            }

            if (includeconstraints) 
                parts.AddRange(constraints);
            
            query.Add(string.Join(", ", parts));
            query.Add(");");
        }

        // Parts are joined with single spaces, so a view whose select starts with "SELECT "
        // contains the " AS SELECT " marker that ParseTableMetadata splits on.
        var statement = string.Join(@" ", query);
        
        try
        {
            MainProvider.ExecuteSQL(access, statement);
        }
        catch (Exception x)
        {
            Log(LogType.Error, "Unable to Create Table: " + x.Message);
            throw;
        }
    }

    /// <summary>
    /// Brings a stored table or view into line with type. table_fields are the stored columns and
    /// type_fields the expected ones, and only names present in both are copied. Views hold no
    /// data, so they are dropped and created again.
    /// </summary>
    private void RebuildTable(SQLiteWriteAccessor access, Type type, Dictionary<string,string> table_fields, Dictionary<string,string> type_fields,
        CustomProperty[] customproperties, bool initialiseNulls = false)
    {
        var tablename = CoreUtils.EntityName(type).Split('.').Last();

        if (type.GetCustomAttribute<AutoEntity>() != null)
        {
            Log(LogType.Message, "Recreating View: " + tablename);
            try
            {
                var type2 = "";
                using(var command = access.CreateCommand())
                {
                    // Triggers on the view are dropped before the view itself.
                    command.CommandText = "select name from sqlite_master where type='trigger' and tbl_name='" + tablename + "' and sql is not null;";
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                MainProvider.ExecuteSQL(access, string.Format("DROP TRIGGER {0}", reader.GetString(0)));
                            }
                        }
                    }
                    // The object stored under this name may be a table or a view. Its type is read
                    // so the matching DROP statement is issued, and nothing is dropped when no
                    // object exists.
                    command.CommandText = "select type from sqlite_master where name='" + tablename + "' and sql is not null;";
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                type2 = reader.GetString(0).ToUpper();
                            }
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(type2))
                {
                    MainProvider.ExecuteSQL(access, string.Format("DROP {0} {1};", type2, tablename));
                }

                CreateTable(access, type, true, customproperties, initialiseNulls);
            }
            catch (Exception x)
            {
                Log(LogType.Error, string.Format("RebuildTable({0}) [VIEW] failed: {1}\n{2}", tablename, x.Message, x.StackTrace));
                throw;
            }
        }
        else
        {
            Log(LogType.Message, "Rebuilding Table: " + tablename);
            try
            {
                MainProvider.ExecuteSQL(access, "PRAGMA foreign_keys = off;");
                using var transaction = access.Connection.BeginTransaction();
                // Every view and trigger in the database is dropped, not only those of this table,
                // along with this table's indexes, whose names the new table's indexes will reuse.
                // Start and InitializeNulls re-create them afterwards. The DROP statements are
                // collected first and run after the readers close.
                var tables = new List<string>();
                using (var command = access.CreateCommand())
                {
                    command.CommandText = "select name from sqlite_master where type='view' and sql is not null;";
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                tables.Add(string.Format("DROP VIEW {0}", reader.GetString(0)));
                            }
                        }
                    }
                    command.CommandText = "select name from sqlite_master where type='trigger' and sql is not null;";
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                          while (reader.Read())
                            {
                                tables.Add(string.Format("DROP TRIGGER {0}", reader.GetString(0)));
                            }      
                        }
                    }
                    command.CommandText = string.Format("select name from sqlite_master where type='index' and tbl_name='{0}' and sql is not null;", tablename);
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                tables.Add(string.Format("DROP INDEX {0}", reader.GetString(0)));
                            }      
                        }
                    }
                }
                foreach (var t in tables)
                    MainProvider.ExecuteSQL(access, t);
                var hastable = false;
                using (var command = access.CreateCommand())
                {
                    command.CommandText = "select name from sqlite_master where type='table' and tbl_name='" + tablename + "' and sql is not null;";
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            hastable = true;
                        }
                    }
                }
                // An existing table is renamed to _Name_old, so Order becomes _Order_old, which
                // frees the name for CreateTable.
                if (hastable)
                    MainProvider.ExecuteSQL(access, string.Format("ALTER TABLE {0} RENAME TO _{0}_old;", tablename));

                CreateTable(access, type, true, customproperties, initialiseNulls);
                // Stored [ID], [Name], [Gone] against expected [ID], [Name], [Qty] gives "INSERT
                // INTO T ([ID], [Name]) SELECT [ID], [Name] FROM _T_old;". Gone is discarded, and
                // Qty starts as NULL or at its DEFAULT.
                var columnmap = new List<Tuple<string,string>>();
                foreach (var field in type_fields.Keys)
                {
                    if (table_fields.ContainsKey(field))
                    {
                        // With initialiseNulls, each copied column except ID is wrapped in IFNULL
                        // with its type's default value, so existing NULLs are replaced during the
                        // copy.
                        if (initialiseNulls)
                        {
                            if (field == "ID")
                                columnmap.Add(new Tuple<string, string>("[" + field + "]", "[" + field + "]"));
                            else
                            {
                                var nullvalue = SQLiteProvider.EscapeValue(
                    
                                    SQLiteProvider.GetColumnDefaultValue(DatabaseSchema.PropertyStrict(type, field).PropertyType)
                                );
                                columnmap.Add(new Tuple<string,string>("[" + field + "]", $"IFNULL([{field}],{nullvalue}) as [{field}]"));
                            }                           
                        }
                        else
                            columnmap.Add(new Tuple<string,string>("[" + field + "]", "[" + field + "]"));
                    }
                }

                if (hastable)
                {
                    MainProvider.ExecuteSQL(access, string.Format("INSERT INTO {0} ({1}) SELECT {2} FROM _{0}_old;",
                        tablename,
                        string.Join(", ", columnmap.Select(x => x.Item1)),
                        string.Join(", ", columnmap.Select(x => x.Item2))
                        ));
                    MainProvider.ExecuteSQL(access, string.Format("DROP TABLE _{0}_old;", tablename));
                }

                // The rename, create, copy and drop commit together. If a step throws, disposing
                // the uncommitted transaction rolls it back, and the error is logged and rethrown.
                transaction.Commit();
                MainProvider.ExecuteSQL(access, "PRAGMA foreign_keys = on;");
            }
            catch (Exception x)
            {
                Log(LogType.Error, string.Format("RebuildTable({0}) [TABLE] failed: {1}\n{2}", tablename, x.Message, x.StackTrace));
                throw;
            }
        }
    }

    /// <summary>
    /// Decides whether type's stored columns need a rebuild. A rebuild happens when an expected
    /// column is missing, when a non-empty stored definition differs from the expected one, when a
    /// stored column is no longer expected, or whenever a forced rebuild is active. Views have
    /// empty stored definitions, so for them only the names are compared.
    /// </summary>
    private void CheckFields(SQLiteWriteAccessor access, Type type, Dictionary<string, string> current_fields, CustomProperty[] customproperties, bool initialiseNulls)
    {
        // get database fields
        var fields = new Dictionary<string, string>();
        // get the properties of the class

        var aEntity = type.GetCustomAttribute<AutoEntity>();
        LoadFields(type, fields, initialiseNulls);
        var rebuild = false;
        
        foreach (var field in fields.Keys)
        {
            // Sneaky - check for time types being stored in double (i.e. hh:mm:ss versus decimal)
            try
            {
                // The property type comes from a custom property of the same name when there is
                // one, and otherwise from the class itself.
                Type proptype;
                var customproperty = customproperties.FirstOrDefault(x => string.Equals(x.Name, field)); 
                if (customproperty != null)
                    proptype = customproperty.PropertyType;
                else
                    proptype = CoreUtils.GetProperty(type, field).PropertyType;
                
                // When a table's TimeSpan column is about to change definition, its "hh:mm:ss"
                // text is rewritten in place as decimal hours before any rebuild copies it. For
                // example, "01:30:00" becomes 1 + 30/60 + 0/3600 = 1.5.
                if (aEntity == null && proptype == typeof(TimeSpan) && current_fields.ContainsKey(field) &&
                    !current_fields[field].Equals(fields[field]))
                {
                    var sql =
                        $"update {type.Name} set [{field}] = cast(substr([{field}],1,2) as double) + cast(substr([{field}],4,2) as double)/60 + cast(substr([{field}],7,2) as double)/3600 where [{field}] like \"%:%:%\"";
                    MainProvider.ExecuteSQL(access, sql);
                }
            }
            catch (Exception x)
            {
                // A lookup or update failure is logged, and the column comparison below still runs
                // for this field.
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {x.Message}\n{x.StackTrace}");
            }
            

            // check if the field exists in the current fields, if not, need to rebuild
            // check if the field matches the datatype definition, if not, need to rebuild
            if (!current_fields.ContainsKey(field) || !string.IsNullOrWhiteSpace(current_fields[field]) && current_fields[field] != fields[field])
            {
                // The condition reads as missing OR (definition non-empty AND different), because
                // && binds tighter than ||.
                rebuild = true;
                // rebuild by first changing existing table name, then creating a new table
                // and insert into based on common fields, delete old table
                // use transaction for rebuilding table
            }
        }

        // check if the fields in the database exist, if not, need to rebuild
        foreach (var field in current_fields.Keys)
            if (!fields.ContainsKey(field))
                rebuild = true;

        // The non-short-circuit | evaluates both flags and gives the same result as ||.
        // initialiseNulls is not passed, so rebuilds started from here use RebuildTable's default
        // of false and add no IFNULL.
        if (bForceRebuild | rebuild)
            RebuildTable(access, type, current_fields, fields, customproperties);
    }

    /// <summary>
    /// Drops each stored index whose SQL is not in the expected list, then creates each expected
    /// statement not found among the stored SQL. Matching is by exact text, so an index whose
    /// definition changed is dropped first and then re-created under the same name.
    /// </summary>
    private void CheckIndexes(SQLiteWriteAccessor access, Type type, Dictionary<string, string> db_indexes)
    {
        var constraints = LoadIndexes(type);

        // Delete redundant indexes (they will be rebuilt down below)
        foreach (var x in db_indexes.Keys)
        {
            if (!constraints.Contains(db_indexes[x]))
                MainProvider.ExecuteSQL(access, string.Format("DROP INDEX {0}", x));
        }
        
        // Add indexes
        foreach (var constraint in constraints)
        {
            if (!db_indexes.ContainsValue(constraint))
                MainProvider.ExecuteSQL(access, constraint);
        }       
    }
    
    /// <summary>
    /// Rebuilds the deletion maps for type and then drops each stored trigger on the table whose
    /// SQL differs from the expected trigger. When the expected trigger is null, every stored
    /// trigger is dropped. The expected trigger is then created unless identical text is already
    /// stored.
    /// </summary>
    private void CheckTriggers(SQLiteWriteAccessor access, Type type, Dictionary<string, string> db_triggers)
    {
        LoadDeletions(type);

        var constraint = LoadTrigger(type);
        
        foreach (var (x, v) in db_triggers)
            if (!Equals(constraint, v))
                MainProvider.ExecuteSQL(access, "DROP TRIGGER " + x);

        if (constraint != null && !db_triggers.ContainsValue(constraint))
            MainProvider.ExecuteSQL(access, constraint);
    }

    private static object writelock = new();
    
    /// <summary>
    /// Rebuilds every table with DEFAULT clauses and IFNULL copies, so existing NULLs take each
    /// column type's default. Triggers, indexes and views are then re-created because the rebuilds
    /// dropped them, and the views are also built with initialiseNulls set.
    /// </summary>
    public void InitializeNulls()
    {
        using var access = MainProvider.GetWriteAccess();

        var ordered = new List<Type>();
        foreach (var type in Types)
            LoadType(type, ordered);

        var metadata = LoadMetaData();
        var customproperties = MainProvider.Load<CustomProperty>(null);

        foreach (var type in ordered)
        {
            if (type.GetCustomAttribute<AutoEntity>() != null)
                continue;
            
            var fields = new Dictionary<string, string>();
            LoadFields(type, fields, true);
            // metadata is read once before the loop. Rebuilding one table leaves the stored
            // columns of the others as they were, so the later lookups still match.
            RebuildTable(access, type, metadata[type.Name].Item1, fields, customproperties, true);
        }

        LoadTriggers(access, ordered);
        LoadIndexes(access, ordered);
        LoadViews(access, ordered, customproperties, true);

    }
    
    /// <summary>
    /// Rewrites every string[] column from the layout ReadStringArray reads into the format written
    /// by CoreBinaryWriter with the latest settings. Each table is updated in its own transaction.
    /// </summary>
    public void UpdateNotesFields()
    {
        using var access = MainProvider.GetWriteAccess();
        
        Log(LogType.Message, "Updating Notes Fields...");
        
        var ordered = new List<Type>();
        foreach (var type in Types)
            LoadType(type, ordered);

        foreach (var type in ordered)
        {
            if (type.GetCustomAttribute<AutoEntity>() != null)
                continue;
            
            var notes = new List<IProperty>();
            foreach (var prop in DatabaseSchema.LocalProperties(type))
                if (prop.PropertyType == typeof(string[]))
                    notes.Add(prop);

            if (notes.Count > 0)
            {
                Log(LogType.Message, "Updating Notes Fields for " + type.Name);
                
                // Reads ID and every string[] column of the table in a single query; a null result
                // throws.
                var result = MainProvider.Query("SELECT ID," + string.Join(',', notes.Select(x => "[" + x.Name + "]")) +
                                         " FROM " + type.Name) ?? throw new Exception("Query failed!");

                using (var transaction = access.BeginTransaction())
                using (var command = access.CreateCommand())
                {
                    foreach (var row in result.Rows)
                    {
                        var id = row.Get<Guid>("ID");

                        // Parameters are cleared for each row, so names restart at @p0 in each
                        // UPDATE and are numbered only across the columns actually updated in that
                        // row.
                        command.Parameters.Clear();

                        var updates = new List<string>();
                        foreach (var prop in notes)
                        {
                            var bytes = row.Get<byte[]>(prop.Name);
                            // NULL cells and blobs that ReadStringArray rejects are skipped and
                            // left unchanged. A row with nothing to update issues no statement.
                            if (bytes == null)
                                continue;

                            string[] values;
                            using (var stream = new MemoryStream(bytes))
                            {
                                try
                                {
                                    values = ReadStringArray(stream);
                                }
                                catch
                                {
                                    continue;
                                }
                            }

                            using var writestream = new MemoryStream(); 
                            using var writer = new CoreBinaryWriter(writestream, BinarySerializationSettings.Latest);
                            SerializationUtils.WriteBinaryValue(writer, values);
                            var newbytes = writestream.ToArray();
                            var parameter = $"@p{updates.Count}";
                            command.Parameters.AddWithValue(parameter, newbytes);
                            updates.Add($"[{prop.Name}] = {parameter}");
                        }
                        

                        if (updates.Count > 0)
                        {
                            // The row's ID goes into the WHERE clause as quoted text, while the
                            // new values are passed as parameters.
                            command.CommandText = $"UPDATE {type.Name} SET {string.Join<string>(',', updates)} WHERE [ID] = '{id}'";
                            
                            command.ExecuteNonQuery();
                            
                        }
                    }
                    transaction.Commit();
                }
            }
        }
    }

    /// <summary>
    /// Drops every stored table or view whose name matches no registered type's name. Views are
    /// dropped with DROP VIEW and tables with DROP TABLE.
    /// </summary>
    public void DropRedundantTables()
    {
        using var access = MainProvider.GetWriteAccess();
        
        // Stored names are compared with Type.Name using the default case-sensitive string
        // comparer.
        var tables = Types.Select(x => x.Name).ToHashSet();
        var metadata = LoadMetaData();
        var customproperties = MainProvider.Load<CustomProperty>(null);

        // Only names that LoadMetaData could parse are considered here.
        foreach (var table in metadata.Keys)
        {
            if (!tables.Contains(table))
            {
                Log(LogType.Message, "Dropping table " + table);
                var kind = "TABLE";
                using (var command = access.CreateCommand())
                {
                    command.CommandText = "select type from sqlite_master where name=@name and sql is not null;";
                    command.Parameters.AddWithValue("@name", table);
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read() && reader.GetString(0).Equals("view"))
                            kind = "VIEW";
                    }
                }
                MainProvider.ExecuteSQL(access, $"DROP {kind} " + table);
            }
        }
    }
    
    // Reads a string[] stored in the legacy .NET binary record format.
    private static string[] ReadStringArray(Stream stream)
    {
        // leaveOpen is true, so disposing the reader leaves the stream open for the caller's own
        // using.
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        // The data must start with a 0 byte, followed by 16 skipped bytes, then a 17 byte, an
        // object id and the element count.
        if (reader.ReadByte() != 0)
            throw new InvalidDataException("Expected serialization header");
        reader.ReadBytes(16); // root id, header id, major and minor version
        if (reader.ReadByte() != 17)
            throw new InvalidDataException("Expected string array");
        reader.ReadInt32(); // object id
        var length = reader.ReadInt32();
        // A negative count, or one larger than the bytes remaining, is rejected before the array
        // is allocated.
        if (length < 0 || length > stream.Length - stream.Position)
            throw new InvalidDataException("Invalid array length");

        var values = new string[length];
        var strings = new Dictionary<int, string>();
        var i = 0;
        // Each record fills one or more slots. Record 6 stores a new string under its id, 9
        // repeats a string stored earlier, 10 leaves one slot null, and 13 and 14 leave a run of
        // slots null, counted by a byte or an Int32. For example, length 3 with records 6(id 5,
        // "a"), 9(5), 10 gives ["a", "a", null].
        while (i < length)
        {
            switch (reader.ReadByte())
            {
                case 6:
                    var id = reader.ReadInt32();
                    values[i++] = strings[id] = reader.ReadString();
                    break;
                case 9:
                    values[i++] = strings.TryGetValue(reader.ReadInt32(), out var existing)
                        ? existing
                        : throw new InvalidDataException("Unknown string reference");
                    break;
                case 10:
                    i++;
                    break;
                case 13:
                    i += reader.ReadByte();
                    break;
                case 14:
                    var count = reader.ReadInt32();
                    if (count < 0)
                        throw new InvalidDataException("Invalid null count");
                    i += count;
                    break;
                default:
                    throw new InvalidDataException("Unexpected record");
            }
        }
        // A null run that overshoots the count ends the loop with i past length and is rejected
        // here, as is a missing closing 11 record.
        if (i != length || reader.ReadByte() != 11)
            throw new InvalidDataException("Expected end of message");
        return values;
    }
    
    private void Log(LogType type, string message)
    {
        // Sends the message through the static Logger with an empty second argument.
        Logger.Send(type, "", message);
    }
 }
