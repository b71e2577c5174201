/*
 * Two WPF grids. TimeSheetStandardLeaveGrid lists unprocessed standard leave that overlaps a
 * From–To range and lets the user tick rows into SelectedIDs. Its Process method turns each ticked
 * leave into leave timesheets for every employee employed in that range, then stamps the leave as
 * processed. UserGrid lists users, hiding disabled ones until ShowAll is toggled, and switches
 * email editor fields on or off by EmailType. It also manages the two-factor editors, emails an
 * encrypted mobile configuration link, and after saving offers to create an employee for users
 * that have none. From and To must be set before reloading or processing, because both the grid
 * filter and the employee filter read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;
using Button = System.Windows.Controls.Button;

namespace PrivaTor
{
    public class TimeSheetStandardLeaveGrid : DynamicDataGrid<StandardLeave>, ISpecificGrid
    {
        /// <summary>
        /// One image serves both the header and every ticked row.
        /// </summary>
        ImageSource tick = Lucide.check_circle;
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        /// <summary>
        /// Holds ticked leave IDs across reloads, so an ID can stay here after its row is gone;
        /// Process only acts on loaded rows whose ID is in this set.
        /// </summary>
        public HashSet<Guid> SelectedIDs = new();

        public TimeSheetStandardLeaveGrid()
        {
            ColumnsTag = "TimeSheetStandardLeave";
            ActionColumns.Add(new DynamicImageColumn(SelectedImage, SelectedAction));
            // These are the fields Process reads from each row through ToObject, so they stay in
            // the column list even though they are hidden.
            HiddenColumns.Add(x => x.LeaveType.ID);
            HiddenColumns.Add(x => x.From);
            HiddenColumns.Add(x => x.FromTime);
            HiddenColumns.Add(x => x.To);
            HiddenColumns.Add(x => x.ToTime);
            HiddenColumns.Add(x => x.Name);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Clearing after the base call drops the base defaults, so column selection is the
            // only option left on.
            options.Clear();
            options.SelectColumns = true;
        }

        public override DynamicGridColumns GenerateColumns()
        {
            var result = new DynamicGridColumns<StandardLeave>();
            result.Add(x => x.Name, 0, "Name", "", Alignment.MiddleLeft);
            result.Add(x => x.LeaveType.Description, 200, "Type", "", Alignment.MiddleCenter);
            result.Add(x => x.From, 80, "", "dd MMM yy", Alignment.MiddleCenter);
            result.Add(x => x.To, 80, "", "dd MMM yy", Alignment.MiddleCenter);
            return result;
        }

        /// <summary>
        /// A null row means the header was clicked, and then each row is toggled on its own, which
        /// inverts the selection rather than selecting all: with A ticked and B not, a header click
        /// leaves B ticked and A not. ToggleRow redraws every row it changes.
        /// </summary>
        bool SelectedAction(CoreRow arg)
        {
            if (arg == null)
            {
                foreach (var row in Data.Rows)
                {
                    ToggleRow(row);
                }
            }
            else
            {
                ToggleRow(arg);
            }

            return false;
        }

        void ToggleRow(CoreRow row)
        {
            var id = row.Get<StandardLeave, Guid>(x => x.ID);
            // HashSet.Add returns false when the ID is already present, so one call either adds it
            // or sends control to the removal below.
            if (!SelectedIDs.Add(id))
            {
                SelectedIDs.Remove(id);
            }
            InvalidateRow(row);
        }

        ImageSource SelectedImage(CoreRow arg)
        {

            // The header cell (null row) always shows the tick; a data row shows it only while its
            // ID is in SelectedIDs.
            if (arg != null)
            {
                var id = arg.Get<StandardLeave, Guid>(x => x.ID);
                if (SelectedIDs.Contains(id))
                {
                    return tick;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return tick;
            }
        }

        protected override void Reload(Filters<StandardLeave> criteria, Columns<StandardLeave> columns, ref SortOrder<StandardLeave> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Overlap test: a leave is kept when it starts on or before To and ends on or after
            // From. For a range of 1–7 Mar, a leave from 28 Feb to 2 Mar is kept. Processed equal
            // to MinValue marks leave not yet processed, and Process sets it to now, so processed
            // leave drops out on the next reload.
            criteria.Add(Filter<StandardLeave>.Where(x => x.From).IsLessThanOrEqualTo(To).And(x => x.To).IsGreaterThanOrEqualTo(From).And(x => x.Processed).IsEqualTo(DateTime.MinValue));
            base.Reload(criteria, columns, ref sort, token, action);
        }

        public void Process(IProgress<string> progress)
        {
            // With nothing ticked, no queries run and no progress is reported.
            if (SelectedIDs.Count == 0)
            {
                return;
            }

            progress.Report("Loading Standard Leaves");
            Filter<Employee> employeeFilters = new Filter<Employee>().All();
            // Keeps employees whose employment overlaps the range; a MinValue start or finish date
            // counts as open-ended.
            employeeFilters.Ands.Add(Filter<Employee>.Where(x => x.StartDate).IsEqualTo(DateTime.MinValue).Or(x => x.StartDate).IsLessThanOrEqualTo(To));
            employeeFilters.Ands.Add(Filter<Employee>.Where(x => x.FinishDate).IsEqualTo(DateTime.MinValue).Or(x => x.FinishDate).IsGreaterThanOrEqualTo(From));
            var Employees = new Client<Employee>().Query(employeeFilters, Columns.None<Employee>().Add(x => x.ID).Add(x => x.Name).Add(x => x.RosterStart).Add(x => x.StartDate).Add(x => x.FinishDate)).ToArray<Employee>();
            // Roster items are sorted by Day and grouped by employee ID. Employees with no roster
            // items have no key, so GetValueOrDefault below passes a null roster to
            // CreateLeaveTimesheets.
            var rosterItems = Client.Query<EmployeeRosterItem>(
                    Filter<EmployeeRosterItem>.Where(x => x.Employee.ID).InList(Employees.ToArray(x => x.ID)),
                    null, new SortOrder<EmployeeRosterItem>(x => x.Day)
                    ).ToObjects<EmployeeRosterItem>().GroupBy(x => x.Employee.ID)
                    .ToDictionary(x => x.Key, x => x.ToArray());

            int Iteration = 0;
            var saveStandardLeave = new List<StandardLeave>();
            foreach (var row in Data.Rows)
            {
                var id = row.Get<StandardLeave, Guid>(x => x.ID);
                if (SelectedIDs.Contains(id))
                {
                    var leave = row.ToObject<StandardLeave>();
                    foreach (var employee in Employees)
                    {
                        var roster = rosterItems.GetValueOrDefault(employee.ID);
                        // Percent is Iteration × 100 / (ticked count × employee count): with 2
                        // ticked leaves, 5 employees and Iteration 3 this gives 30.00%.
                        progress.Report($"Processing Standard Leave {Iteration * 100.0 / ((double)SelectedIDs.Count * Employees.Length):F2}%");
                        // One save per leave per employee; the callback stamps each generated
                        // timesheet with the leave name as Notes and links it back to the leave.
                        Client.Save(RosterUtils.CreateLeaveTimesheets(employee, roster, leave.From, leave.FromTime, leave.To, leave.ToTime, leave.LeaveType.ID, timesheet =>
                        {
                            timesheet.Notes = leave.Name;
                            timesheet.StandardLeave.ID = leave.ID;
                        }), "Updated from TimeSheet leave Processor");
                        Iteration++;
                    }

                    // The leave is stamped only after all employees have been handled, and the
                    // stamped leaves are saved together at the end. If a save throws partway,
                    // timesheets already saved stay, but no leave is marked processed.
                    leave.Processed = DateTime.Now;
                    saveStandardLeave.Add(leave);
                }
            }

            if (saveStandardLeave.Count != 0)
            {
                progress.Report("Saving Standard Leaves");
                Client.Save(saveStandardLeave, "Updated from TimeSheet leave Processor");
            }
        }
    }


    /// <summary>
    /// Users grid with row filtering, multi-select and record count, plus the email, two-factor and
    /// mobile-link editor behaviour.
    /// </summary>
    internal class UserGrid : DynamicDataGrid<User>
    {
        /// <summary>
        /// False by default, so Reload hides disabled users.
        /// </summary>
        private bool ShowAll;

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.FilterRows = true;
            options.MultiSelect = true;
            options.SelectColumns = true;
        }

        /// <summary>
        /// Form model that SendEmail edits; EditorSequence sets the field order and ExpiryTime is
        /// in minutes.
        /// </summary>
        class MobileLinkData : BaseObject
        {
            [TextBoxEditor]
            [EditorSequence(1)]
            public string ServerURLS { get; set; } = "";

            [TextBoxEditor]
            [EditorSequence(2)]
            public string From { get; set; } = "";

            [TextBoxEditor]
            [EditorSequence(3)]
            public string To { get; set; } = "";

            [Comment("Link expiry time (mins)")]
            [EditorSequence(4)]
            public int ExpiryTime { get; set; } = 10;
        }

        /// <summary>
        /// A null row does nothing. The form is prefilled from the database URLs, the current
        /// user's address and the row's email. The link is only built when EditObject returns true,
        /// and the method returns false in every case.
        /// </summary>
        private bool SendEmail(CoreRow row)
        {
            if (row == null)
            {
                return false;
            }

            var obj = row.ToObject<User>();

            MobileLinkData data = new MobileLinkData
            {
                ServerURLS = string.Join(';', App.DatabaseSettings.URLs),
                From = EmailUtils.GetAddressFromUserOrNull() ?? "",
                To = obj.EmailAddress,
                ExpiryTime = 10
            };

            if (DynamicGridUtils.EditObject(data, null, false, grid =>
            {
                grid.OnLoadEditorButtons += (item, buttons) =>
                {
                    buttons.Add("Scan for URL", null, null, (s, o) =>
                    {
                        Progress.Show("Looking for available Servers...");
                        var result = DataBaseConfiguration.AutoDiscoverServer();
                        Progress.Close();
                        if (result != null && result.Protocol == SerializerProtocol.Rpc)
                        {
                            // The scan writes into the same data object the form is editing, and
                            // replaces the URLs only when an RPC server is found.
                            data.ServerURLS = string.Join(';', result.URLs);
                            MessageWindow.ShowMessage("Server found.", "Success");
                        }
                        else
                        {
                            MessageWindow.ShowMessage("No RPC server found.", "Not found");
                        }
                    });
                };
            }))
            {
                CreateLink(obj, data);
            }

            return false;
        }

        private static readonly string IOSLink = "prsmobile://open/";
        private static readonly string AndroidLink = "http://www.mobilelinks.example/open/";

        private static void CreateLink(User user, MobileLinkData data)
        {

            var urls = CreateURLs(data.ServerURLS.Split(';'));
            // Plain payload, comma separated: the URL list closed by its end marker, then user ID,
            // password and the expiry time (now plus ExpiryTime minutes). The encrypted result is
            // appended to both links in the body.
            var rawData = $"{urls},{user.UserID},{user.Password},{DateTime.Now.AddMinutes(data.ExpiryTime)}";
            var encData = Encryption.Encrypt(rawData, "LINK_ENCRYPTION_KEY_PLACEHOLDER", true);

            var body = $"Please ensure PRS Mobile is closed, then choose a link below:\n\n" +
                       $"For Apple devices, click this link: {IOSLink}{encData}\n\n" +
                       $"For Android devices (Samsung, Google, Xiaomi, Oppo, Vivo, Huawei, Motorola etc), click this link: {AndroidLink}{encData}\n\n" +
                       $"Please restart the app after loading from the link.\n\n" +
                       $"These links will expire after {data.ExpiryTime} minutes.";

            // The message is addressed from and to the values left in the form, which the user may
            // have changed from the prefilled ones.
            var message = EmailUtils.CreateMessage(data.From, "PRS Mobile Configuration Links", body, data.To, false);
            EmailUtils.OpenEmail(message);
        }

        /// <summary>
        /// Each URL gets a trailing comma and the end marker follows, so ["a","b"] becomes
        /// "a,b,ENDURLS". An empty ServerURLS splits to one empty entry, giving ",ENDURLS".
        /// </summary>
        private static string CreateURLs(string[] urls)
        {
            return string.Join("", urls.Select(x => x + ",")) + "ENDURLS";
        }

        ImageSource EmailImage(CoreRow arg)
        {
            return PRS.Shared.Lucide.mail_open;
        }

        /// <summary>
        /// The three field groups do not overlap; AllEmailFields is their union and is used when
        /// the email type is None.
        /// </summary>
        private static readonly string[] ImapOnlyFields =
        {
            nameof(User.SMTPHost),
            nameof(User.SMPTPort),
            nameof(User.SMTPUserName),
            nameof(User.SMTPPassword),
            nameof(User.UseSSL),
        };

        private static readonly string[] ExchangeOnlyFields =
        {
            nameof(User.EmailDomain),
        };

        private static readonly string[] CommonEmailFields =
        {
            nameof(User.EmailHost),
            nameof(User.EmailPort),
            nameof(User.EmailAddress),
            nameof(User.EmailUserID),
            nameof(User.EmailPassword),
        };

        private static readonly string[] AllEmailFields = CommonEmailFields
            .Concat(ImapOnlyFields)
            .Concat(ExchangeOnlyFields)
            .ToArray();

        /// <summary>
        /// Sets the initial state of one editor. None disables every email field. Otherwise
        /// IMAP-only fields are on only for IMAP, Exchange-only fields only for Exchange, and
        /// common fields are always on. Columns outside the groups are left as they are.
        /// </summary>
        private static void ApplyEmailTypeToEditor(EmailType emailType, string columnName, BaseEditor editor)
        {

            // no email
            if (emailType == EmailType.None)
            {
                if (AllEmailFields.Contains(columnName))
                {
                    editor.Editable = Editable.Disabled;
                }

                return;
            }

            // imap only
            if (ImapOnlyFields.Contains(columnName))
            {
                editor.Editable = emailType == EmailType.IMAP ? Editable.Enabled : Editable.Disabled;
                return;
            }

            // ews only
            if (ExchangeOnlyFields.Contains(columnName))
            {
                editor.Editable = emailType == EmailType.Exchange ? Editable.Enabled : Editable.Disabled;
                return;
            }

            // ews or imap
            if (CommonEmailFields.Contains(columnName))
            {
                editor.Editable = Editable.Enabled;
            }
        }

        /// <summary>
        /// Applies the same rules as ApplyEmailTypeToEditor to an open form when EmailType changes;
        /// any field whose editor is not found is skipped.
        /// </summary>
        private static void ApplyEmailTypeToForm(IDynamicEditorForm editorForm, EmailType emailType)
        {
            if (emailType == EmailType.None)
            {
                // no email
                foreach (var name in AllEmailFields)
                {
                    var editor = editorForm.FindEditor(name);
                    editor?.SetEnabled(false);
                }
            }
            else
            {
                // ews or imap
                foreach (var name in CommonEmailFields)
                {
                    var editor = editorForm.FindEditor(name);
                    editor?.SetEnabled(true);
                }

                // imap only
                foreach (var name in ImapOnlyFields)
                {
                    var editor = editorForm.FindEditor(name);
                    editor?.SetEnabled(emailType == EmailType.IMAP);
                }

                // exchange only
                foreach (var name in ExchangeOnlyFields)
                {
                    var editor = editorForm.FindEditor(name);
                    editor?.SetEnabled(emailType == EmailType.Exchange);
                }
            }
        }

        /// <summary>
        /// The recipient editor is enabled unless Google Authenticator is chosen, and the first
        /// lookup button (the QR button added in UserGrid_OnCustomiseEditor) is enabled only when
        /// it is chosen. The returned dictionary is empty, so no other values change.
        /// </summary>
        Dictionary<string, object> UserGrid_OnEditorValueChanged(object sender, string name, object value)
        {

            var editorForm = (IDynamicEditorForm)sender;

            if (name == nameof(User.TwoFactorAuthenticationType))
            {
                var recipientName = nameof(User.Recipient2FA);

                var recipientEditor = editorForm.FindEditor(recipientName);
                var authEditor = editorForm.FindEditor(name) as LookupEditorControl;

                var isGoogle = (TwoFactorAuthenticationType)value == TwoFactorAuthenticationType.GoogleAuthenticator;

                recipientEditor.SetEnabled(!isGoogle);
                (authEditor.EditorDefinition as EnumLookupEditor).Buttons[0].SetEnabled(isGoogle);
            }
            else if (name == nameof(User.EmailType))
            {
                ApplyEmailTypeToForm(editorForm, (EmailType)value);
            }

            return new Dictionary<string, object>();
        }

        void UserGrid_OnCustomiseEditor(IDynamicEditorForm sender, User[] items, DynamicGridColumn column, BaseEditor editor)
        {

            // Only the first item drives the email rules; with no items the type falls back to
            // None, email fields are disabled, and the two-factor setup below is skipped.
            var user = items?.FirstOrDefault();

            var emailType = user?.EmailType ?? EmailType.None;

            ApplyEmailTypeToEditor(emailType, column.ColumnName, editor);

            if (user == null)
            {
                return;
            }

            if (column.ColumnName == nameof(User.TwoFactorAuthenticationType) && editor is EnumLookupEditor lookupEditor)
            {
                // The button's first state comes from the saved value;
                // UserGrid_OnEditorValueChanged updates it as the user changes the type.
                var authButton = new EditorButton(user, "View QR Code", 100, ViewQRCode_Click, false);
                authButton.SetEnabled(user.TwoFactorAuthenticationType == TwoFactorAuthenticationType.GoogleAuthenticator);

                lookupEditor.Buttons = new EditorButton[1] { authButton };
            }
            else if (column.ColumnName == nameof(User.Recipient2FA))
            {
                // Google Authenticator needs no recipient, so the field is locked for that type.
                editor.Editable = user.TwoFactorAuthenticationType == TwoFactorAuthenticationType.GoogleAuthenticator ? Editable.Disabled : Editable.Enabled;
            }


        }

        private void ViewQRCode_Click(object editor, object item)
        {
            if (item is User user)
            {
                // The QR window opens only for Google Authenticator users; other types ignore the
                // click.
                if (user.TwoFactorAuthenticationType == TwoFactorAuthenticationType.GoogleAuthenticator)
                {
                    var window = new Panels.Users.QR2FAWindow(user);
                    window.ShowDialog();
                }
            }
        }

        private bool ToggleDisabledUsers(Button btn, CoreRow[] rows)
        {
            // Flips the filter and relabels the button; Reload reads ShowAll to decide whether
            // disabled users are filtered out.
            ShowAll = !ShowAll;

            UpdateButton(btn, Lucide.user, ShowAll ? "Hide Finished" : "Show All", null);


            return true;
        }

        protected override void Reload(Filters<User> criteria, Columns<User> columns,
            ref SortOrder<User> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            if (!ShowAll)
            {
                criteria.Add(Filter<User>.Where(x => x.Disabled).IsEqualTo(false));
            }

            // Any sort chosen in the grid is replaced, so users always come back ordered by
            // UserID.
            sort = new SortOrder<User>(x => x.UserID);

            base.Reload(criteria, columns, ref sort, token, action);
        }

        public override void SaveItem(User item)
        {
            base.SaveItem(item);

            // Security is reset only when the saved user is the one currently logged in.
            if (item.ID == ClientFactory.UserGuid)
            {
                Security.Reset();
            }
        }

        private void AfterSave(IDynamicEditorForm editor, BaseObject[] items)
        {
            var Users = items.Cast<User>().ToArray();
            var userIDs = Users.Select(x => x.ID).ToArray();
            // One query returns the user IDs already linked to an employee, so each saved user is
            // checked against it without a query per user.
            var employeeUserIDs = new Client<Employee>().Query(
                    Filter<Employee>.Where(x => x.User.ID).InList(userIDs),
                    Columns.None<Employee>().Add(x => x.User.ID)).Rows
                .Select(r => r.Get<Employee, Guid>(c => c.User.ID)).ToArray();

            foreach (var user in Users)
            {
                var employeeExists = employeeUserIDs.Contains(user.ID);

                if (employeeExists)
                {
                    continue;
                }

                if (MessageBox.Show($"{user.UserID} is not associated with an employee. Do you wish to create one?",
                        "Create new Employee?",
                        MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    continue;
                }

                // The new employee takes the user's description as its name and the user's email
                // only when it is not blank. It is opened in an employee editor rather than saved,
                // so the user can finish or cancel each one in turn.
                var employee = new Employee
                {
                    Name = user.Description,
                };

                if (!string.IsNullOrWhiteSpace(user.EmailAddress))
                {
                    employee.Email = user.EmailAddress;
                }

                employee.User.ID = user.ID;

                employee.User.Synchronise(user);

                var grid = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), typeof(Employee));
                grid.EditItems(new object[] { employee });
            }


        }
    }
}
