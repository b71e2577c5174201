// Stand-in for Syncfusion.UI.Xaml.Spreadsheet's SfSpreadsheet and ribbon (Syncfusion.SfSpreadsheet.WPF, paid and not served): opens, protects and saves the workbook through the XlsIO stand-in; it draws no cells.
using System.ComponentModel;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Syncfusion.UI.Xaml.CellGrid.Helpers;
using Syncfusion.UI.Xaml.Spreadsheet.Helpers;
using Syncfusion.XlsIO;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Spreadsheet")]

namespace Syncfusion.UI.Xaml.Spreadsheet
{
    public class SfSpreadsheet : Control, IDisposable
    {
        public IWorkbook? Workbook { get; private set; }
        public SpreadsheetCommands Commands { get; }
        public bool IsWorkbookProtected { get; private set; }
        public HashSet<string> ProtectedSheets { get; } = new();

        public event EventHandler<WorkbookLoadedEventArgs>? WorkbookLoaded;

        public SfSpreadsheet() { Commands = new SpreadsheetCommands(this); }

        public void Open(Stream stream)
        {
            Workbook = new ExcelEngine().Excel.Workbooks.Open(stream);
            WorkbookLoaded?.Invoke(this, new WorkbookLoadedEventArgs(Workbook));
        }

        public void SaveAs(Stream stream) => Workbook?.SaveAs(stream);

        /// <summary>
        /// Both protect calls ignore the password and only record a flag or sheet name;
        /// SfSpreadsheet applies the password to the workbook or sheet.
        /// </summary>
        public void Protect(bool isStructure, bool isWindow, string password) => IsWorkbookProtected = isStructure || isWindow;

        public void ProtectSheet(IWorksheet worksheet, string password) => ProtectedSheets.Add(worksheet.Name);

        public void Close() { Workbook = null; ProtectedSheets.Clear(); IsWorkbookProtected = false; }

        public void Dispose() => Close();
    }

    /// <summary>The spreadsheet's commands: each runs after CommandExecuting, unless a handler cancels it.</summary>
    public class SpreadsheetCommands
    {
        private readonly SfSpreadsheet _spreadsheet;
        public SpreadsheetCommands(SfSpreadsheet spreadsheet)
        {
            _spreadsheet = spreadsheet;
            FileClose = new SpreadsheetCommand(this, "FileClose", _spreadsheet.Close);
        }

        public event EventHandler<CommandExecutingEventArgs>? CommandExecuting;
        public ICommand FileClose { get; }

        internal bool Raise(string name)
        {
            var args = new CommandExecutingEventArgs(name);
            CommandExecuting?.Invoke(_spreadsheet, args);
            return !args.Cancel;
        }

        private class SpreadsheetCommand(SpreadsheetCommands owner, string name, Action action) : ICommand
        {
            public event EventHandler? CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) { if (owner.Raise(name)) action(); }
        }
    }

    public class SfSpreadsheetRibbon : Control, IDisposable
    {
        public void Dispose() { }
    }
}

namespace Syncfusion.UI.Xaml.Spreadsheet.Helpers
{
    public class WorkbookLoadedEventArgs(IWorkbook workbook) : EventArgs
    {
        public IWorkbook Workbook { get; } = workbook;
    }
}

namespace Syncfusion.UI.Xaml.CellGrid.Helpers
{
    public class CommandExecutingEventArgs(string commandName) : CancelEventArgs
    {
        public string CommandName { get; } = commandName;
    }
}
