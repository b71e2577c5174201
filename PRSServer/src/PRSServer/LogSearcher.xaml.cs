/*
 * Searches every .log file in a folder for a case-insensitive regular expression and shows a
 * window of lines around a chosen match. The Search command clears Output and runs SearchDir on a
 * background task. Results go through SendOutput, which adds rows on the UI thread. Each match row
 * carries its file path and zero-based line index. Its OpenFile command calls the static LoadFile,
 * which fills the shared FileInfo collection with LineBuffer lines either side of that index.
 * Folder, LineBuffer, FileInfo, FileName and Line are static, so they are shared by every view
 * model and every result row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Collections.ObjectModel;
using Microsoft.Xaml.Behaviors.Core;
using System.Runtime.CompilerServices;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;

namespace PRSServer
{
    /// <summary>
    /// Interaction logic for LogSearcher.xaml
    /// </summary>
    public partial class LogSearcher : System.Windows.Window
    {

        #region Initialization

        public LogSearcher()
        {
            InitializeComponent();
        }

        #endregion Initialization
    }
    /// <summary>
    /// One row of search output. Directory is empty for summary and error rows and holds the log
    /// file path for match rows.
    /// </summary>
    public class OutputData
    {
        public string DisplayData { get; set; }
        public string Directory { get; set; }
        public int LineNumber { get; set; }
        public string LineData { get; set; }
        public ICommand OpenFileCommand { get; set; }

        public OutputData()
        {
            OpenFileCommand = new ActionCommand(OpenFile);
        }

        /// <summary>
        /// Loads the context lines through the static LoadFile. FileInfo is only created by the
        /// view model constructor, so a view model must exist before this is called.
        /// </summary>
        public void OpenFile()
        {
            logsearcherViewModel.LoadFile(LineNumber, Directory);
        }
    }
    public class logsearcherViewModel : INotifyPropertyChanged
    {
        private string _searchString;

        #region Setters

        public string SearchString
        {
            get { return _searchString; }
            set
            {
                if (String.Equals(_searchString, value))
                    return;

                _searchString = value;
                OnPropertyChanged(nameof(SearchString));
            }
        }
        private ObservableCollection<OutputData> _output;
        /// <summary>
        /// Static, so the value is shared by every instance, and each new view model sets it back
        /// to 10.
        /// </summary>
        public static int LineBuffer { get; set; }
        public static string Folder { get; set; }
        public ObservableCollection<OutputData> Output 
        {
            get { return _output; }
            set
            {
                if (Equals(_output, value))
                    return;

                _output = value;
                OnPropertyChanged(nameof(Output));
            }
        }
        private ICommand _searchCommand;

        public ICommand SearchCommand
        {
            get { return _searchCommand; }
            set
            {
                if (Equals(_searchCommand, value))
                    return;

                _searchCommand = value;
                OnPropertyChanged(nameof(SearchCommand));
            }
        }

        public static string FileName { get; set; }
        public static int Line { get; set; }
        public static ObservableCollection<string> FileInfo { get; set; } 

        #endregion
        #region Event pattern
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Returns false and raises nothing when the value is equal under the default comparer.
        /// Otherwise it stores the value and notifies under the caller's name.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        #endregion Event pattern

        /// <summary>
        /// Each construction replaces the static FileInfo collection, so anything bound to an older
        /// collection stops seeing updates.
        /// </summary>
        public logsearcherViewModel()
        {
            SearchCommand = new ActionCommand(Search);
            Output = new ObservableCollection<OutputData>();
            FileInfo = new ObservableCollection<string>();
            LineBuffer = 10;
        }
        /// <summary>
        /// An empty location only clears FileInfo. Otherwise the whole file is read and the lines
        /// from LineNumber - LineBuffer to LineNumber + LineBuffer are copied, skipping indexes
        /// outside the file. With LineNumber 3 and LineBuffer 10, indexes 0 through 13 are shown.
        /// </summary>
        public static void LoadFile(int LineNumber, string FileLocation)
        {
            if (FileLocation == "")
            {
                FileInfo.Clear();
                return;
            }

            Line = LineNumber;
            FileName = FileLocation;
            // The file is read before the LineBuffer check, so a negative buffer still reads the
            // file before showing its message.
            string[] LineData = File.ReadAllLines(FileName);
            FileInfo.Clear();
            if (LineBuffer < 0)
            {
                FileInfo.Add("Please Provide a positive line buffer");
                return;
            }
            for (int i = LineNumber - LineBuffer; i < LineNumber + LineBuffer + 1; i++)
            {
                if (i >= 0 && i < LineData.Length)
                {
                    FileInfo.Add(LineData[i]);
                }
            }
        }
        /// <summary>
        /// Clearing happens on the calling thread before the background task starts, so rows from a
        /// previous search are gone before new ones arrive.
        /// </summary>
        void Search()
        {
            Output.Clear();
            #pragma warning disable CS4014
            Task.Run(() =>
            {
                try
                {
                    SearchDir(SearchString, Folder, SendOutput);
                }
                catch (Exception ex)
                {
                    // Any exception inside SearchDir, such as an invalid regex pattern, becomes a
                    // single failure row instead of being lost on the background task.
                    SendOutput("Search failed: " + ex.Message, "", 0, false);
                }
            });
            #pragma warning restore CS4014
        }
        /// <summary>
        /// Invoke runs the row creation on the UI dispatcher, because Output is an
        /// ObservableCollection bound to the window and SearchDir calls this from a worker thread.
        /// </summary>
        private void SendOutput(string text, string fileDirectory, int LineNumber, bool Succeed)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                OutputData OD = new OutputData();
                OD.Directory = fileDirectory;
                // The line number is put directly in front of the text, so summary rows show a
                // leading "0". A match at index 12 with text "    abc" shows as "12    abc".
                OD.DisplayData = Convert.ToString(LineNumber) + text;
                OD.LineNumber = LineNumber;
                if (Succeed)
                {
                    OD.LineData = "O";
                }
                else
                {
                    OD.LineData = "X";
                }

                // Match rows have a file path, so their "O"/"X" marker is replaced by spaces, and
                // every row then gets two more spaces.
                if (fileDirectory != "")
                {
                    OD.LineData = "   ";
                }
                OD.LineData += "  ";
                Output.Add(OD);
            });
        }
        /// <summary>
        /// The keyword is a regular expression, matched case-insensitively with RegexOptions.IgnoreCase.
        /// An invalid pattern makes Regex.IsMatch throw inside the background
        /// task.
        /// </summary>
        public void SearchDir(string keyword, string folderDirectory, Action<string, string, int, bool> report)
        {
            if (keyword == "")
            {
                report("No keyword specified", "", 0, false);
                return;
            }
            if (keyword == " ")
            {
                report("Invalid keyword specified", "", 0, false);
                return;
            }
            if (!Directory.Exists(folderDirectory))
            {
                report("Directory does not exist: " + folderDirectory, "", 0, false);
                return;
            }

            string[] logFiles = Directory.GetFiles(folderDirectory, "*.log");

            // Files are walked from the end of the array returned by GetFiles back to the start.
            for (int i = logFiles.Length - 1; i >= 0; i--)
            {
                string logFile = logFiles[i];
                string File = System.IO.Path.GetFileName(logFile);

                List<(string, int)> lines = new();

                string[] LineData;
                try
                {
                    LineData = System.IO.File.ReadAllLines(logFile);
                }
                catch (IOException e)
                {
                    // A file that cannot be read is reported and the search goes on to the next.
                    report(File + ": " + e.Message, "", 0, false);
                    continue;
                }
                for (int I = 0; I < LineData.Length; I++)
                {
                    string? line = LineData[I];
                    if (Regex.IsMatch(line, keyword, RegexOptions.IgnoreCase))
                    {
                        lines.Add((line, I));
                    }
                }

                if (lines.Count > 0)
                {
                    report($"{File}: found {lines.Count} matches", "", 0, true);

                    // A file with matches reports one success summary row, then one row per match
                    // with the file path so the row can be opened.
                    for (int i2 = 0; i2 < lines.Count; i2++)
                    {
                        var (line, number) = lines[i2];
                        report("    " + line, logFile, number, false);
                    }
                }
                else
                {
                    report(File + ": found no matches", "" , 0, false);
                }
            }
        }
    }
}
