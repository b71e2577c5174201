/*
 * Imports rows from a stream by running a user-written C# script kept in the importer settings.
 * The settings hold the script text and offer a template whose Module class has CreateTable and
 * LoadData methods. CustomImporter compiles that script on first use and finds the Module object
 * and both methods by reflection. ReadHeader calls CreateTable to get an empty CoreTable whose
 * column names become Fields. The first MoveNext or ReadLine then calls LoadData to fill that
 * table, and rows are walked by index after that. Open must be called before ReadHeader or any row
 * access.
 */
using System.Diagnostics.CodeAnalysis;
using ObmeLor.Core;
using ObmeLor.Scripting;
using ObmeLor.Wpf;

using System.IO;
using System.Reflection;

namespace PrivaTor
{
    /// <summary>
    /// Passed to the script's CreateTable so it can inspect the input before choosing columns; the
    /// stream is the one given to Open.
    /// </summary>
    public class CreateTableArgs
    {
        public Stream Stream { get; set; }

        public CreateTableArgs(Stream stream)
        {
            Stream = stream;
        }
    }

    /// <summary>
    /// Passed to the script's LoadData, which reads Stream and appends rows to Table, the same
    /// table CreateTable returned.
    /// </summary>
    public class LoadDataArgs
    {
        public Stream Stream { get; set; }
        
        public CoreTable Table { get; set; }

        public LoadDataArgs(Stream stream, CoreTable table)
        {
            Stream = stream;
            Table = table;
        }
    }

    /// <summary>
    /// Stored importer settings whose Script property holds the C# source that CustomImporter
    /// compiles.
    /// </summary>
    public class CustomImporterSettings: BaseObject, IHasDesktopScript
    {
        [ScriptEditor(SyntaxLanguage.CSHARP)]
        public string Script { get; set; }

        public CustomImporterSettings()
        {
            // Starts empty, so EnsureScript throws "No script provided" until a script is entered.
            Script = "";
        }

        /// <summary>
        /// Starting template that names the Module class and the two methods EnsureScript looks up;
        /// its column line must be filled in before it will compile.
        /// </summary>
        public string DefaultScript()
        {
            return @"using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Windows;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.Scripting;
using Selnoto.Classes;
using PrivaTor;

public class Module
{
    // Initialise a table with the necessary columns.
    public CoreTable? CreateTable(CreateTableArgs args)
    {
        var table = new CoreTable();
        table.Columns.Add(new CoreColumn { ColumnName = ..., DataType = typeof(string) });
        return table;
    }

    public void LoadData(LoadDataArgs args)
    {
        // Read data from args.Stream;
    
        // Add it to the results with:
        //
        //   var row = args.Table.NewRow();
        //   args.Table.Rows.Add(row);
        //
    }
}";
        }

    }

    public class CustomImporter<T>: SettingsImporter<T, CustomImporterSettings>
        where T: Entity, IRemotable, IPersistent, new()
    {

        /// <summary>
        /// The compiled script and the reflected Module instance and methods are set together by
        /// EnsureScript. Close keeps them, so one importer compiles the script only once.
        /// </summary>
        private ScriptDocument? _script;
        private object? _scriptObject; 
        private MethodInfo? _createTableMethod;
        private MethodInfo? _loadDataMethod;

        private ScriptDocument Script
        {
            get
            {
                EnsureScript();
                return _script;
            }
        }

        private object ScriptObject
        {
            get
            {
                EnsureScript();
                return _scriptObject;
            }
        }
        
        /// <summary>
        /// Compiles Settings.Script on the first call and caches the results; later calls return at
        /// once because _script is already set. Throws if the script is blank, fails to compile, or
        /// lacks a Module class or either method.
        /// </summary>
        [MemberNotNull(nameof(_scriptObject), nameof(_createTableMethod), nameof(_loadDataMethod))]
        private void EnsureScript()
        {
            if (_script == null)
            {
                if (!Settings.Script.IsNullOrWhiteSpace())
                {
                    _script = new ScriptDocument(Settings.Script);
                    if (!_script.Compile())
                        throw new Exception("Script in Custom Importer failed to compile!");
                    _scriptObject = _script.GetObject("Module") ?? throw new Exception("Error in Custom Importer script.");
                    _createTableMethod = _script.GetMethod("Module", "CreateTable") ?? throw new Exception("CreateTable() not provided");
                    _loadDataMethod = _script.GetMethod("Module", "LoadData") ?? throw new Exception("LoadData(LoadDataArgs args) not provided");
                }
                else
                {
                    throw new Exception("No script provided for custom importer.");
                }
            }
        }

        private MethodInfo CreateTableMethod
        {
            get
            {
                EnsureScript();
                return _createTableMethod;
            }
        }

        private MethodInfo LoadDataMethod
        {
            get
            {
                EnsureScript();
                return _loadDataMethod;
            }
        }

        /// <summary>
        /// Per-import state: the table built by the script, whether LoadData has run, and the
        /// stream from Open. Close clears all three so the next Open starts afresh.
        /// </summary>
        private CoreTable? _table;
        private bool _loaded;
        private Stream? _stream;

        public override void Close()
        {
            _table = null;
            _loaded = false;
            _stream = null;
        }

        /// <summary>
        /// Index of the current row. EnsureData sets it to -1 after loading, so the first MoveNext
        /// lands on row 0. With three rows, MoveNext returns true at indexes 0, 1 and 2, and false
        /// at 3.
        /// </summary>
        private int rowIdx;

        public override bool MoveNext()
        {
            EnsureData();
            rowIdx += 1;
            return rowIdx < _table.Rows.Count;
        }

        /// <summary>
        /// Only records the stream; no script code runs until ReadHeader or the first row access.
        /// </summary>
        public override bool Open(Stream stream)
        {
            _stream = stream;
            return true;
        }

        /// <summary>
        /// Invokes the script's CreateTable and publishes its column names as Fields. Returns
        /// false, leaving Fields as it was, when the result is null or not a CoreTable.
        /// </summary>
        [MemberNotNullWhen(true, nameof(_table))]
        public override bool ReadHeader()
        {
            if (_stream == null) throw new Exception("Cannot read header before Open() is called.");
            var args = new CreateTableArgs(_stream);
            _table = CreateTableMethod.Invoke(ScriptObject, new object[]{args}) as CoreTable;
            if (_table != null)
            {
                Fields = _table.Columns.Select(x => x.ColumnName).ToArray();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ensures the table exists and is filled. It reads the header if ReadHeader was not
        /// called, then runs LoadData, which _loaded guards so it runs only once until Close.
        /// </summary>
        [MemberNotNull(nameof(_table))]
        private void EnsureData()
        {
            if (_table == null && !ReadHeader())
            { 
                throw new Exception("Failed to read header.");
            }

            if (!_loaded)
            {
                if (_stream == null) throw new Exception("Cannot import before Open() is called.");
                var args = new LoadDataArgs(_stream, _table);
                LoadDataMethod.Invoke(ScriptObject, new object[] { args });
                _loaded = true;
                // Set here rather than in Open so numbering starts just before the freshly loaded
                // rows.
                rowIdx = -1;
            }
        }

        /// <summary>
        /// Returns the current row as column name to text; null cells become empty strings.
        /// </summary>
        public override Dictionary<string, string> ReadLine()
        {
            EnsureData();
            var row = _table.Rows[rowIdx];
            return _table.Columns.ToDictionary(x => x.ColumnName, x => row[x.ColumnName]?.ToString() ?? "");
        }
    }
}
