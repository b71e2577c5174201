/*
 * Window that previews a PDF by loading, into its browser control, an HTML page whose embed tag
 * points at the file path. A wait cursor is shown from construction until the first tick of a
 * two-second timer started by Browser_LoadCompleted. The second tick closes the window, so it
 * shuts about four seconds after loading completes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using Syncfusion.Windows.PdfViewer;

using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Interaction logic for PDFPreview.xaml
    /// </summary>
    public partial class PDFPreview : ThemableWindow
    {
        /// <summary>
        /// Set on the first timer tick; once it is set, the next tick closes the window.
        /// </summary>
        private bool bPrinted = false;
        private readonly string _filename = "";

        private WaitCursor? cursor = null;

        public PDFPreview(string filename)
        {
            InitializeComponent();

            cursor = new WaitCursor();

            _filename = filename;
        }

        private void Browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 2);
            // The tick alternates on bPrinted: the first tick releases the cursor, and the
            // following tick stops the timer and closes.
            timer.Tick += (ot, et) => 
            {
                if (!bPrinted)
                {
                    cursor?.Dispose();
                    cursor = null;
                    bPrinted = true;
                }
                else
                {
                    timer.IsEnabled = false;
                    this.Close();
                }
            };
            timer.Start();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var html = string.Format("<html><embed src=\"file:///{0}\" type=\"application/x-pdf\" title=\"Pdf Preview\" width=\"100%\" height=\"100%\" /></html>",  _filename);
            browser.NavigateToString(html);
        }
    }
}
