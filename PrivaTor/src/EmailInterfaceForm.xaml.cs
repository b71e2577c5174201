/*
 * A window that lists email for the employee linked to the signed-in user and previews the
 * selected message as plain text. The constructor finds that employee and passes its ID to the
 * Emails grid. The Folder and Items combo boxes change the grid's root folder and row count, and
 * each change refreshes the grid. Selecting a row fetches the message body on a background task
 * and writes the stripped text back to Preview on the UI thread.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Mail;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for EmailInterfaceForm.xaml
    /// </summary>
    public partial class EmailInterfaceForm : ThemableWindow
    {

        
        public EmailInterfaceForm()
        {
            InitializeComponent();

            Preview.VisibleButtons = RichTextEditorButtons.None;
            
            Emails.OnSelectItem += Emails_OnSelectItem;

            // Takes the first employee whose User.ID matches ClientFactory.UserGuid. If there is
            // no match, the grid gets Guid.Empty and the label shows a placeholder.
            var employee = new Client<Employee>().Load(
                Filter<Employee>.Where(x => x.User.ID).IsEqualTo(ClientFactory.UserGuid)
            ).FirstOrDefault();

            Emails.EmployeeID = employee?.ID ?? Guid.Empty;
            Emails.ActivityID = Guid.Empty;
            
            Employee.Content = employee != null ? employee.Name : "(No Employee Found)";

        }

        /// <summary>
        /// FromDate and ToDate forward to the grid, and setting them does not refresh it.
        /// </summary>
        public DateTime FromDate
        {
            get => Emails.FromDate;
            set => Emails.FromDate = value;
        }

        public DateTime ToDate
        {
            get => Emails.ToDate;
            set => Emails.ToDate = value;
        }

        private void Emails_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            var row = e.Rows?.FirstOrDefault();
            // Only the first selected row is used, and nothing happens while the mailer is
            // disconnected. Folder is read here on the UI thread, before Task.Run, because WPF
            // controls cannot be read from the worker. Index 1 means Sent Items and any other
            // index means Inbox, the same mapping Folder_SelectionChanged uses.
            if (Emails.Mailer.IsConnected && row != null)
            {
                ICoreMailFolder fld = Folder.SelectedIndex == 1 ? Emails.Mailer.SentItems : Emails.Mailer.Inbox ;
                ICoreMailer mailer = Emails.Mailer;
                
                Task.Run(() =>
                {
                    var uid = row.Get<EmailInterface, string>(x => x.ID, true);
                    var msg = mailer.GetMessage(fld, uid);
                    var text = msg.Body.StripHTML();
                    // BeginInvoke queues the assignment on the UI thread, since Preview is a
                    // control owned by that thread.
                    Dispatcher.BeginInvoke(() =>
                    {
                        Preview.Text = text;
                    });
                });
            }
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Emails.Refresh(true, true);
        }

        private void Folder_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML is still loading, before Emails is set or
            // loaded. Returning here leaves the first refresh to Window_Loaded.
            if(Emails == null || Emails.IsLoaded == false)
                return;

            Emails.RootFolder =  Folder.SelectedIndex == 1 ? EmailRootFolder.Sent : EmailRootFolder.Inbox ;
            Emails.Refresh(false, true);
        }

        private void Items_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(Emails == null || Emails.IsLoaded == false)
                return;
            
            // The item text "All Items" maps to Int32.MaxValue and any other text is parsed as a
            // number, so "50" sets Count to 50.
            var item = ((ComboBoxItem)Items.SelectedValue).Content.ToString() ?? "";
            var count = item.Equals("All Items") ? Int32.MaxValue : Int32.Parse(item);
            
            Emails.Count = count;
            Emails.Refresh(false, true);
        }
    }
}
