/*
 * Hosts a spreadsheet editor that opens an ISpreadsheet's bytes, or a new blank workbook, and
 * passes saved bytes to OnSave subscribers instead of writing them anywhere itself. The grid's own
 * Save, Save As and Close commands are cancelled and sent to DoSave and CheckChanged. OnClosing
 * runs the same unsaved-changes prompt unless the Close command has already run it. A non-public
 * workbook flag detects changes, and a sheet with an empty ID always counts as changed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Selnoto.Classes;
using ObmeLor.Core;
using Syncfusion.SfSkinManager;
using Syncfusion.UI.Xaml.CellGrid.Helpers;
using Syncfusion.UI.Xaml.Spreadsheet.Helpers;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.XlsIO;
using Syncfusion.XlsIO.Implementation;


namespace ObmeLor.DynamicGrid.Spreadsheet
{
    /// <summary>
    /// Holds the data passed to OnSave: the sheet being edited, the serialized workbook bytes, and
    /// whether Save As was requested.
    /// </summary>
    public class SpreadsheetSaveArgs
    {
        private readonly ISpreadsheet _sheet;
        private readonly byte[] _data;
        private readonly bool _saveas;

        public ISpreadsheet Spreadsheet => _sheet;
        public byte[] Data => _data;
        public bool SaveAs => _saveas;

        public SpreadsheetSaveArgs(ISpreadsheet spreadsheet, byte[] data, bool saveas)
        {
            _sheet = spreadsheet;
            _data = data;
            _saveas = saveas;
        }
    }

    public partial class SpreadsheetWindow : RibbonWindow
    {
        public event SpreadsheetSave OnSave;

        private ISpreadsheet _sheet;

        /// <summary>
        /// Set once the Close command has run the unsaved-changes prompt, so OnClosing does not ask
        /// a second time.
        /// </summary>
        private bool _changesChecked;

        public SpreadsheetWindow(ISpreadsheet sheet)
        {
            _sheet = sheet;
            InitializeComponent();
            SfSkinManager.SetTheme(this,
                new Theme()
                {
                    ThemeName = "MaterialLight"
                }
            );
            // Null or zero-length Data means there is no stored workbook, so a blank one is built
            // instead.
            if (sheet.Data is {} && sheet.Data.Any())
            {
                using (MemoryStream mst = new MemoryStream(sheet.Data))
                {
                    spreadsheet.Open(mst);
                }
            }
            else
            {
                using (var mst = new MemoryStream())
                {
                    IApplication app = new ExcelEngine().Excel;
                    app.DefaultVersion = ExcelVersion.Xlsx;
                    // Create(0) starts with no worksheets, so exactly one, named "Sheet 1", is
                    // added before saving.
                    var wkbook = app.Workbooks.Create(0);
                    wkbook.Worksheets.Create("Sheet 1");
                    wkbook.SaveAs(mst);
                    // SaveAs leaves the stream at its end, so it is rewound here; otherwise Open
                    // would read nothing.
                    mst.Position = 0;
                    spreadsheet.Open(mst);
                }
            }

            SetTitle();

            spreadsheet.Commands.CommandExecuting += (object o, CommandExecutingEventArgs args) =>
            {
                if (args.CommandName == "FileSave")
                {
                    args.Cancel = true;
                    DoSave(false);
                    // The title re-reads the sheet's ID, Code and Description after the OnSave
                    // handlers have run.
                    SetTitle();
                }
                else if (args.CommandName == "FileSaveAs")
                {
                    args.Cancel = true;
                    DoSave(true);
                    SetTitle();
                }
                else if (args.CommandName == "FileClose")
                {
                    args.Cancel = true;
                    if (!CheckChanged())
                        return;
                    _changesChecked = true;
                    // Setting DialogResult closes a window opened with ShowDialog, which then runs
                    // OnClosing.
                    Dispatcher.Invoke(() => {
                        DialogResult = true;
                        return true;
                    });
                }
            };
        }

        private void SetTitle()
        {
            Title = _sheet.ID == Guid.Empty ? "New Spreadsheet" : _sheet.Code + " : " + _sheet.Description;
        }

        private bool IsSpreadsheetChanged()
        {
            // Reads the workbook's non-public IsCellModified property by reflection; any value
            // other than true counts as unmodified.
            var wkBook = spreadsheet.Workbook as Syncfusion.XlsIO.Implementation.WorkbookImpl;
            var field = typeof(Syncfusion.XlsIO.Implementation.WorkbookImpl).GetProperty("IsCellModified",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
                                                        | System.Reflection.BindingFlags.Public |
                                                        System.Reflection.BindingFlags.NonPublic);
            var value = field.GetValue(wkBook);

            // An empty ID marks a sheet that has never been saved, and it counts as changed even
            // with no edits.
            return _sheet.ID == Guid.Empty || Equals(value, true);
        }

        /// <summary>
        /// Returns false only when the user picks Cancel; Yes first saves through DoSave(false),
        /// and No continues without saving.
        /// </summary>
        private bool CheckChanged()
        {
            if (IsSpreadsheetChanged())
            {
                MessageBoxResult result = MessageBox.Show("This spreadsheet has unsaved changes!\n\nDo you wish to save these before closing?","Unsaved changes", MessageBoxButton.YesNoCancel);
                if (result == MessageBoxResult.Cancel)
                    return false;
                if (result == MessageBoxResult.Yes)
                    DoSave(false);
            }

            return true;
        }
        
        private void DoSave(bool saveas)
        {
            using (var mst = new MemoryStream())
            {
                spreadsheet.SaveAs(mst);
                // With no subscribers the bytes are discarded and nothing is stored.
                OnSave?.Invoke(this, new SpreadsheetSaveArgs(_sheet, mst.ToArray(), saveas));
            }
        }
        
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_changesChecked && !CheckChanged())
            {
                e.Cancel = true;
                return;
            }
            
            // The controls are disposed and nulled only after closing is confirmed.
            if (spreadsheet != null)
            {
                spreadsheet.Dispose();
                spreadsheet = null;
            }

            if (ribbon != null)
            {
                ribbon.Dispose();
                ribbon = null;
            }

            base.OnClosing(e);
        }
    }
}
