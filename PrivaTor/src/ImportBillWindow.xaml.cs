/*
 * A window for one bill that shows a tab for each attached document with a PDF or image file
 * extension. The constructor starts an asynchronous load of the bill's BillDocument records. The
 * callback stores them on the UI thread and builds the tabs, so _documents stays unset until that
 * callback runs. Each tab carries only the file name as its header.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for ImportBillWindow.xaml
    /// </summary>
    public partial class ImportBillWindow : ThemableWindow
    {

        private readonly Bill _bill;
        private BillDocument[] _documents;
        public ImportBillWindow(Bill bill)
        {
            _bill = bill;
            InitializeComponent();
            
            
            new Client<BillDocument>().Load(
                Filter<BillDocument>.Where(x => x.Entity.ID).IsEqualTo(_bill.ID),
                null,
                CoreRange.All,
                (o, e) =>
                {
                    // Dispatcher.Invoke moves the work onto the UI thread before _documents is
                    // stored and tabs are added, since the load callback may run on another
                    // thread.
                    Dispatcher.Invoke(() =>
                    {
                        _documents = o;
                        ReloadDocuments();
                    });
                });
            
        }

        private void ReloadDocuments()
        {
            var extensions = new[] { ".pdf", ".png", ".jpg", ".jpeg", ".bmp" };
            
            // Tabs are appended without clearing the existing ones, and files with other
            // extensions are skipped.
            foreach (var doc in _documents)
            {
                // The extension is lowercased before matching, so "Scan.PDF" becomes ".pdf" and
                // produces a tab headed "Scan.PDF".
                var ext = Path.GetExtension(doc.Document.FileName).ToLower();
                if (extensions.Contains(ext))
                {
                    var tab = new DynamicTabItem()
                    {
                        Header = Path.GetFileName(doc.Document.FileName)
                    };
                    
                    Documents.Items.Add(tab);
                }
            }
        }

        private void Documents_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
