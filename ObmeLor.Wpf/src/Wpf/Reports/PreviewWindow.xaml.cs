/*
 * Hosts a FastReport report in one window with three views: a preview, the embedded designer and a
 * raw XML editor, each shown by giving one row of MainGrid all the height. SetupReport builds the
 * report from the template and data model on a worker thread. It then hands the report to the
 * designer and runs a view-specific callback on the UI thread. If building fails it falls back to
 * the XML editor. Saving serializes the report into the template's RDL and routes it through
 * DoSave, and exports pick a FastReport export class from a fixed table keyed by ReportExportType.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Threading.Tasks;
using FastReport;
using FastReport.Export.Pdf;
using ICSharpCode.AvalonEdit.Highlighting;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.WPF;
using Microsoft.Win32;

namespace ObmeLor.Wpf.Reports
{
    public partial class PreviewWindow : ThemableWindow
    { 
    
        /// <summary>
        /// Built lazily: SetupReport creates it only while it is null, so setting it back to null
        /// is what forces a rebuild from the template's RDL.
        /// </summary>
        private FastReport.Report _report;
        
        /// <summary>
        /// Source of the report definition; its RDL is overwritten by SaveReport and
        /// SaveEditorButton_Click before DoSave runs.
        /// </summary>
        private readonly ReportTemplate _template;
        private readonly DataModel _model;
        
        /// <summary>
        /// When set, DoSave hands the template to this callback instead of saving it through a
        /// Client&lt;ReportTemplate&gt;.
        /// </summary>
        public Action<ReportTemplate> SaveTemplate { get; set; }

        /// <summary>
        /// Read only in PreviewWindow_Loaded, so it must be set before the window loads to choose
        /// between the preview and the designer.
        /// </summary>
        public bool IsPreview { get; set; } = true;

        /// <summary>
        /// Combined with ShouldPopulate to build the populate argument of ReportUtils.SetupReport;
        /// in this class it is only ever assigned false.
        /// </summary>
        private bool modelIsPopulated;

        public bool ShouldPopulate { get; set; } = true;
        
        public PreviewWindow(ReportTemplate template, DataModel model)
        {
            // Must run first, because every named control used below is created by it.
            InitializeComponent();
            
            _template = template;
            _model = model;

            modelIsPopulated = false;

            PrintButton.Content = ImageUtils.CreatePreviewWindowButtonContent("Print", Lucide.printer);

            SavePDFButton.Content = ImageUtils.CreatePreviewWindowButtonContent("Save PDF", Lucide.save);
            SaveRTFButton.Content = ImageUtils.CreatePreviewWindowButtonContent("Save RTF", Lucide.save);
            SaveExcelButton.Content = ImageUtils.CreatePreviewWindowButtonContent("Save Excel", Lucide.save);

            // Each definition gets a button inserted at the separator's current index, so the
            // buttons end up just before ExportSeparator in definition order.
            foreach (var def in ReportUtils.ExportDefinitions)
            {
                var btn = new Button();
                
                // A supplied Control takes precedence over the bitmap image.
                if(def.Control != null)
                    btn.Content = def.Control;
                else
                    btn.Content = GetImage(def.Image);
                
                btn.VerticalAlignment = VerticalAlignment.Top;

                // Exports the current report in def.Type format to bytes and passes them, with the
                // model given to the constructor, to the definition's action; def.Type must be one
                // of the keys in _exporters.
                btn.Click += (o, e) =>
                {
                    var result = ExportReport(def.Type);
                    def.Action(model, result);
                };

                Toolbar.Items.Insert(Toolbar.Items.IndexOf(ExportSeparator), btn);
            }

            FirstButton.Content = ImageUtils.CreatePreviewWindowButtonContent("First", Lucide.chevron_first);
            BackButton.Content = ImageUtils.CreatePreviewWindowButtonContent("Back", Lucide.chevron_left);
            NextButton.Content = ImageUtils.CreatePreviewWindowButtonContent("Next", Lucide.chevron_right);
            LastButton.Content = ImageUtils.CreatePreviewWindowButtonContent("Last", Lucide.chevron_last);

            ZoomInButton.Content = ImageUtils.CreatePreviewWindowButtonContent("Zoom In", Lucide.zoom_in);
            ZoomOutButton.Content = ImageUtils.CreatePreviewWindowButtonContent("Zoom Out", Lucide.zoom_out);
            
            DesignButton.Content = ImageUtils.CreatePreviewWindowButtonContent("Design", Lucide.pencil);
            
            // Choosing the view is deferred to Loaded so that IsPreview set after construction is
            // honoured.
            Loaded += PreviewWindow_Loaded;

            Editor.TextChanged += Editor_TextChanged;

            // hook our own save, save as and preview actions into the FastReport designer.
            
            Designer.InnerDesigner.cmdSave.CustomAction += (sender, args) => SaveReport();
            // Save As and Preview in the designer are redirected to this window's own methods.
            Designer.InnerDesigner.cmdSaveAs.CustomAction += (sender, args) => SaveReportAs();
            Designer.InnerDesigner.cmdPreview.CustomAction += (sender, args) => ShowPreview();

            // The designer's own save prompt is turned off; unsaved changes are instead caught by
            // PreviewWindow_OnClosing through InnerDesigner.Modified.
            Designer.InnerDesigner.AskSave = false;
        }
                
        /// <summary>
        /// HACK: FOR SOME REASON, THE "SAVE AS" BUTTON COMES WITH A CUSTOM ACTION WITHIN THE FASTREPORT
        /// DESIGNER, AND IT DOESN'T ASK FOR A REPORT NAME OR FILE PATH - MEANING THE USER CANNOT USE
        /// THE SAVE AS FEATURE AT ALL. THIS IS A CUSTOM SAVE AS BUTTON THAT IS INTENDED TO REPLACE IT.
        /// </summary>
        private void SaveReportAs()
        {
            var dialog = new SaveFileDialog();
            dialog.Filter = "Report files (*.frx)|*.frx";
            // The suggested file name comes from the template name; this writes only a file and
            // leaves _template.RDL unchanged.
            dialog.FileName = _template.Name + ".frx";

            // ShowDialog returns a nullable bool, and null is treated like Cancel.
            if (dialog.ShowDialog() ?? false)
            {
                Designer.Report.Save(dialog.FileName);
            }
        }

        private void Editor_TextChanged(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Setting the report hands it to the designer and immediately prepares and shows it
        /// through Refresh, so the value must not be null.
        /// </summary>
        public FastReport.Report Report
        {
            get
            {
                return _report;
            }
            set
            {
                _report = value;
                Designer.Report = value;
                Refresh();
            }
        }
        
        /// <summary>
        /// Backed directly by the Design button's visibility; false collapses the button so it
        /// takes no toolbar space.
        /// </summary>
        public bool AllowDesign
        {
            get => DesignButton.Visibility == Visibility.Visible;
            set => DesignButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        private Image GetImage(System.Drawing.Bitmap bitmap)
        {
            return new Image()
            {
                Source = ImageUtils.AsBitmapImage(bitmap), Height = 32, Width = 32, Margin = new Thickness(10)
            };
        }

        /// <summary>
        /// Collapses row 1 of PreviewGrid and gives row 2 all remaining height; the Design button
        /// is disabled so another setup cannot start mid-load.
        /// </summary>
        private void DisplayLoading()
        {
         
            PreviewGrid.RowDefinitions[1].Height = new GridLength(0);
            PreviewGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
            DesignButton.IsEnabled = false;
        }
        
        /// <summary>
        /// Reverses DisplayLoading and is called on both the success and the error path of
        /// SetupReport.
        /// </summary>
        private void CloseLoading()
        {
            PreviewGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
            PreviewGrid.RowDefinitions[2].Height = new GridLength(0);
            DesignButton.IsEnabled = true;
        }

        /// <summary>
        /// Runs ReportUtils.SetupReport on the thread pool and continues on the synchronization
        /// context captured here, so it must be called from the UI thread. The worker returns null
        /// on success or the exception message on failure. A null result leads to assigning the
        /// designer, running action and closing the loading state. A message opens the XML editor
        /// instead.
        /// </summary>
        private void SetupReport(Action action)
        {
            DisplayLoading();
            Task.Run(() =>
            {
                try
                {
                    if (_report == null)
                        _report = ReportUtils.SetupReport(_template, _model, ShouldPopulate && !modelIsPopulated);
                    return (string) null;
                }
                catch (Exception e)
                {
                    ObmeLor.Core.Logger.Send(LogType.Error, "", "SetupReport() returned an error!\n" + e.Message + "\n" +
                                                               e.StackTrace);
                    // Returning the message instead of rethrowing lets the continuation read
                    // s.Result without it throwing an AggregateException.
                    return e.Message;
                }
            }).ContinueWith(s =>
            {
                try
                {
                    if (s.Result == null)
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                // The designer is handed the current report whenever it holds a
                                // different one.
                                if (Designer.Report != _report)
                                    Designer.Report = _report;
                                // If the callback throws, for example when Refresh fails to
                                // prepare the report, the user sees the error and is moved to the
                                // designer; that ShowDesigner call reuses the existing _report and
                                // only retitles the window.
                                action();
                                CloseLoading();
                            }
                            catch (Exception e)
                            {
                                MessageWindow.ShowError("Some errors were found in this report.", e.Message,
                                    "Errors in report", true);
                                CloseLoading();
                                ShowDesigner();
                            }
                        }));
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            ShowEditor(s.Result);
                        }));
                    }
                }
                catch(Exception e)
                {
                    // Anything thrown while dispatching the result is logged and also ends in the
                    // XML editor.
                    ObmeLor.Core.Logger.Send(LogType.Error, "",
                        "An Error occurred while loading the report window!\n" + e.Message + "\n" + e.StackTrace);
                    Dispatcher.BeginInvoke(new Action(() => { ShowEditor(e.Message); }));
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ShowPreview()
        {
            
            // Only row 0, the preview, gets height; the other two rows are collapsed.
            MainGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
            MainGrid.RowDefinitions[1].Height = new GridLength(0);
            MainGrid.RowDefinitions[2].Height = new GridLength(0);
            Title = $"Report Preview - {_template.Name}";
            SetupReport(() =>
            {
                // Refresh prepares the report and renders it into the embedded preview once setup
                // has finished.
                Refresh();
            });
        }
        
        private void ShowDesigner()
        {
            MainGrid.RowDefinitions[0].Height = new GridLength(0);
            MainGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
            MainGrid.RowDefinitions[2].Height = new GridLength(0);
            SetupReport(() =>
            {
                // The title uses the report's FileName, which is only available after setup has
                // produced the report.
                Title = $"Report Designer - {Report.FileName}";
            });
        }

        private void ShowEditor(string err)
        {
            MainGrid.RowDefinitions[0].Height = new GridLength(0);
            MainGrid.RowDefinitions[1].Height = new GridLength(0);
            MainGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
            Title = $"Edit Report Template - {_template.Name}";            
            // Prefers the serialized current report; without one it falls back to the template's
            // RDL, or an empty editor when that is null or whitespace.
            Editor.Text = _report?.SaveToString() ?? (string.IsNullOrWhiteSpace(_template.RDL) ? "" : _template.RDL);
            Editor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("XML");

            // Messages over 199 characters are cut to 200 plus "...", so a 250-character error
            // shows its first 200 characters.
            MessageBox.Show("There was an error loading the report. The raw XML data has been loaded here." + 
                "\n\nError Message:\n" + (err.Length < 200 ? err : err[..200] + "..."));
        }
        

        private void PreviewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsPreview)
                ShowPreview();
            else
                ShowDesigner();
        }
  
        /// <summary>
        /// Pairs an export class type with the extension and dialog filter used when saving that
        /// format.
        /// </summary>
        private class Exporter
        {
            public Type Export { get; }
            public string FileExtension { get; }
            public string FileFilter { get; }

            public Exporter(Type export, string fileExtension, string fileFilter)
            {
                Export = export;
                FileExtension = fileExtension;
                FileFilter = fileFilter;
            }
        }

        /// <summary>
        /// Holds types rather than instances, so every export creates a fresh exporter through
        /// Activator.
        /// </summary>
        private static readonly Dictionary<ReportExportType, Exporter> _exporters = new()
        {
            { ReportExportType.PDF, new Exporter(typeof(PDFExport), ".pdf", "PDF Files (*.pdf)|*.pdf") },
            { ReportExportType.HTML, new Exporter(typeof(FastReport.Export.Html.HTMLExport), ".html", "HTML Files (*.html)|*.html") },
            { ReportExportType.RTF, new Exporter(typeof(FastReport.Export.RichText.RTFExport), ".rtf", "RTF Files (*.rtf)|*.rtf") },
            { ReportExportType.Excel, new Exporter(typeof(FastReport.Export.BIFF8.Excel2003Document), ".xls", "Excel Files (*.xls)|*.xls") },
            { ReportExportType.Text, new Exporter(typeof(FastReport.Export.Text.TextExport), ".txt", "Text Files (*.txt)|*.txt") },
            { ReportExportType.Image, new Exporter(typeof(FastReport.Export.Image.ImageExport), ".jpg", "JPEG Files (*.jpg, *.jpeg)|*.jpg;*.jpeg") },
        };

        private byte[] ExportReport(ReportExportType type)
        {
            // The export is written to memory and returned as a byte array; the stream is disposed
            // when the method returns.
            using var stream = new MemoryStream();
            _report.Export((Activator.CreateInstance(_exporters[type].Export) as FastReport.Export.ExportBase), stream);
            return stream.ToArray();
        }
        
        private void Refresh()
        {
            // WpfPreview must be set before ShowPrepared so the pages go to the embedded control;
            // Prepare builds the pages, and zoom is reset to 100% after each refresh.
            _report.WpfPreview = Preview;
            _report.Prepare();
            _report.ShowPrepared();
            Preview.Zoom = 1.0f;
        }
        
        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            // Prints the already prepared pages, so it relies on an earlier Refresh.
            Report.PrintPrepared();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold a ReportExportType key; the suggested name swaps the
            // report file's extension, e.g. "Invoice.frx" with ".pdf" becomes "Invoice.pdf".
            var exporter = _exporters[(ReportExportType)((Button)sender).Tag];
            var dialog = new SaveFileDialog();
            dialog.Filter = exporter.FileFilter;
            dialog.FileName = Path.ChangeExtension(Report.FileName, exporter.FileExtension);

            if (dialog.ShowDialog() ?? false)
            {
                
                Report.Export((Activator.CreateInstance(exporter.Export) as FastReport.Export.ExportBase), dialog.FileName);
            }
        }
        
        /// <summary>
        /// The navigation and zoom handlers forward straight to the embedded preview control.
        /// </summary>
        private void FirstButton_Click(object sender, RoutedEventArgs e)
        {
            Preview.First();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            Preview.Prior();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            Preview.Next();
        }

        private void LastButton_Click(object sender, RoutedEventArgs e)
        {
            Preview.Last();
        }

        private void ZoomInButton_Click(object sender, RoutedEventArgs e)
        {
            Preview.ZoomIn();
        }

        private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
        {
            Preview.ZoomOut();
        }
        
        private void SaveReport()
        {
            // Stores the serialized report as the template's RDL before saving it.
            _template.RDL = _report.SaveToString();

            DoSave(_template);
            
            // Re-hands the report to the designer and clears Modified, so closing the window
            // afterwards does not prompt again.
            Designer.Report = _report;
            Designer.InnerDesigner.Modified = false;
        }
        
        private void DesignButton_Click(object sender, RoutedEventArgs e)
        {

            ShowDesigner();
        }
        
        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            // Collapses the toolbar's overflow area and zeroes the margins of named template
            // parts; each part is looked up separately and skipped when absent.
            if (sender is ToolBar toolBar)
            {
                
                if (toolBar.Template.FindName("OverflowGrid", toolBar) is FrameworkElement overflowGrid)
                {
                    overflowGrid.Visibility = Visibility.Collapsed;
                }

                    
                if (toolBar.Template.FindName("MainPanelBorder", toolBar) is FrameworkElement mainPanelBorder)
                {
                    mainPanelBorder.Margin = new Thickness();
                }

                    
                if (toolBar.Template.FindName("Grid", toolBar) is FrameworkElement grid)
                {
                    grid.Margin = new Thickness();
                }
            }
        }

        private void DoSave(ReportTemplate template)
        {
            if (SaveTemplate == null)
            {
                // Without a callback, the template is saved through a Client<ReportTemplate>
                // inside a modal "Saving" progress dialog, with "Updated by Designer" as the save
                // note.
                Progress.ShowModal("Saving", p =>
                {
                    var client = new Client<ReportTemplate>();
                    client.Save(template, "Updated by Designer");
                });
            }
            else
            {
                SaveTemplate?.Invoke(template);
            }
        }

        private void SaveEditorButton_Click(object sender, RoutedEventArgs e)
        {
            // Saves the edited XML as the new RDL, then clears _report so SetupReport rebuilds
            // from it; otherwise the preview would keep showing the old report.
            _template.RDL = Editor.Text;
            DoSave(_template);
            _report = null;
            ShowPreview();
        }
        
        private void PreviewWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Prompts only when the designer reports unsaved changes: Cancel keeps the window
            // open, Yes saves first, and No closes and discards the changes.
            if (Designer.InnerDesigner.Modified)
            {
                var result = MessageWindow.ShowYesNoCancel("There are unsaved changes in this report!\nDo you wish to save them now?", "Save Changes");
                if (result == MessageWindowResult.Cancel)
                    e.Cancel = true;
                else if (result == MessageWindowResult.Yes)
                    SaveReport();
            }
        }
    }
}
