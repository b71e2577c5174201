/*
 * Shows the details of the master Job in a read-only panel and lets the user change its status.
 * UpdateScreen queries the job's customer, site address, account, name, notes and status only when
 * Master has a non-empty ID, and blanks every field otherwise. Setup fills the status combo with
 * every JobStatus plus a blank entry, and enables it only with the CanChangeJobStatusDetailPage
 * permission. Changing the selection writes the status into Master and saves it, but only while
 * IsReady is true. UpdateScreen clears IsReady while it loads the combo, so programmatic selection
 * does not trigger a save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for JobDetails.xaml
    /// </summary>
    public partial class JobDetails : UserControl, IPanel<Job>, IMasterDetailControl<Job>
    {
        private CoreTable? Data;

        public Job? Master { get; set; }

        public JobDetails()
        {
            InitializeComponent();
            // The combo lets the user pick from its list but not type free text.
            Status.IsEditable = false;
        }

        #region IPanel Implementation
        public event DataModelUpdateEvent? OnUpdateDataModel;
        public bool IsReady { get; set; }

        public void CreateToolbarButtons(IPanelHost host)
        {
            // none
        }

        public string SectionName => "Job Details";

        /// <summary>
        /// Filters on the master's ID, or on Guid.Empty when there is no master.
        /// </summary>
        public DataModel DataModel(Selection selection) =>
            new JobDetailsDataModel(Filter<Job>.Where(x => x.ID).IsEqualTo(Master?.ID ?? Guid.Empty));

        public void Heartbeat(TimeSpan time)
        {
        }

        public void Refresh()
        {
            UpdateScreen();
        }

        public Dictionary<string, Object?[]> Selected()
        {
            // A null Data gives an empty row array, so callers always get a Job entry.
            var data = Data != null ? Data.Rows.ToArray() : new CoreRow[] { };
            return new Dictionary<string, Object?[]>()
            {
                { CoreUtils.EntityName(typeof(Job)), data}
            };
        }

        public void Setup()
        {
            UpdateScreen();

            Status.IsEnabled = Security.IsAllowed<CanChangeJobStatusDetailPage>();

            // Maps Guid.Empty to a blank description so a job with no status still shows a
            // matching, empty selection.
            var statuses = new Dictionary<Guid, string>() {
                { Guid.Empty, "" }
            };

            var items = new Client<JobStatus>().Query();
            foreach (var row in items.Rows)
            {
                statuses[row.Get<JobStatus, Guid>(x => x.ID)] = row.Get<JobStatus, string>(x => x.Description);
            }

            Status.ItemsSource = statuses;
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }
        #endregion

        private void UpdateScreen()
        {
            Status.IsEnabled = Security.IsAllowed<CanChangeJobStatusDetailPage>();

            // Queries only when the master has a non-empty ID, and asks for just the columns shown
            // below. A null result leaves every field as an empty string.
            var job = (Master?.ID ?? Guid.Empty) != Guid.Empty ? new Client<Job>().Query(Filter<Job>.Where((x) => x.ID).IsEqualTo(Master!.ID),
                Columns.None<Job>()
                    .Add((x) => x.Customer.Code)
                    .Add((x) => x.Customer.Name)
                    .Add((x) => x.SiteAddress.Street)
                    .Add((x) => x.SiteAddress.City)
                    .Add((x) => x.SiteAddress.State)
                    .Add((x) => x.SiteAddress.PostCode)
                    .Add((x) => x.Account.Code)
                    .Add((x) => x.Account.Name)
                    .Add((x) => x.Name)
                    .Add((x) => x.Notes)
                    .Add((x) => x.JobStatus.ID))
                .ToObjects<Job>().FirstOrDefault()
                : null;

            CustomerCode.Text = job?.Customer.Code ?? "";
            CustomerName.Text = job?.Customer.Name ?? "";
            Address.Text = job?.SiteAddress.Street ?? "";
            City.Text = job?.SiteAddress.City ?? "";
            State.Text = job?.SiteAddress.State ?? "";
            PostCode.Text = job?.SiteAddress.PostCode ?? "";
            AccountCode.Text = job?.Account.Code ?? "";
            AccountName.Text = job?.Account.Name ?? "";
            Title.Text = job?.Name ?? "";

            var notes = job?.Notes ?? new string[] { };
            // Converts each note's line endings to CRLF and separates notes with a blank line, so
            // ["a\nb", "c"] becomes "a\r\nb\r\n\r\nc". Replacing "\r\n" and "\r" with "\n" first
            // stops an existing CRLF from turning into "\r\r\n". Null notes become empty strings.
            Notes.Text = string.Join("\r\n\r\n", notes.Select(n => (n ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n")));

            // Setting SelectedValue raises SelectionChanged. Clearing IsReady around it keeps that
            // event from saving the job, and the previous value is restored afterwards.
            bool readyState = IsReady;
            IsReady = false;

            Status.SelectedValue = job?.JobStatus.ID ?? Guid.Empty;

            IsReady = readyState;
        }

        private void Status_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (Master == null) { return; }
            // Updates Master even when IsReady is false, and maps a null selection to Guid.Empty.
            Master.JobStatus.ID = Status.SelectedValue != null ? (Guid)Status.SelectedValue : Guid.Empty;
            if (IsReady)
            {
                // The message is shown once the save finishes, and reports whether it succeeded.
                new Client<Job>().Save(Master, "Updated Job Status", (j, err) =>
                {
                    // Dispatcher.Invoke runs the message box on this control's dispatcher thread.
                    Dispatcher.Invoke(() => System.Windows.Forms.MessageBox.Show(err == null ? "Job Status Updated" : "Job Status could not be updated"));
                });
            }
        }
    }
}
