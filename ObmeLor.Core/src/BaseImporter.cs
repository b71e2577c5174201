/*
 * Reads rows from a source supplied by a subclass, maps each row's columns onto a new entity of
 * type T, resolves related records and existing keys, and saves the result. A subclass opens the
 * stream and fills Fields, through ReadHeader or InitialiseFields, before Import is called; Import
 * then calls MoveNext and ReadLine until the source ends. Import first walks Mappings to build one
 * ImportLookup per related type, plus an optional key lookup for T, and loads each result table
 * once. For each row it then sets lookup mappings, then plain mappings, then the ID from the key
 * table. The tables are shared across rows and grow as records are created or saved, and errors
 * and successful saves are written to Log and raised through the events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using ObmeLor.Clients;

namespace ObmeLor.Core;

/// <summary>
/// T must be creatable with new() because Import builds a fresh T for every row before any value is
/// set.
/// </summary>
public abstract class BaseImporter<T> : IImporter, IDisposable
    where T: Entity, IRemotable, IPersistent, new()
{

    /// <summary>
    /// Holds one type's query columns and its loaded rows. ID is the property path on T that
    /// receives a matched row's ID: "Customer.ID" for a mapping on "Customer.Code", or "ID" for the
    /// key lookup.
    /// </summary>
    private class ImportLookup
    {
        public ImportLookup(Type type, string id, ImportLoadEvent? onload)
        {
            Type = type;
            Fields = new List<string>();
            ID = id;
            OnLoad = onload;
        }
        
        public Type Type { get;  }
        public List<string>Fields { get; }
        public string ID { get; }
        /// <summary>
        /// Null until Refresh runs; Import refreshes only lookups whose Results are still null, so
        /// each table is loaded once per Import.
        /// </summary>
        public CoreTable Results { get; private set; }

        /// <summary>
        /// Only the key lookup is given the importer's OnLoad handler; related-type lookups get
        /// null here and always query their client.
        /// </summary>
        public event ImportLoadEvent? OnLoad; 
        
        public void Refresh()
        {
            // The ID column is needed in every table because both DoLookup and the key match in
            // Import read a matched row's "ID".
            if (!Fields.Contains("ID"))
            {
                Fields.Add("ID");
            }
            
            if (OnLoad != null)
            {
                // The handler receives the type, the column names and the ID path, and the table
                // it returns is used in place of a client query.
                Results = OnLoad?.Invoke(this, Type, Fields.ToArray(), ID);
            }
            else
            {
                var client = ClientFactory.CreateClient(Type);
                // Queries the type's client for the collected columns, with ID added.
                IColumns columns = Columns.None(Type).Add(Fields).Add("ID");
                Results = client.Query(null, columns, null);
            }
        }

    }

    /// <summary>
    /// HeaderRow 1 means the header is the first line; the readers here skip HeaderRow - 1 lines
    /// before reading it.
    /// </summary>
    public BaseImporter()
    {
        // Lists every property of T, since the predicate accepts all of them.
        Properties = CoreUtils.PropertyList(typeof(T), x => true).Keys.ToArray();
        Fields = Array.Empty<string>();
        Mappings = new List<ImportMapping>();
        HasHeader = true;
        HeaderRow = 1;
    }

    /// <summary>
    /// Closes the reader before dropping references; afterward Properties, Fields and Mappings are
    /// null.
    /// </summary>
    public void Dispose()
    {
        Close();
        Properties = null!;
        Fields = null!;
        Mappings = null!;
    }

    public string[] Properties { get; private set; }

    public bool HasHeader { get; set; }

    public int HeaderRow { get; set; }
    
    /// <summary>
    /// Column names in source order; ReadLine keys each row's values by these names, and a
    /// mapping's Field must match one of them to pick up a value.
    /// </summary>
    public string[] Fields { get; protected set; }
    
    public List<ImportMapping> Mappings { get; private set; }
    
    private readonly List<string> _log = new();

    /// <summary>
    /// Rebuilt from empty by each Import call.
    /// </summary>
    public IEnumerable<string> Log => _log;
    
    /// <summary>
    /// In the readers here, it skips HeaderRow - 1 lines, fills Fields and returns false when the
    /// source ends before the header.
    /// </summary>
    public abstract bool ReadHeader();
    
    public abstract bool Open(Stream stream);

    public abstract void Close();

    /// <summary>
    /// In the readers here, MoveNext only reports whether data remains and ReadLine does the
    /// advancing, so Import calls them as a pair for each row.
    /// </summary>
    public abstract bool MoveNext();
    
    public abstract Dictionary<string, string> ReadLine();

    public event ImportNotificationEvent? OnNotify;

    /// <summary>
    /// Sets the column names directly, for a source whose names are not read by ReadHeader.
    /// </summary>
    public void InitialiseFields(string[] fields)
    {
        Fields = fields;
    }

    /// <summary>
    /// BeforeProcess receives the mapped values for a row; returning false skips that row with no
    /// log entry.
    /// </summary>
    public event ImportPreProcessEvent? BeforeProcess;
    /// <summary>
    /// AfterProcess receives the filled item; returning false prevents the save.
    /// </summary>
    public event ImportPostProcessEvent? AfterProcess;
    /// <summary>
    /// Supplies the key table for T in place of a client query.
    /// </summary>
    public event ImportLoadEvent? OnLoad;
    /// <summary>
    /// When set, it replaces the default Client&lt;T&gt;.Save for each item.
    /// </summary>
    public event ImportSaveEvent? OnSave;
    /// <summary>
    /// OnLog receives every line written to Log, including errors with their "Error:" prefix.
    /// </summary>
    public event ImportLogEvent? OnLog;
    /// <summary>
    /// Receives error lines without the "Error:" prefix.
    /// </summary>
    public event ImportLogEvent? OnError;
    
    /// <summary>
    /// Converts one text value into the mapped property's type and sets it on item. Strings go in
    /// as they are, or upper-cased for code editors. For other types, blank text becomes
    /// CoreUtils.GetDefault for the type, and anything else goes through the type's TypeConverter.
    /// ConvertFrom without a culture uses the current culture, so numbers and dates parse by the
    /// machine's settings. A failed conversion throws to the caller, which logs the row and stops
    /// processing it.
    /// </summary>
    private void ImportValues(T item, ImportMapping mapping, string value)
    {
        var propInfo = DatabaseSchema.Property(typeof(T), mapping.Property);
        var propertytype = propInfo.PropertyType;

        // The property's value from before this import is recorded in OriginalValueList before it
        // is overwritten.
        item.OriginalValueList[mapping.Property] = CoreUtils.GetPropertyValue(item, mapping.Property);
        
        
        if (propertytype == typeof(string))
        {
            // Convert Strings Directly
            if (propInfo.Editor! is UniqueCodeEditor or CodeEditor) 
            {
                // "ab12" is stored as "AB12", so DoLookup later matches lookup rows against the
                // upper-cased text.
                CoreUtils.SetPropertyValue(item, mapping.Property, value?.ToUpper());
            }
            else
            {
                CoreUtils.SetPropertyValue(item, mapping.Property, value);
            }
        }
        else
        {
            // Some conversions don't do well with empty strings so convert to default value
            if (string.IsNullOrWhiteSpace(value))
            {
                // Blank text for an int property, for example, gives the default instead of a
                // conversion error.
                var defaultvalue = CoreUtils.GetDefault(propertytype);
                CoreUtils.SetPropertyValue(item, mapping.Property, defaultvalue);
            }
            else
            {
                // Let the framework do the conversion
                var convertvalue = TypeDescriptor.GetConverter(propertytype).ConvertFrom(value);
                CoreUtils.SetPropertyValue(item, mapping.Property, convertvalue);
            }
        }
    }

    /// <summary>
    /// Runs after ImportValues has set the lookup text, such as "Customer.Code". It splits the path
    /// into the navigation part "Customer" and the child "Code". The related type is the first
    /// generic argument of the navigation property's base type, and it selects that type's table
    /// from lookups. The first row whose child column equals the text supplies the ID, and that ID
    /// plus every lookup column is copied under the navigation path. Blank text leaves the item
    /// untouched.
    /// </summary>
    private void DoLookup(T item, ImportMapping mapping, List<ImportLookup> lookups)
    {
        // Drops the last path segment: "Customer.Address.Code" gives "Customer.Address".
        var lookupprop = string.Join(".", mapping.Property.Split('.').Reverse().Skip(1).Reverse());
        var loookupprop = CoreUtils.GetProperty(typeof(T), lookupprop);
        var childprop = mapping.Property.Split('.').Last();
        var basetype = loookupprop.PropertyType.BaseType;
        if (basetype != null)
        {
            var lookuptype = basetype.GetGenericArguments().FirstOrDefault();
            var lookup = lookups.FirstOrDefault(x => x.Type.Equals(lookuptype));
            var rows = lookup.Results.Rows;
            var lookupvalue = CoreUtils.GetPropertyValue(item, mapping.Property) as string;
            if (!string.IsNullOrWhiteSpace(lookupvalue))
            {
                // Exact ordinal match, case-sensitive and untrimmed, unlike the key match in
                // Import, which trims.
                rows = rows.Where(r => string.Equals(r.Get<string>(childprop), lookupvalue)).ToList();
                var id = rows.Any() ? rows.First().Get<Guid>("ID") : Guid.Empty;

                // Lookup values other than Restrict and Create fall through with no ID set,
                // leaving only the typed text on the item.
                if (id == Guid.Empty)
                {
                    // There is no match - for restricted lookups raise an error, otherwise we can create a new record
                    if (mapping.Lookup == ImportLookupType.Restrict)
                        throw new Exception($"Lookup Value [{lookupvalue}] not found");
                    if (mapping.Lookup == ImportLookupType.Create)
                    {
                        // Create the item
                        var isaved = Activator.CreateInstance(lookuptype!)!;
                        // The child and Description both take the text; Description is read back
                        // from the new record, so any change made by its setter carries over.
                        CoreUtils.SetPropertyValue(isaved, childprop, lookupvalue);
                        var description = CoreUtils.GetPropertyValue(isaved, childprop) as string;
                        CoreUtils.SetPropertyValue(isaved, "Description", description);
                        
                        // The save is made through the related type's own client, with the note
                        // "Created by Import".
                        ClientFactory.CreateClient(lookuptype!)!.Save(isaved, "Created by Import");
                        
                        // Link the created item
                        id = (Guid?)CoreUtils.GetPropertyValue(isaved, "ID") ?? Guid.Empty;

                        // Add to the list of rows available
                        var row = lookup.Results.NewRow();
                        lookup.Results.FillRow(row, isaved);
                        // A later row with the same text then finds this record instead of
                        // creating a second one.
                        lookup.Results.Rows.Add(row);

                        CoreUtils.SetPropertyValue(item, lookup.ID, id);

                        // "Customer.ID" becomes "Customer", and each lookup field is copied to
                        // "Customer.<field>" from the new row.
                        var lookupid = string.Join(".", lookup.ID.Split('.').Reverse().Skip(1).Reverse());
                        foreach (var field in lookup.Fields)
                        {
                            CoreUtils.SetPropertyValue(item, string.Join(".", lookupid, field), row[field]);
                        }
                    }
                }
                else
                {
                    CoreUtils.SetPropertyValue(item, lookup.ID, id);

                    var lookupid = string.Join(".", lookup.ID.Split('.').Reverse().Skip(1).Reverse());
                    // Fill in all the other relevant data
                    foreach (var field in lookup.Fields)
                    {
                        // When several rows match, the first one supplies both the ID and the
                        // copied fields.
                        CoreUtils.SetPropertyValue(item, string.Join(".", lookupid, field), rows.First()[field]);
                    }
                }
                
            }
        }
    }
    
    /// <summary>
    /// Returns the number of rows saved. Rows that are vetoed, unchanged or fail at any step are
    /// not counted, and a failure ends only that row. For example, 10 rows with 2 errors and 1
    /// unchanged item return 7.
    /// </summary>
    public int Import()
    {
        _log.Clear();
        // hh is the 12-hour clock hour, and no AM/PM marker is written.
        _log.Add($"Import Log {DateTime.Now:dd/MM/yyyy hh:mm:ss}");
        _log.Add("==============================");
        
        var result = 0;
        ImportLookup? keyLookup = null;
        var lookups = new List<ImportLookup>();

        Notify("Preparing Import Mappings...");

        foreach (var mapping in Mappings)
        {
            // All key mappings feed one lookup for T, so an existing record is matched on every
            // key together.
            if (mapping.Key)
            {
                // Setup the Unique Keys for the main type
                // This is used to determine whether a record is add or edit
                if (keyLookup == null)
                {
                    // The columns start from LookupFactory's default columns for T, and each key
                    // property is added after them.
                    keyLookup = new ImportLookup(typeof(T), "ID", OnLoad);
                    // Add all the names
                    foreach (var name in LookupFactory.DefineColumns(typeof(T)).ColumnNames())
                    {
                        keyLookup.Fields.Add(name);
                    }
                    lookups.Add(keyLookup);
                }
                if (!keyLookup.Fields.Contains(mapping.Property))
                {
                    keyLookup.Fields.Add(mapping.Property);
                }
            }

            if (mapping.Lookup != ImportLookupType.None)
            {
                // For "Customer.Code", lookupprop is "Customer" and childprop is "Code".
                var lookupprop = string.Join(".", mapping.Property.Split('.').Reverse().Skip(1).Reverse());
                var loookupprop = CoreUtils.GetProperty(typeof(T), lookupprop);
                var childprop = mapping.Property.Split('.').Last();
                var basetype = loookupprop.PropertyType.BaseType;
                if (basetype != null)
                {
                    var lookuptype = basetype.GetGenericArguments().FirstOrDefault();
                    // There is one table per related type. Mappings on "Customer.Code" and
                    // "Customer.Name" share a table that loads both columns, and its ID path comes
                    // from whichever mapping appears first.
                    var lookup = lookups.FirstOrDefault(x => x.Type == lookuptype);
                    if (lookup == null)
                    {
                        // A null handler means this table is always loaded through the type's
                        // client.
                        lookup = new ImportLookup(lookuptype!, lookupprop + ".ID", null);
                        foreach (var name in LookupFactory.DefineColumns(lookuptype!).ColumnNames())
                        {
                            lookup.Fields.Add(name);
                        }
                        lookups.Add(lookup);
                    }

                    if (!lookup.Fields.Contains(childprop))
                    {
                        lookup.Fields.Add(childprop);
                    }
                    
                }
            }
        }

        if (keyLookup == null)
        {
            // We have made a judgement call here to not actually throw an error. More complex imports may
            // actually want to not have a key as the record will always be new, but oculd also have more complex
            // key calculations inside the import event code.
            WriteLog(0, "WARNING: No Key Fields Found - All Items will be treated as new");
        }
        else
        {
            Notify($"Loading {keyLookup!.Type.Name} Keys [{string.Join("]+[", keyLookup.Fields)}]");
            // Loaded before the other tables, through OnLoad when a handler is attached.
            keyLookup!.Refresh();
        }

        // The key lookup is already in this list; it is skipped here once its Results are set.
        foreach (var lookup in lookups)
        {
            if (lookup.Results == null)
            {
                Notify($"Loading {lookup.Type.Name} Lookups [{string.Join("]+[", lookup.Fields)}]");
                lookup.Refresh();
            }
        }
        
        // Counts data rows from 1; header lines are not counted.
        var rowindex = 0;
        while (MoveNext())
        {
            rowindex++;
            var item = new T();
            
            Notify($"Parsing Row {rowindex}");
            
            // Parse the read line
            
            Dictionary<string, string> values = null!;
            try
            {
                var lineValues = ReadLine();

                // Each mapping yields its column's text, or empty text when the column is missing
                // from the line, or its Constant when Field is blank. A Property that appears
                // twice in Mappings throws here, so every row is logged as a read error.
                values = Mappings.ToDictionary(x => x.Property, x =>
                {
                    if (!CoreUtils.IsNullOrWhiteSpace(x.Field))
                        return lineValues.GetValueOrDefault(x.Field) ?? string.Empty;
                    else
                        return x.Constant;
                });
                
            }
            catch (Exception e)
            {
                WriteError(rowindex, $"Error reading line: {e.Message}");
                continue;
            }
            // A missing handler counts as true.
            var success = BeforeProcess?.Invoke(this, values) ?? true;
            if (success)
            {
                // Do lookups
                foreach (var mapping in Mappings.Where(x=>x.Lookup != ImportLookupType.None))
                {
                    // Lookup mappings run before plain ones, so a plain mapping on a copied path
                    // such as "Customer.Name" overwrites the value DoLookup copied.
                    var value = values.GetValueOrDefault(mapping.Property) ?? string.Empty;
                    try
                    {
                        ImportValues(item, mapping, value);
                    }
                    catch (Exception e)
                    {
                        WriteError(rowindex, $"Unable to Set Value: {mapping.Property} [{value}] {e.Message}");
                        success = false;
                        // The first failing mapping ends the row; the remaining mappings are not
                        // applied.
                        break;
                    }
                    try
                    {
                        DoLookup(item, mapping, lookups);
                    }
                    catch (Exception e)
                    {
                        success = false;
                        WriteError(rowindex, $"Exception setting lookup values: {e.Message}");
                        break;
                    }
                }
                if (success)
                {

                    foreach (var mapping in Mappings.Where(x=> x.Lookup == ImportLookupType.None))
                    {
                        var value = values.GetValueOrDefault(mapping.Property) ?? string.Empty;
                        try
                        {
                            ImportValues(item, mapping, value);
                        }
                        catch (Exception e)
                        {
                            WriteError(rowindex, $"Unable to Set Value: {mapping.Property} [{value}] {e.Message}");
                            success = false;
                            break;
                        }
                    }
                    if (success)
                    {

                        if (keyLookup != null)
                        {
                            // Do a little more work to establish whether we are dealing with an existing
                            // item
                            try
                            {
                                // Each key mapping narrows the candidate rows in turn. Values are
                                // compared as trimmed, case-sensitive strings, so "ab12 " in the
                                // table matches "ab12" on the item, and null matches null.
                                var rows = keyLookup.Results.Rows.ToList();
                                foreach (var mapping in Mappings.Where(x=>x.Key))
                                {
                                    var keyvalue = CoreUtils.GetPropertyValue(item, mapping.Property);
                                    rows = rows.Where(r => string.Equals(r.Get<string>(mapping.Property)?.Trim(),
                                        keyvalue?.ToString()?.Trim())).ToList();
                                }
                                // No match gives Guid.Empty, which marks a new record; several
                                // matches take the first.
                                var id = rows.Any() ? rows.First().Get<Guid>("ID") : Guid.Empty;
                                CoreUtils.SetPropertyValue(item, "ID", id);
                            }
                            catch (Exception e)
                            {
                                success = false;
                                WriteError(rowindex, $"Unable to set Primary Key: {e.Message}");
                            }
                        }
                        else
                        {
                            // Without key mappings every item is saved as new.
                            CoreUtils.SetPropertyValue(item, "ID", Guid.Empty);
                        }

                        if (success)
                        {
                            // Post processing handler, only perform save if necessary
                            success = AfterProcess?.Invoke(this, item, values) ?? true;
                            // A veto from AfterProcess or an item with no changes is neither
                            // saved, counted nor logged.
                            if (success && item.IsChanged())
                            {
                                try
                                {
                                    // Evaluated before the save, while an empty ID still marks an
                                    // item that matched no existing record.
                                    var saveAndRefresh = keyLookup != null && item.ID == Guid.Empty;


                                    // saveAndRefresh is used to ensure that new items are saved immediately 
                                    // to ensure that duplicates from the same import are avoided
                                    if (OnSave != null)
                                        OnSave?.Invoke(this, item);
                                    else
                                        new Client<T>().Save(item);

                                    if (saveAndRefresh)
                                    {
                                        keyLookup!.Results.LoadRow(item);
                                    }

                                    List<object?> keyvalues = new();
                                    foreach (var mapping in Mappings.Where(x=>x.Key))
                                    {
                                        keyvalues.Add(CoreUtils.GetPropertyValue(item, mapping.Property));
                                    }
                                    // The log line lists the key values joined with " + ".
                                    WriteLog(rowindex, $"Successfully Imported [{string.Join(" + ", keyvalues)}]");
                                    
                                    result++;
                                }
                                catch (Exception e)
                                {
                                    // A failed save is logged and the row is not counted.
                                    WriteError(rowindex, $"Unable to Save Item: {e.Message}");
                                }
                            }
                        }
                    }
                }
            }
        }
        // A blank line closes the log for this run.
        _log.Add("");
        return result;
    }

    protected void Notify(string message)
    {
        OnNotify?.Invoke(this, message);
    }

    private void WriteLog(int row, string message)
    {
        // D8 pads the row number to eight digits, so 12 becomes "00000012"; row 0 is used for
        // messages not tied to a row.
        _log.Add($"{row:D8} {message}");
        OnLog?.Invoke(this, $"{row:D8} {message}");
    }

    private void WriteError(int row, string message)
    {
        _log.Add($"{row:D8} Error: {message}");
        OnLog?.Invoke(this, $"{row:D8} Error: {message}");
        // OnError receives the message without the "Error:" prefix that Log and OnLog carry.
        OnError?.Invoke(this, $"{row:D8} {message}");
    }
}
