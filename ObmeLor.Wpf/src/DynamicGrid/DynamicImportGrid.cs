/*
 * Lists the Importer records for one entity type, optionally narrowed to one entity ID, and runs a
 * chosen importer from a play-icon action column on its row. The static CreateImporter finds the
 * import definition, compiles any helper script and settles the file name. It then builds an
 * IImporter whose BeforeProcess and AfterProcess hooks call the script and the caller's callback,
 * and loads the saved mappings into it. ImportAction takes that importer through open, header
 * check, import and close inside a modal progress window, then reports the result and opens the
 * log. EntityType and EntityID drive both Reload filtering and CreateItem, so they should be set
 * before the grid loads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Microsoft.Win32;

namespace ObmeLor.DynamicGrid;

public class DynamicImportGrid : DynamicDataGrid<Importer>
{
    private static readonly ImageSource run = Lucide.play;

    public bool CanImport
    {
        get => _canImport;
        set
        {
            // Only a real change moves the import column between the start of the row and hidden,
            // then refreshes the grid.
            if (_canImport != value)
            {
                _canImport = value;
                ImportColumn.Position = _canImport ? DynamicActionColumnPosition.Start : DynamicActionColumnPosition.Hidden;
                Refresh(true, false);
            }
        }
    }

    private bool _canImport = true;

    /// <summary>
    /// Created in Init; the CanImport setter dereferences it, so Init must have run before
    /// CanImport is changed.
    /// </summary>
    private DynamicImageColumn ImportColumn;

    protected override void Init()
    {
        base.Init();

        ImportColumn = new DynamicImageColumn(ImportImage, ImportAction);
        ActionColumns.Add(ImportColumn);

        // These fields are edited through DynamicImportForm in EditItems rather than shown as grid
        // columns.
        HiddenColumns.Add(x => x.EntityName);
        HiddenColumns.Add(x => x.ImporterDescription);
        HiddenColumns.Add(x => x.FileName);
        HiddenColumns.Add(x => x.Definition);
        HiddenColumns.Add(x => x.HasHeader);
        HiddenColumns.Add(x => x.HeaderRows);
        HiddenColumns.Add(x => x.ColumnWidths);
        HiddenColumns.Add(x => x.Script);
        HiddenColumns.Add(x => x.Settings);
    }


    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.RecordCount = true;
        options.ShowHelp    = true;
    }

    public Type EntityType { get; set; }
    
    public Guid EntityID { get; set; }

    public event OnImportItem OnImportItem;

    public event OnCustomiseImport OnCustomiseImport;
    
    public event ImportSaveEvent OnSave;
    
    public event ImportLoadEvent OnLoad;
    
    protected override void ShowHelp(string slug)
    {
        // The requested slug is ignored; the help page is fixed for this grid.
        base.ShowHelp("Import_Data");
    }
        
    /// <summary>
    /// A null row gets no image; every data row gets the play icon.
    /// </summary>
    private ImageSource ImportImage(CoreRow arg) => arg != null ? run : null;

    /// <summary>
    /// Returns true only when a definition matches ImporterDescription, any script compiles and a
    /// file name is settled, and then both filename and iimporter are set. A null filename opens a
    /// file dialog, and cancelling it returns false. A non-null filename keeps its folder and
    /// extension, and only its base name is customised.
    /// </summary>
    public static bool CreateImporter(Importer importer, [NotNullWhen(true)] ref string? filename, [NotNullWhen(true)] out IImporter? iimporter, Action<CustomiseImportArgs>? customiseImport = null, Func<object,bool>? onImport = null)
    {
        iimporter = null;
        
        // The first definition whose Description equals the stored ImporterDescription is used;
        // with none, the method returns false.
        var definition =
            ImportFactory.Definitions.FirstOrDefault(x => x.Description.Equals(importer.ImporterDescription));

        var entity = CoreUtils.GetEntity(importer.EntityName);
        
        if (definition != null) {

            ScriptDocument? helper = null;
            
            // An exception while building or compiling the script is only logged, and the import
            // carries on. A script that compiles and returns false stops with a message.
            try
            {
                if (!CoreUtils.IsNullOrWhiteSpace(importer.Script))
                {
                    helper = new ScriptDocument(importer.Script);
                    if (!helper.Compile())
                    {
                        MessageBox.Show($"Unable to Compile Import Helper Script!");
                        return false;
                    }
                }
            }
            catch (Exception e){
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
            }
            
            // If filename is null, show Open File Dialog
            if (filename == null) {
                // The saved FileName seeds the suggested name. For "C:\data\parts.csv", path is
                // "C:\data", ext is ".csv" and args.FileName is "parts"; a customiser may rename
                // it, and the result is sanitised before rejoining. An empty extension ends the
                // name with ".".
                var currentfilename = importer.FileName;
                var path            = Path.GetDirectoryName(currentfilename)!;
                var ext             = Path.GetExtension(currentfilename);
                
                var args = new CustomiseImportArgs() { FileName = Path.GetFileNameWithoutExtension(currentfilename) };
                
                customiseImport?.Invoke(args);
                
                var name = CoreUtils.SanitiseFileName(args.FileName);
                
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Filter   = definition.Filter,
                    FileName = Path.Combine(path, name) + (ext.StartsWith(".") ? "" : ".") + ext
                };
                // InitialDirectory is set only when the suggested folder exists.
                if (!string.IsNullOrWhiteSpace(openFileDialog.FileName) &&
                    Directory.Exists(Path.GetDirectoryName(openFileDialog.FileName)))
                {
                    openFileDialog.InitialDirectory = Path.GetDirectoryName(openFileDialog.FileName);
                }

                if (openFileDialog.ShowDialog() == true)
                {
                    filename = openFileDialog.FileName;
                }
                else
                {
                    return false;
                }
            }

            // Filename already exists
            else
            {
                // For "D:\in\stock.xlsx", the result is "D:\in\" plus the customised, sanitised
                // base name, plus ".xlsx".
                var path     = Path.GetDirectoryName(filename);
                var ext      = Path.GetExtension(filename);
                
                var args = new CustomiseImportArgs() { FileName = Path.GetFileNameWithoutExtension(filename) };
                customiseImport?.Invoke(args);
                
                var name = CoreUtils.SanitiseFileName(args.FileName);

                filename = Path.Combine(path, name) + ext;
            }

            iimporter = ImportFactory.Create(definition, entity!, importer);
            // With no script every row passes. Otherwise the script's Module.BeforeProcess result
            // goes back to the importer.
            iimporter.BeforeProcess += ((sender, values) =>
            {
                return helper is null || helper.Execute("Module", "BeforeProcess", new[] { values });
            });
            // The script runs first. Because of the &&, onImport is not called once the script
            // returns false, and with no callback the result is the script's alone.
            iimporter.AfterProcess += ((sender, item, values) =>
            {
                var success = true;
                if (helper != null)
                {
                    success = helper.Execute("Module", "AfterProcess", new[] { item, values });
                }

                success = success && (onImport == null || onImport.Invoke(item));

                return success;
            });

            // The importer's Definition holds the serialised mapping list, which is appended to
            // the new importer's Mappings.
            var mappings = Serialization.Deserialize<List<ImportMapping>>(importer.Definition);

            iimporter.Mappings.AddRange(mappings);

            return true;
        }

        return false;
    }
    
    /// <summary>
    /// Every path returns false. Errors are shown in a message box rather than thrown.
    /// </summary>
    private bool ImportAction(CoreRow arg)
    {
        if (arg is not null)
        {
            var importer = arg.ToObject<Importer>()!;

            
            // A null filename makes CreateImporter show the open-file dialog.
            string? filename = null;
            // The customise callback passes the args on to OnCustomiseImport. With no OnImportItem
            // subscriber, the item callback returns true, so items are accepted.
            if (CreateImporter(importer, ref filename, out var iimporter, args =>
                {
                    OnCustomiseImport?.Invoke(this, args);
                },
                o => OnImportItem?.Invoke(o) ?? true
                ))
            {
                iimporter.OnLoad += OnLoad;
                iimporter.OnSave += OnSave;

                string? result = null;
                var     bSuccess = false;

                // The log sits beside the data file, so "C:\data\parts.csv" logs to
                // "C:\data\parts.log".
                var LogFile = Path.ChangeExtension(filename, ".log");
                
                // The work runs inside the modal progress window; result and bSuccess are captured
                // there and read once it closes.
                Progress.ShowModal("Importing Data", progress =>
                {
                    iimporter.OnNotify += (o, msg) => progress.Report(msg);
                    
                    using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                    {
                        Progress.SetMessage("Opening File");
                        if (iimporter.Open(stream))
                        {
                            if (iimporter.ReadHeader())
                            {
                                // Lists the mapped file fields that are missing from the file's
                                // header. Mappings with a blank Field, such as constant-only ones,
                                // are not checked.
                                var unmatched = iimporter.Mappings
                                    .Where(x => !string.IsNullOrWhiteSpace(x.Field) &&
                                                !CoreUtils.Contains(iimporter.Fields, x.Field)).Select(x => x.Field)
                                    .ToArray();

                                if (!unmatched.Any())
                                {
                                    // The import runs only when every mapped field was found in
                                    // the header.
                                    var importcount = iimporter.Import();

                                    // The log is appended to, so lines from earlier runs in the
                                    // same .log file are kept.
                                    File.AppendAllLines(LogFile, iimporter.Log.ToArray());

                                    result   = $"Imported {importcount} records!";
                                    bSuccess = true;
                                }
                                else
                                {
                                    result = $"Import Mappings do not match file headers!\n\n- {string.Join("\n- ", unmatched)}";
                                }
                            }
                            else
                            {
                                result = "Unable to Read Headers from " + Path.GetFileName(filename);
                            }
                        }
                        else
                        {
                            result = "Unable to Open " + Path.GetFileName(filename);
                        }

                        // Close is called whether or not opening or reading the header succeeded,
                        // and before the stream is disposed.
                        iimporter.Close();
                    }
                });

                MessageBox.Show(result, bSuccess ? "Success" : "Error");

                // The log is written only after a successful import, but a file left by an earlier
                // run also opens here. It opens in the shell's default application.
                if (File.Exists(LogFile))
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(LogFile) { UseShellExecute = true });
                }
            }
        }
        return false;
    }

    private bool Importer_BeforeProcess(object sender, Dictionary<string, string> values) => true;

    protected override void Reload(Filters<Importer> criteria, Columns<Importer> columns, ref SortOrder<Importer> sort,
        CancellationToken token, Action<CoreTable, Exception?> action)
    {
        // Importers are always limited to EntityType's entity name.
        criteria.Add(FilterBuilder.IsEqualTo<Importer, string>(Filter<Importer>.Where(x => x.EntityName), CoreUtils.EntityName(EntityType)));

        // Guid.Empty means every importer for the type, whatever its entity ID.
        if (EntityID != Guid.Empty)
        {
            criteria.Add(FilterBuilder.IsEqualTo<Importer, Guid>(Filter<Importer>.Where(x => x.EntityID), EntityID));
        }

        base.Reload(criteria, columns, ref sort, token, action);
    }

    public override Importer CreateItem()
    {
        var item = base.CreateItem();
        // New importers get the same entity name and ID that Reload filters on, so they appear
        // after a reload.
        item.EntityName = CoreUtils.EntityName(EntityType);
        item.EntityID = EntityID;
        return item;
    }

    public override bool EditItems(Importer[] items, Func<Type,CoreTable>? PageDataHandler = null, bool PreloadPages = false)
    {
        // Editing through DynamicImportForm works on one importer at a time.
        if (items.Length != 1)
        {
            MessageBox.Show("Please select a single item to edit!");
            return false;
        }

        var editor = new DynamicImportForm(items[0]);

        if (editor.ShowDialog() == true)
        {
            // The importer is saved only when the form closes with OK; cancelling saves nothing.
            SaveItem(items[0]);
            return true;
        }

        return false;
    }

}
