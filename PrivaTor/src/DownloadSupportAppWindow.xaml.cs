/*
 * Backs a window that loads a typed URL into an embedded WebView2 browser and saves any download
 * it triggers under a fixed file name in the folder from CoreUtils.GetPath. A download that ends
 * interrupted has its partial file deleted, and a completed download closes the window.
 */
using System.IO;
using System.Windows;
using ObmeLor.Core;
using ObmeLor.WPF;
using Microsoft.Web.WebView2.Core;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for DownloadSupportAppWindow.xaml
    /// </summary>
    public partial class DownloadSupportAppWindow
    {
        public DownloadSupportAppWindow()
        {
            InitializeComponent();
        }
        
        private void Download_Click(object sender, RoutedEventArgs e)
        {
            // Navigating to the URL is what can start the download handled in
            // Browser_OnNavigationStarting.
            Browser.Source = new System.Uri(URL.Text);
        }
        
        private void Browser_OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Browser.CoreWebView2.DownloadStarting += (o, args) =>
            {
                // The download target is fixed, so each download overwrites the same file in that
                // folder.
                args.ResultFilePath = Path.Combine(CoreUtils.GetPath(), "helpwire.exe");
                args.DownloadOperation.StateChanged += (a, b) =>
                {
                    // On interruption, any partly written file is removed so nothing incomplete is
                    // left at the fixed path.
                    if (args.DownloadOperation.State == CoreWebView2DownloadState.Interrupted)
                    {
                        if(File.Exists(args.ResultFilePath))
                            File.Delete(args.ResultFilePath);
                    }

                    if (args.DownloadOperation.State == CoreWebView2DownloadState.Completed)
                    {
                        Close();
                    }
                };
            };
        }
    }
}
