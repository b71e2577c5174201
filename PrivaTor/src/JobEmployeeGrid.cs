/*
 * Shows the employees assigned to the master job in a multi-select grid and marks each row with a
 * qualification status icon. Reload limits the query to the master job and to employees whose
 * start and finish dates span today, and clears the qualification caches and warning text. The
 * icon column loads two sets of qualifications once per reload: those held by every employee in
 * the loaded rows, and those attached to the job. It compares them and records per-employee
 * warning lines that the tooltip later formats. Adding opens a picker of employees not yet in the
 * grid and saves a link for each one chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Spreadsheet.Helpers;
using Syncfusion.Windows.Tools.Controls;

using ObmeLor.WPF;
using ObmeLor.DynamicGrid;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PRS.Shared;

using Selnoto.Classes;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    internal class JobEmployeeGrid : DynamicDataGrid<JobEmployee>, IMasterDetailControl<Job,JobEmployee>, IMasterDetailControl<Job>
    {
        /// <summary>
        /// Warning lines per employee ID, about required qualifications (Item1) and other
        /// qualifications (Item2). Warn fills them while icons are computed, the tooltip reads
        /// them, and every reload clears them.
        /// </summary>
        Dictionary<Guid,Tuple<List<string>, List<string>>> warnings = new Dictionary<Guid, Tuple<List<string>, List<string>>>();
        
        /// <summary>
        /// Lazily filled caches for the qualifications held by the employees in the loaded rows and
        /// for those attached to the master job. Both are set back to null on reload, so the next
        /// icon request queries them again.
        /// </summary>
        CoreTable EmployeeQualifications = null;
        CoreTable JobQualifications = null;
        public Job? Master { get; set; }

        /// <summary>
        /// With no master, or a master whose ID is empty, the filter matches nothing, so the grid
        /// loads no rows instead of every job's employees.
        /// </summary>
        public Filter<JobEmployee> MasterDetailFilter => (Master?.ID ?? Guid.Empty) != Guid.Empty ? 
                        FilterBuilder.IsEqualTo<JobEmployee, Guid>(x => x.Job.ID, Master?.ID) : new Filter<JobEmployee>().None();


        protected override void Init()
        {
            base.Init();

            HiddenColumns.Add(x => x.Employee.ID);
            HiddenColumns.Add(x => x.Job.ID);
            
            // Left-hand icon column. QualificationImage picks the icon and fills the warnings, and
            // QualificationIssues turns those warnings into the tooltip.
            ActionColumns.Add(new DynamicImageColumn(q => QualificationImage(q)) { Position = DynamicActionColumnPosition.Left, ToolTip = QualificationIssues });
            // The button is only offered when the current user may view employees.
            AddButton("Edit Employee", Lucide.user, EditEmployee, DynamicGridButtonPosition.Left, (d) => Security.CanView<Employee>());
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.MultiSelect = true;
            options.SelectColumns = true;
        }

        private bool EditEmployee(System.Windows.Controls.Button arg1, CoreRow[]? rows)
        {
            // Exactly one selected row is needed. Any other count shows a message and returns
            // false.
            if(rows is not null && rows.Length == 1)
            {
                // Loads the full employee record through the row's Employee.ID column, which Init
                // keeps in the data as a hidden column.
                var employees =
                    new Client<Employee>().Query(
                        FilterBuilder.IsEqualTo<Employee, Guid>(x => x.ID,
                            rows!.First().Get<JobEmployee, Guid>(x => x.Employee.ID)));
                if(employees.Rows.Count == 1)
                {
                    var emp = employees.Rows.First().ToObject<Employee>();
                    
                    // Opens the standard employee editor and passes its result back to the button
                    // handler.
                    return new EmployeeGrid().EditItems(new[] { emp });
                }
                else
                {
                    MessageBox.Show("Unable to Load Employee Card");
                }
            }
            else
            {
                MessageBox.Show("Please select a single employee to edit!");
            }
            
            return false;
        }
        
        /// <summary>
        /// Returns a red cross if any required job qualification is missing or expired. Otherwise
        /// it returns an alert if another held qualification has expired, a tick if the employee
        /// holds any qualification, and null if none. Each call also appends warning lines for this
        /// employee.
        /// </summary>
        private ImageSource? QualificationImage(CoreRow arg)
        {
            ImageSource? result = null;
            
            // Both caches must exist before the lookups below, and each is loaded at most once per
            // reload.
            CheckEmployeeQualifications();
            CheckJobQualifications();

            var empid = arg?.Get<JobEmployee, Guid>(x => x.Employee.ID) ?? Guid.Empty;

            var empQualifications = EmployeeQualifications.Rows.Where(r => r.Get<EmployeeQualification, Guid>(c => c.Employee.ID).Equals(empid));

            var checkedQualifications = new List<Guid>();
            
            // Job qualifications that are not marked Required are not checked in this pass.
            foreach (var QualCheck in JobQualifications.Rows.Where(x => x.Get<JobQualification, bool>(x => x.Required)==true))
            {
                var qualificationid = QualCheck.Get<JobQualification, Guid>(x => x.Qualification.ID);
                var Qualification =
                    empQualifications.FirstOrDefault(r => r.Get<EmployeeQualification, Guid>(c => c.Employee.ID).Equals(empid) &&
                                                          r.Get<EmployeeQualification, Guid>(c => c.Qualification.ID).Equals(qualificationid));

                if (Qualification is null)
                {
                    Warn(empid, $"{QualCheck.Get<JobQualification, string>(c => c.Qualification.Description)} is missing", "");
                    result = Lucide.circle_x;
                }
                else
                {
                    // Expiry only counts when the qualification is not perpetual. For example, an
                    // expiry of yesterday gives a red cross, an expiry next month gives "valid
                    // until", and an expiry on DateTime.MaxValue's date reads simply "is valid".
                    var expiry = Qualification.Get<EmployeeQualification, DateTime>(c => c.Expiry);
                    var perpetual = Qualification.Get<EmployeeQualification, QualificationRenewal>(c => c.Qualification.Renewal) == QualificationRenewal.Perpetual;
                    
                    if (!perpetual && expiry<DateTime.Today)
                    {
                        Warn(empid, $"{QualCheck.Get<JobQualification, string>(c => c.Qualification.Description)} expired on {expiry: dd MMM yy}", "");
                        result = Lucide.circle_x;
                    }
                    else if (!perpetual && expiry<DateTime.MaxValue.Date)
                    {
                        Warn(empid, $"{QualCheck.Get<JobQualification, string>(c => c.Qualification.Description)} is valid until {Qualification.Get<EmployeeQualification, DateTime>(c => c.Expiry):dd MMM yy}", "");
                    }
                    else
                    {
                        Warn(empid, $"{QualCheck.Get<JobQualification, string>(c => c.Qualification.Description)} is valid", "");
                    }
                }

                // Records the matched employee qualification so the second pass does not report it
                // again.
                checkedQualifications.Add(Qualification?.Get<EmployeeQualification, Guid>(x => x.ID) ?? Guid.Empty);
            }

            //Optional Qualifications
            foreach (var QualCheck in empQualifications )
            {
                // The employee's remaining qualifications are reported under "Other", and an
                // expired one only gives an alert.
                if (checkedQualifications.Contains(QualCheck.Get<EmployeeQualification, Guid>(x => x.ID)))
                    continue;
                
                var expiry = QualCheck.Get<EmployeeQualification, DateTime>(x => x.Expiry);
                var perpetual = QualCheck.Get<EmployeeQualification, QualificationRenewal>(c => c.Qualification.Renewal) == QualificationRenewal.Perpetual;

                if (!perpetual && expiry < DateTime.Today)
                {
                    Warn(empid, "",$"{QualCheck.Get<EmployeeQualification, string>(c => c.Qualification.Description)} has expired");
                    // The ??= keeps a red cross from the required pass ahead of this alert.
                    result ??= Lucide.circle_alert;
                }
                else if (!perpetual && expiry<DateTime.MaxValue.Date)
                {
                    Warn(empid, "", $"{QualCheck.Get<JobQualification,string>(c=>c.Qualification.Description)} is valid until {expiry:dd MMM yy}");
                }
                else 
                    Warn(empid, "", $"{QualCheck.Get<JobQualification, string>(c => c.Qualification.Description)} is valid");
            }
            
            // When no issue was found, the result is a tick if the employee holds at least one
            // qualification, otherwise no icon.
            return result ?? (empQualifications.Any() ? Lucide.check_circle : null);
        }

        /// <summary>
        /// Builds the tooltip from the warnings gathered by QualificationImage: required lines
        /// first under their heading, then the others, each as a "- " line. Returns null when the
        /// employee has no warnings, so no tooltip shows.
        /// </summary>
        private FrameworkElement? QualificationIssues(DynamicActionColumn column, CoreRow row)
        {
            
            var empid = row?.Get<JobEmployee, Guid>(x => x.Employee.ID) ?? Guid.Empty;
            
            if (warnings.ContainsKey(empid))
            {
                List<string> tooltips = new List<string>();

                if (warnings[empid].Item1.Any())
                {
                    tooltips.Add("Required Qualifications:");
                    foreach (var warn in warnings[empid].Item1)
                    {
                        tooltips.Add($"- {warn}");
                    }
                    tooltips.Add("");
                }

                if (warnings[empid].Item2.Any())
                {
                    tooltips.Add("Other Qualifications:");
                    foreach (var warn in warnings[empid].Item2)
                    {
                        tooltips.Add($"- {warn}");
                    }
                }

                if (tooltips.Any())
                {
                    return column.TextToolTip(String.Join("\n", tooltips));
                }
            }

            return null;
        }

        /// <summary>
        /// Loads the master job's qualifications once. Without a master it uses an empty table with
        /// JobQualification columns, so the row queries in QualificationImage still work.
        /// </summary>
        private void CheckJobQualifications()
        {
            if (JobQualifications == null)
            {
                if ((Master?.ID ?? Guid.Empty) != Guid.Empty)
                {
                    JobQualifications = new Client<JobQualification>().Query(
                        FilterBuilder.IsEqualTo<JobQualification, Guid>(x => x.Job.ID,
                            Master!.ID));
                }
                else
                {
                    JobQualifications = new CoreTable();
                    JobQualifications.LoadColumns(typeof(JobQualification));
                }
            }
        }

        /// <summary>
        /// Collects the distinct employee IDs from the loaded rows and fetches all their
        /// qualifications in one query, so icons for individual rows need no server call. It reads
        /// Data, so the grid rows must already be loaded. An empty grid gives an empty table with
        /// the right columns.
        /// </summary>
        private void CheckEmployeeQualifications()
        {
            if (EmployeeQualifications == null)
            {
                var employees = new List<Guid>();

                foreach (var role in Data.Rows)
                {
                   var EmployeeID = role.Get<JobEmployee, Guid>(x => x.Employee.ID);
                   if (!employees.Contains(EmployeeID))
                       employees.Add(EmployeeID);
                }
                
                if (employees.Any())
                {
                    EmployeeQualifications = new Client<EmployeeQualification>().Query(
                        FilterBuilder.InList<EmployeeQualification, Guid>(x => x.Employee.ID, employees.ToArray()));
                }                    
                else
                {
                    EmployeeQualifications = new CoreTable();
                    EmployeeQualifications.LoadColumns(typeof(EmployeeQualification));
                }
            }
        }

        /// <summary>
        /// Creates the employee's pair of lists on first use. Blank or whitespace text is skipped,
        /// so callers pass "" for the category they are not adding to.
        /// </summary>
        private void Warn(Guid empid, string required, string optional)
        {
            if(!warnings.ContainsKey(empid))
                warnings[empid] = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());
            if(!string.IsNullOrWhiteSpace(required))
                warnings[empid].Item1.Add(required);
            if(!string.IsNullOrWhiteSpace(optional))
                warnings[empid].Item2.Add(optional);
        }
        
        /// <summary>
        /// Resetting the caches and warnings before the base load makes the icon column recompute
        /// from fresh data for the new rows.
        /// </summary>
        protected override void Reload(Filters<JobEmployee> criteria, Columns<JobEmployee> columns, ref SortOrder<JobEmployee> sort, 
                CancellationToken token,
                Action<CoreTable, Exception?> action)
        {
            EmployeeQualifications = null;
            JobQualifications = null;
            
            warnings.Clear();
            // Adds the master filter plus a date window. An employee is kept when StartDate is
            // DateTime.MinValue or on or before today, and FinishDate is DateTime.MinValue or on
            // or after today. For example, someone who finished yesterday is left out, while
            // someone with no finish date stays.
            criteria.Add(MasterDetailFilter
                .And(FilterBuilder.IsLessThanOrEqualTo<JobEmployee>(FilterBuilder.IsEqualTo<JobEmployee, DateTime>(x=>x.Employee.StartDate, DateTime.MinValue).Or(x=>x.Employee.StartDate), DateTime.Today))
                .And(FilterBuilder.IsGreaterThanOrEqualTo<JobEmployee>(FilterBuilder.IsEqualTo<JobEmployee, DateTime>(x=>x.Employee.FinishDate, DateTime.MinValue).Or(x=>x.Employee.FinishDate), DateTime.Today))
            );
            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// New rows need a master job with a non-empty ID to link to.
        /// </summary>
        protected override bool CanCreateItems()
        {
            return base.CanCreateItems() && (Master?.ID ?? Guid.Empty) != Guid.Empty;
        }

        /// <summary>
        /// Adds rows through a multi-select employee picker instead of the item editor.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // Employee IDs already in the grid are excluded from the picker, so an employee is not
            // linked twice from here.
            var selected = ExtractValues(x => x.Employee.ID, Selection.All).ToArray();
            var dialog = new MultiSelectDialog<Employee>(
                FilterBuilder.NotInList<Employee, Guid>(x => x.ID, selected), 
                Columns.None<Employee>().Add(x => x.ID));
            if (dialog.ShowDialog() == true)
            {
                List<JobEmployee> employees = new List<JobEmployee>();
                foreach (var row in dialog.Data().Rows)
                {
                    JobEmployee emp = new JobEmployee();
                    // Each new row is linked to the master job, or to an empty ID when there is
                    // none.
                    emp.Job.ID = Master?.ID ?? Guid.Empty;
                    emp.Job.Synchronise(Master ?? new Job());
                    emp.Employee.ID = row.Get<Employee, Guid>(x => x.ID);
                    employees.Add(emp);
                }

                using (new WaitCursor()) 
                {
                    // All chosen links are saved in one call with an audit note, and then the grid
                    // is refreshed.
                    new Client<JobEmployee>().Save(employees, "Added By Job Employee Screen");
                    Refresh(false);
                }
            }
        }
    }
}
