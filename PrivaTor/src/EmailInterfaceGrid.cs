/*
 * Lists messages from one mail folder as editable grid rows and turns each into a logged time
 * assignment or marks it ignored. Reload reads the last Count messages of the chosen folder,
 * keeping those inside the date range that have an address and whose subject lacks the "[PRS:"
 * prefix. Row actions step the Time cell by 15 minutes, prefix the subject with "[PRS:Ignore]", or
 * open an assignment editor and, once saved, prefix it with the job number or "No Job". A handled
 * message therefore drops out on the next reload. One cached mailer from GetMailer serves all
 * these steps.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Mail;
using ObmeLor.WPF;
using PRS.Shared;

namespace PrivaTor
{
    /// <summary>
    /// Folder, ID, Date and Subject come from the mailer and are read-only; Customer, Job and Time
    /// carry no read-only editor and start empty or zero.
    /// </summary>
    public class EmailInterface : BaseObject
    {

        [EnumLookupEditor(typeof(EmailRootFolder), Editable = Editable.ReadOnly)]
        public EmailRootFolder Folder { get; set; }

        [TextBoxEditor(Editable = Editable.ReadOnly)]
        public string ID { get; set; }

        [DateTimeEditor(Editable = Editable.ReadOnly)]
        public DateTime Date { get; set; }

        [TextBoxEditor(Editable = Editable.ReadOnly)]
        public string Subject { get; set; }

        private CustomerLink _customer;
        public CustomerLink Customer => InitializeField(ref _customer);

        private JobLink _job;
        public JobLink Job => InitializeField(ref _job);

        public TimeSpan Time { get; set; }
    }

    public class EmailInterfaceGrid: DynamicGrid<EmailInterface>
    {
        /// <summary>
        /// Count is how many of the folder's last messages Reload requests; registered without
        /// metadata, it defaults to zero.
        /// </summary>
        public static readonly DependencyProperty RootFolderProperty =
            DependencyProperty.Register("RootFolder", typeof(EmailRootFolder), typeof(EmailInterfaceGrid));

        public static readonly DependencyProperty FolderProperty =
            DependencyProperty.Register("Folder", typeof(string), typeof(EmailInterfaceGrid));

        public static readonly DependencyProperty CountProperty =
            DependencyProperty.Register("Count", typeof(int), typeof(EmailInterfaceGrid));


        private ICoreMailer _mailer;
        /// <summary>
        /// A new mailer from ClientFactory replaces the cached one when there is none, when it
        /// reports not connected, or when it is connected but Connect() returns false; the old one
        /// is disposed first and the new one is returned unconnected.
        /// </summary>
        private ICoreMailer GetMailer()
        {
            if (_mailer == null || !_mailer.IsConnected || !_mailer.Connect())
            {
                (_mailer as IDisposable)?.Dispose();
                _mailer = ClientFactory.CreateMailer();
            }
            return _mailer;
        }
        
        public EmailInterfaceGrid(): base()
        {
            Folder = "";
            FromDate = DateTime.MinValue;
            ToDate = DateTime.MaxValue;

            // Failures are only reported; the grid is still built, and Reload yields an empty
            // table while no mailer connects.
            var mailer = GetMailer();
            if (mailer != null)
            {
                try
                {
                    mailer.Connect();
                }
                catch(Exception)
                {
                    MessageBox.Show("Unable to connect to email system!\nPlease configure this in User Settings");
                }
            }
            else
            {
                MessageBox.Show("Please configure Email Settings before continuing.");
            }
        }

        protected override void Init()
        {
            base.Init();
            
            // Ignore sits on the left; a true return from any of these callbacks marks that the
            // rows must be reloaded.
            ActionColumns.Add(new DynamicImageColumn(PRS.Shared.Lucide.circle_x, EmailActionIgnore) 
            { 
                Position = DynamicActionColumnPosition.Left 
            });
            ActionColumns.Add(new DynamicImageColumn(ObmeLor.WPF.Lucide.minus, EmailLessTimeClick));
            ActionColumns.Add(new DynamicImageColumn(ObmeLor.WPF.Lucide.plus, EmailMoreTimeClick));
            ActionColumns.Add(new DynamicImageColumn(ObmeLor.WPF.Lucide.check_circle, EmailActionClick));
        }


        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Direct editing keeps Customer, Job and Time in the loaded rows only, since SaveItem
            // and DeleteItems do nothing, so the next Reload resets them.
            options.RecordCount = true;
            options.DirectEdit = true;
        }

        public EmailRootFolder RootFolder
        {
            get { return (EmailRootFolder)GetValue(RootFolderProperty); }
            set { SetValue(RootFolderProperty, value); }
        }

        public string Folder
        {
            get { return (string)GetValue(FolderProperty); }
            set { SetValue(FolderProperty, value); }
        }

        public int Count
        {
            get { return (int)GetValue(CountProperty); }
            set { SetValue(CountProperty, value); }
        }

        public Guid EmployeeID { get; set; }
        public Guid ActivityID { get; set; }

        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }

        public ICoreMailer Mailer => GetMailer();

        protected override DynamicGridColumns LoadColumns()
        {
            var result = new DynamicGridColumns();
            result.Add<EmailInterface>(x => x.Date, 120, "Date", "dd MMM yy HH:mm", Alignment.Right);
            result.Add<EmailInterface>(x => x.Folder, 60, "Folder", "", Alignment.Right);
            result.Add<EmailInterface>(x => x.ID, 60, "ID", "", Alignment.Right);
            result.Add<EmailInterface>(x => x.Customer.ID, 200, "Customer", "", Alignment.Left);
            result.Add<EmailInterface>(x => x.Subject, 0, "Subject", "", Alignment.Left);
            result.Add<EmailInterface>(x => x.Job.ID, 200, "Job", "", Alignment.Left);
            result.Add<EmailInterface>(x => x.Time, 100, "Time", "", Alignment.Right);

            return result;
        }

        public override void DeleteItems(params CoreRow[] rows)
        {
        }

        public override EmailInterface LoadItem(CoreRow row)
        {
            return row.ToObject<EmailInterface>();
        }

        /// <summary>
        /// The callback always gets a table and never an exception; the table is empty when no
        /// mailer connects or the folder is not found.
        /// </summary>
        protected override void Reload(Filters<EmailInterface> criteria, Columns<EmailInterface> columns, ref SortOrder<EmailInterface> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            var table = new CoreTable();
            table.LoadColumns(typeof(EmailInterface));

            if (Mailer != null && Mailer.Connect())
            {
                // Inbox as root searches under the inbox; any other root value searches under Sent
                // Items.
                var folder = Mailer.FindFolder(RootFolder.Equals(EmailRootFolder.Inbox) ? Mailer.Inbox : Mailer.SentItems, Folder);

                if (folder != null)
                {
                    // With 500 messages and Count 50, start is 450 and indices 450 to 499 are
                    // requested, then loaded from 499 down; with 30 messages start clamps to 0.
                    var start = Math.Max(folder.Count - Count, 0); // Start of the list
                    var summaries = Mailer.ListMessages(folder, start, start + (Count - 1)).Where(x => x.Date.Date >= FromDate && x.Date.Date <= ToDate).ToArray();

                    foreach (var record in summaries.Reverse())
                    {
                        if (record.Date.Date < FromDate || record.Date.Date > ToDate)
                            continue;


                        var email = "";
                        // The sender is used for the Inbox and the first recipient otherwise; rows
                        // without an address are skipped, as are subjects already tagged by the
                        // actions below.
                        if (RootFolder.Equals(EmailRootFolder.Inbox))
                            email = record.From;
                        else
                            email = record.To?.FirstOrDefault() ?? "";

                        var subject = record.Subject ?? "";

                        if (!string.IsNullOrWhiteSpace(email) && !subject.StartsWith("[PRS:"))
                        {
                            // Every row starts with an empty customer, no job and zero time.
                            var item = new EmailInterface();
                            item.Folder = RootFolder;
                            item.ID = record.ID;
                            item.Date = record.Date;
                            item.Customer.ID = System.Guid.Empty;
                            item.Subject = subject;

                            table.LoadRow(item);
                        }
                    }
                }
            }

            action(table, null);
        }

        public override void SaveItem(EmailInterface item)
        { }

        /// <summary>
        /// The cell is written in place, so no reload is requested.
        /// </summary>
        private bool EmailMoreTimeClick(CoreRow arg)
        {
            if (arg == null) return false;
            var time = arg.Get<EmailInterface, TimeSpan>(x => x.Time);
            time = TimeExtensions.Floor(time, TimeSpan.FromMinutes(15)).Add(TimeSpan.FromMinutes(15));
            UpdateCell(arg.Index, "Time", time);
            return false;
        }

        private bool EmailLessTimeClick(CoreRow arg)
        {
            if (arg == null) return false;
            var time = arg.Get<EmailInterface, TimeSpan>(x => x.Time);
            time = TimeExtensions.Ceiling(time, TimeSpan.FromMinutes(15)).Subtract(TimeSpan.FromMinutes(15));
            // Keeps Time from going below zero.
            if (time.Ticks < 0) time = new TimeSpan(0);
            UpdateCell(arg.Index, "Time", time);
            return false;
        }
        
        private bool EmailActionIgnore(CoreRow row)
        {
            if (row == null) return false;
            var emailID = row.Get<EmailInterface, string>(x => x.ID);

            var folder = Mailer.FindFolder(RootFolder == EmailRootFolder.Sent ? Mailer.SentItems : Mailer.Inbox, Folder);
            var message = Mailer.GetMessage(folder, emailID);

            // This prefix makes Reload skip the message afterwards.
            message.Subject = $"[PRS:Ignore] {message.Subject}";

            message.Save();

            return true; // Need to reload the interface
        }

        private bool EmailActionClick(CoreRow arg)
        {
            if (arg == null)
            {
                return false;
            }

            // Make sure we always have a time selected before doing anything
            var AssignmentTime = arg.Get<EmailInterface, TimeSpan>(x => x.Time);

            if (AssignmentTime.Ticks == 0)
            {
                MessageBox.Show("You must select a time");

                return false;
            }
            
            bool doSave = true;


            var jobid = Entity.EntityLinkID<EmailInterface, JobLink>(x => x.Job, arg);
            var jobname = arg.Get<EmailInterface, string>(x => x.Subject);

            // With no job on the row, users allowed to create jobs from emails must confirm, and
            // cancelling stops here; others go to the editor with an empty job. The email subject
            // then names any job created.
            if (jobid == null)
            {
                // Does the user have the ability to create jobs
                // Do this outside the loading of the form
                // Allow the user to cancel

                if (Security.IsAllowed<CanCreateJobsFromEmails>())
                    doSave = MessageBox.Show("Create new job?", "Confirm", MessageBoxButton.OKCancel) == MessageBoxResult.OK;

                jobid = Guid.Empty;
            }
            else
            {
                // The chosen job's name replaces the subject as the name passed to the before-save
                // handler; a missing job gives an empty name.
                var job = new Client<Job>().Query(FilterBuilder.IsEqualTo<Job, Guid>(Filter<Job>.Where(x => x.ID), jobid), Columns.None<Job>().Add(x => x.JobNumber, x => x.Name)).Rows.FirstOrDefault();
                jobname = job != null ? job.Get<Job, string>(x => x.Name) : "";
            }
            if (doSave)
            {
                var grid = new AssignmentGrid();
                // If the saved assignment still lacks a valid job and the user may create jobs, a
                // job is saved from the row's customer, the default project type (empty ID if
                // none), the employee as both leads and a note with the email date, and the
                // assignment is linked to it.
                grid.OnBeforeSave += (editor, items) =>
                {
                    if (items.FirstOrDefault() is Assignment assignment && !assignment.Job.IsValid() && Security.IsAllowed<CanCreateJobsFromEmails>())
                    {
                        var job = new Job();
                        job.Name = jobname;
                        job.Customer.ID = arg.Get<EmailInterface, Guid>(x => x.Customer.ID);
                        job.ProjectType.ID = Client.Query<ProjectType>(FilterBuilder.IsEqualTo<ProjectType, bool>(Filter<ProjectType>.Where(x => x.IsDefault), true), Columns.None<ProjectType>().Add(x => x.ID)).Rows.FirstOrDefault()?.Get<ProjectType, Guid>(x => x.ID) ?? Guid.Empty;
                        job.SiteLead.ID = EmployeeID;
                        job.ProjectLead.ID = EmployeeID;
                        job.Notes = [$"As per email dated {arg.Get<EmailInterface, DateTime>(x => x.Date):dd MMM yy}"];
                        new Client<Job>().Save(job, "Created from Email Interface");

						foreach (BaseObject item in items)
						{
							assignment.Job.ID = job.ID;
							assignment.Job.JobNumber = job.JobNumber;
							break;
						}
					}
				};

                // With Inbox as root the work starts at the email's time, otherwise it ends there:
                // a 14:30 sent email with 0:45 gives 13:45 to 14:30.
                var start = arg.Get<EmailInterface, DateTime>(x => x.Date).TimeOfDay;
                var time = arg.Get<EmailInterface, TimeSpan>(x => x.Time);

                var message = Mailer.GetMessage(Mailer.FindFolder(RootFolder == EmailRootFolder.Sent ? Mailer.SentItems : Mailer.Inbox, Folder),
                    arg.Get<EmailInterface, string>(x => x.ID));

                var entry = new Assignment
                {
                    Date = arg.Get<EmailInterface, DateTime>(x => x.Date).Date,
                    Actual =
                    {
                        Start = RootFolder == EmailRootFolder.Inbox ? start :  start.Subtract(time),
                        Duration = time
                    },
                    Activity = {ID = ActivityID},
                    Description = message.Body != null ? ObmeLor.Core.CoreUtils.StripHTML(message.Body) : "",
                    Employee = {ID = EmployeeID},
                    Job = { ID = jobid ?? Guid.Empty }
                };
                entry.Actual.Finish = entry.Actual.Start.Add(entry.Actual.Duration);

                // The subject is tagged only when the editor returns true, using the job number
                // the entry holds after editing.
                if (grid.EditItems(new[] { entry }))
                {
                    message.Subject = entry.Job.IsValid()
                        ? $"[PRS:{entry.Job.JobNumber}] {message.Subject}"
                        : $"[PRS:No Job] {message.Subject}";
                    message.Save();
                    return true; // Need to reload the interface
                }
            }

            // Reached after a cancelled confirmation or editor; nothing is tagged and no reload is
            // requested.
            return false;
        }


    }
}
