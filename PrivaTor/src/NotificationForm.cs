/*
 * A dialog that sends a notification, with a title and text, to each checked employee, optionally
 * tied to a job. On load it starts three independent queries for employees, employee-team links
 * and jobs. Each callback stores its table and refills its list on the UI thread through
 * Dispatcher, so the queries can finish in any order. Picking a team narrows the employee list to
 * that team's members, and Recipient and JobID preselect an employee and a job once their lists
 * are filled. CheckOK enables OK only with at least one checked employee and non-blank text; OK
 * saves one Notification per checked employee and closes with DialogResult true.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.WPF;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public partial class NotificationForm : ThemableWindow
    {
        /// <summary>
        /// Raw query results stay null until their query returns; ReloadEmployees filters Employees
        /// against Teams.
        /// </summary>
        private CoreTable Employees;
        private CoreTable Jobs;
        private CoreTable Teams;

        public NotificationForm()
        {
            InitializeComponent();
            ContentEdit.SetColor(System.Windows.Media.Colors.LightYellow);
        }

        public string Subject { get => TitleEdit.Text; set => TitleEdit.Text = value; }
        public string Description { get => ContentEdit.Text; set => ContentEdit.Text = value; }
        /// <summary>
        /// Recipient and JobID name the employee and job to preselect, and are read when the
        /// employee and job lists are filled.
        /// </summary>
        public Guid Recipient { get; set; }
        public Guid JobID { get; set; }

        public void OnLoaded(object sender, RoutedEventArgs e)
        {
            new Client<Employee>().Query(LookupFactory.DefineFilter<Employee>(),
                                        LookupFactory.DefineColumns<Employee>(),
                                        LookupFactory.DefineSort<Employee>(),
                                        CoreRange.All, (table, exception) =>
                                        {
                                            // A null table means the query failed, so the error is
                                            // shown on the UI thread and the field stays null.
                                            if (table == null)
                                            {
                                                Dispatcher.Invoke(() => MessageBox.Show(exception?.Message ?? ""));
                                                return;
                                            }
                                            Employees = table;
                                            // Guid.Empty as the team ID means no team filter, so
                                            // every employee is listed.
                                            Dispatcher.Invoke(() => ReloadEmployees(Guid.Empty));
                                        });            
            
            // Each row links one employee to one team, so a team with several members appears in
            // several rows.
            new Client<EmployeeTeam>().Query(null, null, new SortOrder<EmployeeTeam>(x => x.Team.Name), CoreRange.All, (table, exception) =>
            {
                if (table == null)
                {
                    Dispatcher.Invoke(() => MessageBox.Show(exception?.Message ?? ""));
                    return;
                }
                Teams = table;
                Dispatcher.Invoke(() => ReloadTeams());
            });
            
            new Client<Job>().Query(LookupFactory.DefineFilter<Job>(),
                                         LookupFactory.DefineColumns<Job>(),
                                         LookupFactory.DefineSort<Job>(),
                                         CoreRange.All, (table, exception) =>
                                         {
                                             if (table == null)
                                             {
                                                 Dispatcher.Invoke(() => MessageBox.Show(exception?.Message ?? ""));
                                                 return;
                                             }
                                             Jobs = table;
                                             Dispatcher.Invoke(() => ReloadJobs());
                                         });
        }

        private void ReloadTeams()
        {
            // This local dictionary shadows the Teams field, which is reached as this.Teams. The
            // Guid.Empty entry with blank text lets the user clear the team filter.
            Dictionary<Guid, string> Teams = new()
            {
                { Guid.Empty, "" } 
            };

            foreach (var team in this.Teams.Rows)
            {
                // The indexer is used instead of Add, so repeated rows for the same team collapse
                // into one entry. For example, team T with members A and B gives two rows but one
                // entry.
                Teams[team.Get<EmployeeTeam, Guid>(x => x.Team.ID)] =
                    team.Get<EmployeeTeam, string>(x => x.Team.Name);
            }
            
            TeamCombo.ItemsSource = null;
            TeamCombo.ItemsSource = Teams;
        }
        
        private void ReloadEmployees(Guid teamid)
        {
            // Called from the employee callback and from team selection; it returns quietly if
            // employees have not loaded yet.
            if (this.Employees == null)
                return;
            Dictionary<Guid, string> Employees = new();
            foreach (var row in this.Employees.Rows)
            {
                // An employee is kept when teams have not loaded, when no team is chosen, or when
                // some link row has both the chosen team and this employee's ID. For example, with
                // team T chosen and rows (T, A) and (U, B), only A is kept.
                if (this.Teams == null || teamid == Guid.Empty ||
                    this.Teams.Rows.Any(r =>
                    {
                        var teamID = r.Get<EmployeeTeam, Guid>(x => x.Team.ID);
                        if (teamID.Equals(teamid))
                        {
                            var employeeID = r.Get<EmployeeTeam, Guid>(x => x.Employee.ID);
                            return employeeID.Equals(row.Get<Employee, Guid>(x => x.ID));
                        }
                        return false;
                    }))
                {
                    Employees[row.Get<Employee, Guid>(x => x.ID)] = row.Get<Employee, string>(x => x.Name);
                }
            }
            
            EmployeeChecks.ItemsSource = null;
            EmployeeChecks.ItemsSource = Employees;

            // The employee given in Recipient is checked only if it is in the filtered list, and
            // the recipient text is refreshed.
            if (Recipient != Guid.Empty)
            {
                foreach (KeyValuePair<Guid, string> keyed in EmployeeChecks.Items)
                {
                    if (keyed.Key == Recipient)
                    {
                        EmployeeChecks.SelectedItem = keyed;
                        EmployeeChecks.SelectedItems.Add(keyed);
                        ReloadNames();
                        break;
                    }
                }
            }
        }

        private void ReloadJobs()
        {
            // The Guid.Empty entry lets the user pick no job; with JobID at its default of
            // Guid.Empty, it becomes the initial selection.
            Dictionary<Guid, string> Jobs = new() { { Guid.Empty, "(No Job Selected)" } };

            foreach (var row in this.Jobs.Rows)
            {
                // The display text is the job number and name separated by a colon, e.g. "J100:
                // Roof".
                Jobs[row.Get<Job, Guid>(x => x.ID)] = $"{row.Get<Job, string>(x => x.JobNumber)}: {row.Get<Job, string>(x => x.Name)}";
            }
            
            JobDetails.ItemsSource = null;
            JobDetails.ItemsSource = Jobs;

            foreach (KeyValuePair<Guid, string> keyed in JobDetails.Items)
            {
                // If no entry matches JobID, the selection is left unset.
                if (keyed.Key == this.JobID)
                {
                    JobDetails.SelectedItem = keyed;
                    break;
                }
            }
        }

        private void CheckOKButton(object sender, SelectionChangedEventArgs e)
        {
            CheckOK(sender);
            ReloadNames();
        }

        private void CheckOK(object sender)
        {
            OK.IsEnabled = EmployeeChecks.SelectedItems.Count > 0 && 
                !string.IsNullOrWhiteSpace(TitleEdit.Text) && 
                !string.IsNullOrWhiteSpace(ContentEdit.Text);
        }

        private void EmployeeChecks_ItemChecked(object sender, Syncfusion.Windows.Tools.Controls.ItemCheckedEventArgs e)
        {
            // This is the same condition as CheckOK, repeated inline.
            OK.IsEnabled = EmployeeChecks.SelectedItems.Count > 0 && !string.IsNullOrWhiteSpace(TitleEdit.Text) && !string.IsNullOrWhiteSpace(ContentEdit.Text);
            ReloadNames();
        }

        private void ReloadNames()
        {
            var names = new List<string>();
            foreach (KeyValuePair<Guid, string> keyed in EmployeeChecks.SelectedItems)
            {
                names.Add(keyed.Value);
            }
            // Checked names are joined with "; ", so checking Ann and Bob shows "Ann; Bob".
            this.Recipients.Text = string.Join("; ", names);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            using (new WaitCursor(null))
            {
                // The sender is the employee whose User matches the logged-in user's guid; if
                // there is none, Sender.ID stays Guid.Empty.
                var current = new Client<Employee>().Load(Filter<Employee>.Where(x => x.User.ID).IsEqualTo(ClientFactory.UserGuid)).FirstOrDefault();

                var list = new List<Notification>();
                foreach (KeyValuePair<Guid, string> keyed in EmployeeChecks.SelectedItems)
                {
                    var notification = new Notification
                    {
                        Title = TitleEdit.Text,
                        Description = ContentEdit.Text
                    };
                    notification.Sender.ID = current?.ID ?? Guid.Empty;
                    notification.Employee.ID = keyed.Key;

                    // Choosing "(No Job Selected)" still sets Job.ID, to Guid.Empty; the job is
                    // skipped only when nothing is selected.
                    if (JobDetails.SelectedItem != null)
                    {
                        var kvp = (KeyValuePair<Guid, string>)JobDetails.SelectedItem;
                        notification.Job.ID = kvp.Key;
                    }

                    list.Add(notification);
                }

                // All notifications are saved together after the loop, inside the wait cursor
                // along with the sender lookup.
                new Client<Notification>().Save(list, "Sent Notification");
            }
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TeamCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing the blank entry passes Guid.Empty, which lists every employee again.
            var sel = (KeyValuePair<Guid, string>)TeamCombo.SelectedItem;
            ReloadEmployees(sel.Key);
        }

        private void SelectAll_Checked(object sender, RoutedEventArgs e)
        {
            // The selection is cleared and every listed item is re-added, so only employees
            // currently shown by the team filter end up checked.
            EmployeeChecks.SelectedItems.Clear();
            foreach (object item in EmployeeChecks.Items)
            {
                EmployeeChecks.SelectedItems.Add(item);
            }
        }

        private void SelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            EmployeeChecks.SelectedItems.Clear();
        }

        private void TitleEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Re-evaluates whether OK is enabled when an editor loses focus.
        /// </summary>
        private void LostFocus(object sender, RoutedEventArgs e)
        {
            this.CheckOK(sender);
        }
    }
}
