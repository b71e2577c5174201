/*
 * Shows the qualifications of one job in a grid and marks each row with an icon showing whether
 * the job's current employees hold that qualification. MasterDetailFilter limits the rows to the
 * master job, and Reload adds it to every load. A left-hand image column calls QualificationImage
 * for each row. That method loads the job's employees and then their qualifications into two
 * cached tables, and records one message per employee under the qualification's ID. Clicking the
 * icon shows those messages, and Reload clears the messages and both caches so the next render
 * queries again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;


namespace PrivaTor
{
    public class JobQualificationGrid : DynamicDataGrid<JobQualification>, IMasterDetailControl<Job, JobQualification>
    {
        public Job Master { get; set; }

        /// <summary>
        /// If there is no master, or its ID is still Guid.Empty, the filter matches nothing, so an
        /// unsaved job shows no rows.
        /// </summary>
        public Filter<JobQualification> MasterDetailFilter => (Master?.ID ?? Guid.Empty) == Guid.Empty ?
                new Filter<JobQualification>().None() :
                Filter<JobQualification>.Where(x => x.Job.ID).IsEqualTo(Master.ID);

        /// <summary>
        /// Holds messages keyed by qualification ID, one per employee checked; QualificationImage
        /// fills it and CheckQualification reads it.
        /// </summary>
        private readonly Dictionary<Guid, List<string>> warnings = new Dictionary<Guid, List<string>>();

        /// <summary>
        /// Cached qualification records for the job's employees; null means they are not loaded
        /// yet.
        /// </summary>
        private CoreTable EmployeeQualifications;

        /// <summary>
        /// Cached employees of the master job; null means they are not loaded yet. It must be
        /// loaded before EmployeeQualifications, which is built from its rows.
        /// </summary>
        private CoreTable JobEmployees;

        public JobQualificationGrid()
        {
            // Each row's icon comes from QualificationImage, and clicking it runs
            // CheckQualification.
            ActionColumns.Add(new DynamicImageColumn(QualificationImage, CheckQualification)
            {
                Position = DynamicActionColumnPosition.Left,
            });
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.MultiSelect = true;
            options.SelectColumns = true;
        }

        private void Warn(Guid qualificationid, string message)
        {
            // The list for a qualification is created when its first message arrives.
            if (!warnings.ContainsKey(qualificationid))
            {
                warnings[qualificationid] = new List<string>();
            }

            warnings[qualificationid].Add(message);
        }
        private ImageSource QualificationImage(CoreRow arg)
        {
            ImageSource imageSource = null;
            // The order matters because CheckEmployeeQualifications reads the rows of
            // JobEmployees.
            CheckJobEmployees();
            CheckEmployeeQualifications();
            // A null row, or one with no qualification link, gets no image.
            var qualID = arg?.EntityLinkID<JobQualification, QualificationLink>(x => x.Qualification) ?? Guid.Empty;
            if (qualID != Guid.Empty)
            {
                // A required qualification is checked against every employee on the job; an
                // optional one only against the qualification records that exist.
                if (arg.Get<JobQualification, bool>(x => x.Required, true))
                {
                    foreach (var employee in JobEmployees.Rows) 
                    {
                        var empid = employee.Get<JobEmployee, Guid>(x => x.Employee.ID, true);
                        // A record matches only when both the qualification and the employee
                        // match.
                        var empQual = EmployeeQualifications.Rows.FirstOrDefault(r => r.Get<EmployeeQualification, Guid>(c => c.Qualification.ID, true).Equals(qualID) && r.Get<EmployeeQualification, Guid>(c => c.Employee.ID, true).Equals(empid));
                        // An employee without the qualification sets circle_x, but the loop keeps
                        // going so every employee still gets a message.
                        if (empQual == null)
                        {
                            Warn(qualID, $"{employee.Get<JobEmployee, string>(x => x.Employee.Name, true)} does not have this qualification");  
                            imageSource = Lucide.circle_x;
                            continue;
                        }
                        var expiryDate = empQual.Get<EmployeeQualification, DateTime>(x => x.Expiry, true);
                        // A renewal of None means the expiry date is ignored and the holder counts
                        // as valid.
                        var noexpiry = empQual.Get<EmployeeQualification, QualificationRenewal>(c => c.Qualification.Renewal, true) == QualificationRenewal.None;
                        // Example: with renewal set and an expiry of yesterday, the employee gets
                        // an "expired on" message and the row gets circle_x.
                        if (!noexpiry && (expiryDate < DateTime.Today))
                        {
                            Warn(qualID, $"{employee.Get<JobEmployee, string>(x => x.Employee.Name, true)} expired on {expiryDate:dd MMM yy}");
                            imageSource = Lucide.circle_x;
                            continue;
                        }

                        // An expiry equal to DateTime.MaxValue.Date is treated as no expiry and
                        // falls through to the plain "is valid" message.
                        if (!noexpiry && (expiryDate < DateTime.MaxValue.Date))
                        {
                            Warn(qualID, $"{employee.Get<JobEmployee, string>(x => x.Employee.Name, true)} is valid until {expiryDate:dd MMM yy}");
                            continue;
                        }

                        Warn(qualID, $"{employee.Get<JobEmployee, string>(x => x.Employee.Name, true)} is valid");
                    }
                    
                    // check_circle is set only when no employee failed; a job with no employees
                    // gets no image.
                    if (imageSource == null && JobEmployees.Rows.Any()) 
                    {
                        imageSource = Lucide.check_circle;
                    }
                    
                    
                }
                else
                {
                    // The table holds only employees on the job, so this covers those of them who
                    // hold the qualification; the Where is lazy and is enumerated again by Any
                    // below.
                    var allRows = EmployeeQualifications.Rows.Where(r => r.Get<EmployeeQualification, Guid>(c => c.Qualification.ID, true).Equals(qualID));
                    foreach (var empQual in allRows)
                    {
                        var expiryDate = empQual.Get<EmployeeQualification, DateTime>(x => x.Expiry, true);
                        var noexpiry = empQual.Get<EmployeeQualification, QualificationRenewal>(c => c.Qualification.Renewal, true) == QualificationRenewal.None;
                        if (!noexpiry && (expiryDate < DateTime.Today))
                        {
                            Warn(qualID, $"{empQual.Get<EmployeeQualification, string>(x => x.Employee.Name, true)} expired on {expiryDate:dd MMM yy}");
                            // For an optional qualification, an expired record gives circle_alert
                            // instead of circle_x.
                            if (imageSource == null)
                            {
                                imageSource = Lucide.circle_alert;
                            }
                            continue;
                        }

                        if (!noexpiry && (expiryDate < DateTime.MaxValue.Date))
                        {
                            Warn(qualID, $"{empQual.Get<EmployeeQualification, string>(x => x.Employee.Name, true)} is valid until {expiryDate:dd MMM yy}");
                            continue;
                        }

                        Warn(qualID, $"{empQual.Get<EmployeeQualification, string>(x => x.Employee.Name, true)} is valid");
                    }
                    
                    // If no employee holds the qualification, the image stays null.
                    if (imageSource == null && allRows.Any())
                    {
                        imageSource = Lucide.check_circle;
                    }
                }
            }

            return imageSource;
        }

        private void CheckJobEmployees()
        {
            
            // Already loaded since the last Reload, which resets this field to null.
            if (JobEmployees != null) 
                return;
            
            if ((Master?.ID ?? Guid.Empty) != Guid.Empty)
            {
                var filter = Filter<JobEmployee>.Where(x => x.Job.ID).IsEqualTo(Master?.ID ?? Guid.Empty);
                // Keeps employees whose start date is unset (DateTime.MinValue) or on or before
                // today.
                filter.Ands.Add(FilterBuilder.IsLessThanOrEqualTo(Filter<JobEmployee>.Where(x => x.Employee.StartDate).IsEqualTo(DateTime.MinValue).Or(x => x.Employee.StartDate), DateTime.Today));
                // Keeps employees whose finish date is unset (DateTime.MinValue) or on or after
                // today, so only current staff are checked.
                filter.Ands.Add(FilterBuilder.IsGreaterThanOrEqualTo(Filter<JobEmployee>.Where(x => x.Employee.FinishDate).IsEqualTo(DateTime.MinValue).Or(x => x.Employee.FinishDate), DateTime.Today));
                JobEmployees = new Client<JobEmployee>().Query(filter);
            }
            else
            {
                // With no saved master, an empty table with the JobEmployee columns is used, so
                // callers can still enumerate Rows without a query.
                JobEmployees = new CoreTable();
                JobEmployees.LoadColumns(typeof(JobEmployee));
            }
        }

        private void CheckEmployeeQualifications()
        {
            
            if (EmployeeQualifications != null) 
                return;
            
            // Collects distinct employee IDs, so an employee listed on the job more than once is
            // queried only once.
            var emps = new List<Guid>();
            foreach (var emp in JobEmployees.Rows)
            {
                var empid = emp.Get<JobEmployee, Guid>(x => x.Employee.ID, true);
                if (!emps.Contains(empid))
                {
                    emps.Add(empid);
                }
            }

            // With no employees, the server query is skipped and an empty table with the
            // EmployeeQualification columns is used.
            if (emps.Any())
            {
                EmployeeQualifications = new Client<EmployeeQualification>().Query(
                    FilterBuilder.InList(Filter<EmployeeQualification>.Where(x => x.Employee.ID), emps.ToArray()));
            } 
            else
            {
                EmployeeQualifications = new CoreTable();
                EmployeeQualifications.LoadColumns(typeof(EmployeeQualification));
            }
        }

        private bool CheckQualification(CoreRow arg)
        {
            // Handles a click when no row is selected.
            if (arg == null)
            {
                MessageBox.Show("Please select a qualification to examine!");
                return false;
            }
            
            var qualID = arg.Get<JobQualification, Guid>(x => x.Qualification.ID, true);
            var data = new List<string>();

            // Messages exist only after QualificationImage has run for this qualification since
            // the last Reload.
            if (warnings.ContainsKey(qualID))
            {
                data.Add($"{arg.Get<JobQualification, string>(x => x.Qualification.Description, true)} Summary:\n");
                foreach (var warning in warnings[qualID])
                {
                    data.Add("- " + warning);
                }

                MessageBox.Show(string.Join("\n", data));
            }
            else
            {
                MessageBox.Show("No data to show!");
            }
            // Every path returns false.
            return false;
        }

        protected override void Reload(Filters<JobQualification> criteria, Columns<JobQualification> columns, ref SortOrder<JobQualification> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Clearing these before the base reload makes the redrawn icons query employees and
            // qualifications again and rebuild their messages from scratch.
            warnings.Clear();
            JobEmployees = null;
            EmployeeQualifications = null;
            
            // Restricts every load to the master job.
            criteria.Add(MasterDetailFilter);
            
            base.Reload(criteria, columns, ref sort, token, action);
        }
        protected override bool CanCreateItems()
        {
            // Adding needs a saved master so that new rows can link to its ID.
            return (Master?.ID ?? Guid.Empty) != Guid.Empty;
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // Qualifications already in the grid are left out of the picker, so the same one is
            // not added to a job twice.
            var exclude = ExtractValues(x => x.Qualification.ID).ToArray();
            var selector = new MultiSelectDialog<Qualification>(FilterBuilder.NotInList(Filter<Qualification>.Where(x => x.ID), exclude), Columns.None<Qualification>().Add(x => x.ID));
            if (selector.ShowDialog())
            {
                var items = new List<JobQualification>();
                foreach (var row in selector.Data().Rows)
                {
                    var item = new JobQualification();
                    item.Job.ID = Master?.ID ?? Guid.Empty;
                    item.Job.Synchronise(Master ?? new Job());
                    item.Qualification.ID = row.Get<Qualification, Guid>(x => x.ID);
                    items.Add(item);
                }

                using (new WaitCursor())
                {
                    // All chosen items are saved in one call with an audit note, and the grid then
                    // refreshes to show them.
                    new Client<JobQualification>().Save(items, "Added By Job Qualification Screen");
                    Refresh(false, true);
                }
            }
        }

        protected override void CustomiseEditor(IDynamicEditorForm form, JobQualification[] items, DynamicGridColumn column, BaseEditor editor)
        {
            if (column.ColumnName.Equals("Job.ID"))
            {
                // Job.ID is locked as soon as any edited item is already saved (has a non-empty
                // ID); items that are all new can still choose a job.
                editor.Editable = items.Any(x => x.ID != Guid.Empty) ? Editable.Disabled : Editable.Enabled;
            }

            base.CustomiseEditor(form, items, column, editor);
        }
    }
}
