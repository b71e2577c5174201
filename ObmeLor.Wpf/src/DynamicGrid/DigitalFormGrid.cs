/*
 * Shows digital form records in a grid and adds toolbar actions to show inactive forms, edit form
 * groups, duplicate a form, and import or export forms. Reload hides inactive forms unless the
 * Show All toggle is on. Duplicating and importing follow the same order: the new form is edited
 * or saved first, then its layouts, variables, report templates and document links are pointed at
 * it and saved. Report templates are tied to a form by a Section string holding the form's ID, not
 * by a reference. BeforeLoad caches the edited form's variables in _variables, and the expression
 * editors read that cache when they build their lists of variable names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{
    public class DigitalFormGrid : DynamicDataGrid<DigitalForm>
    {
        /// <summary>
        /// Starts false, so Reload adds an Active filter by default; ShowAllClick flips it.
        /// </summary>
        bool _showall;
        /// <summary>
        /// Set in Init. SelectItems enables it only when exactly one row is selected, and it is
        /// collapsed for users without edit rights on DigitalForm.
        /// </summary>
        Button CopyForm;
        
        /// <summary>
        /// These three columns are matched against editor column names in
        /// DigitalFormGrid_OnCustomiseEditor to decide which editors get special handling.
        /// </summary>
        private readonly Column<DigitalForm> AppliesToColumn = new(x => x.AppliesTo);
        private readonly Column<DigitalForm> DescriptionExpressionColumn = new(x => x.DescriptionExpression);
        private readonly Column<DigitalForm> ExportExpressionColumn = new(x => x.ExportExpression);
        /// <summary>
        /// Filled by BeforeLoad from the first edited form. It is null until BeforeLoad first runs,
        /// which is why the variable-name callback falls back to an empty list.
        /// </summary>
        private List<DigitalFormVariable> _variables;
        /// <summary>
        /// Two filter entries, spreadsheets and .prs-form files. DoImport picks its import path
        /// from the chosen file's extension, not from the filter index.
        /// </summary>
        private const string ExportFileFilter = "Excel Files (*.xls, *xlsx)|*.xls;*.xlsx|Digital Forms (*.prs-form)|*.prs-form";
        protected override void Init()
        {
            base.Init();

            AddButton("Show All", null, ShowAllClick, DynamicGridButtonPosition.Left);
            
            // The Groups button is only added for users who may view DigitalFormGroup records.
            if (Security.CanView<DigitalFormGroup>())
            {
                AddButton("Groups", null, EditGroupsClick, DynamicGridButtonPosition.Left);
            }

            CopyForm = AddButton("Duplicate", Lucide.copy, CopyForm_Click, DynamicGridButtonPosition.Left);
            // The button starts disabled because nothing is selected yet; SelectItems turns it on.
            CopyForm.IsEnabled = false;
            if (!Security.CanEdit<DigitalForm>())
            {
                CopyForm.Visibility = Visibility.Collapsed;
            }

            OnCustomiseEditor += DigitalFormGrid_OnCustomiseEditor;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Turns on the grid's import, export, row filtering and column choosing; DoImport and
            // DoExport below supply the import and export behaviour.
            options.ImportData = true;
            options.ExportData = true;
            options.FilterRows = true;
            options.SelectColumns = true;
        }

        protected override void SelectItems(CoreRow[] rows)
        {
            base.SelectItems(rows);
            // The property pattern is false for a null array and for any count other than one, so
            // the button is disabled in both cases.
            CopyForm.IsEnabled = rows is {Length: 1};
        }

        private bool CopyForm_Click(Button btn, CoreRow[] rows)
        {
            if (rows.Length != 1)
            {
                MessageWindow.ShowMessage("Please select one form to copy.", "Invalid selection.");
                return false;
            }

            var form = rows[0].ToObject<DigitalForm>();

            // The row may not hold every field, so EnsureColumns loads the fields copied into the
            // new form below, including the group's ID.
            Client.EnsureColumns(form, Columns.None<DigitalForm>()
                .Add(x => x.Description)
                .Add(x => x.AppliesTo)
                .Add(x => x.Secure)
                .Add(x => x.Final)
                .Add(x => x.Group.ID)
            );

            // Code is not copied, so the new form gets its code through the editor opened below.
            var newForm = new DigitalForm() {
                Description = form.Description,
                AppliesTo = form.AppliesTo,
                Secure = form.Secure,
                Final = form.Final,
                Group = { ID = form.Group.ID }
            };

            // Fetches all four child sets in one call. Report templates are matched on Section
            // equal to the form ID as a string, and document links are matched on Entity.ID.
            var results = Client.QueryMultiple(
                new KeyedQueryDef<DigitalFormLayout>(
                    FilterBuilder.IsEqualTo<DigitalFormLayout, Guid>(Filter<DigitalFormLayout>.Where(x => x.Form.ID), form.ID),
                    Columns.None<DigitalFormLayout>()
                        .Add(x => x.Description)
                        .Add(x => x.Type)
                        .Add(x => x.Layout)
                        .Add(x => x.Active)
                ),
                new KeyedQueryDef<DigitalFormVariable>(
                    FilterBuilder.IsEqualTo<DigitalFormVariable, Guid>(Filter<DigitalFormVariable>.Where(x => x.Form.ID), form.ID),
                    Columns.None<DigitalFormVariable>()
                        .Add(x => x.Code)
                        .Add(x => x.Description)
                        .Add(x => x.VariableType)
                        .Add(x => x.Group)
                        .Add(x => x.Parameters)
                        .Add(x => x.Required)
                        .Add(x => x.Secure)
                        .Add(x => x.Retain)
                        .Add(x => x.Hidden)
                        .Add(x => x.Sequence)
                ),
                new KeyedQueryDef<ReportTemplate>(
                    FilterBuilder.IsEqualTo<ReportTemplate, string>(Filter<ReportTemplate>.Where(x => x.Section), form.ID.ToString()),
                    Columns.None<ReportTemplate>()
                        .Add(x => x.Section)
                        .Add(x => x.Name)
                        .Add(x => x.Script)
                        .Add(x => x.Visible)
                        .Add(x => x.AllRecords)
                        .Add(x => x.DataModel)
                        .Add(x => x.PrinterName)
                        .Add(x => x.SelectedRecords)
                        .Add(x => x.RDL)
                        .Add(x => x.Section)
                    ),
                new KeyedQueryDef<DigitalFormDocument>(
                    FilterBuilder.IsEqualTo<DigitalFormDocument, Guid>(Filter<DigitalFormDocument>.Where(x => x.Entity.ID), form.ID),
                    Columns.None<DigitalFormDocument>()
                        .Add(x => x.Type)
                        .Add(x => x.Document.ID)
                        .Add(x => x.Superceded)
                        .Add(x => x.Thumbnail)
                        .Add(x => x.Notes)
                )
            );
            
            // The child lists are built before the editor opens, so they reflect the source form
            // as it was when Duplicate was pressed.
            var layouts = results.Get<DigitalFormLayout>().ToList();
            var variables = results.Get<DigitalFormVariable>().ToList();
            var reports = results.Get<ReportTemplate>().ToList();
            var documents = results.Get<DigitalFormDocument>().ToList();

            // If the editor returns false, nothing more is saved and the grid is not refreshed.
            // The steps below read newForm.ID, so they rely on the editor having saved the new
            // form.
            if (EditItems(new[] {newForm}) == false)
                return false;

            // Each fetched layout, variable and document link is re-pointed at the new form
            // through CopyFrom on its form reference.
            foreach (var layout in layouts)
            {
                layout.Form.CopyFrom(newForm);
            }

            foreach (var variable in variables)
            {
                variable.Form.CopyFrom(newForm);
            }

            foreach (var report in reports)
            {
                // Reports use the same Section convention as the query above, so the copies are
                // found under the new form's ID string.
                report.Section = newForm.ID.ToString();
            }

            foreach (var document in documents)
            {
                document.Entity.CopyFrom(newForm);
            }

            // The four saves run in parallel, and Task.WaitAll blocks the calling thread until all
            // of them finish. A failure in any task is raised as an AggregateException.
            Task.WaitAll(
                Task.Run(() => Client.Save(layouts, "Duplicated from form")),
                Task.Run(() => Client.Save(variables, "Duplicated from form")),
                Task.Run(() => Client.Save(reports, "Duplicated from form")),
                Task.Run(() => Client.Save(documents, "Duplicated from form"))
            );
            
            // Refresh makes the duplicated form appear in the grid.
            Refresh(false, true);
            return true;
        }

        /// <summary>
        /// Opens the group list as a modal dialog. It returns false, as CopyForm_Click does on its
        /// paths that save nothing, while ShowAllClick returns true after changing the filter.
        /// </summary>
        private bool EditGroupsClick(Button arg1, CoreRow[] arg2)
        {
            var wnd = new MasterList(typeof(DigitalFormGroup), null, null);
            wnd.ShowDialog();
            return false;
        }

        /// <summary>
        /// Returns the printer icon for any non-null row and null when there is no row.
        /// </summary>
        private ImageSource ReportImage(CoreRow arg)
        {
            if (arg == null)
                return null;

            return Lucide.printer;
        }

        private bool ShowAllClick(Button arg1, CoreRow[] arg2)
        {
            _showall = !_showall;
            // The label names the action the next click performs: "Hide Inactive" while all forms
            // are shown, "Show All" otherwise.
            UpdateButton(arg1, null, _showall ? "Hide Inactive" : "Show All", null);
            return true;
        }

        protected override void Reload(Filters<DigitalForm> criteria, Columns<DigitalForm> columns, ref SortOrder<DigitalForm> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Adds an Active equals true criterion before the base load runs. With the default
            // _showall of false, inactive forms are left out.
            if (_showall == false)
            {
                criteria.Add(FilterBuilder.IsEqualTo<DigitalForm, bool>(Filter<DigitalForm>.Where(x => x.Active), true));
            }

            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override void BeforeLoad(IDynamicEditorForm form, DigitalForm[] items)
        {
            // Only the first item is checked. A new form (empty ID) has no saved variables, so it
            // gets an empty list instead of a query. When several forms are edited, only the first
            // form's variables are cached.
            if (items[0].ID != Guid.Empty)
            {

                // Loads the variable fields that describe each variable's type and settings, such
                // as Code, VariableType and Parameters.
                var columns = Columns.None<DigitalFormVariable>()
                    .Add(x => x.Hidden)
                    .Add(x => x.Code)
                    .Add(x => x.VariableType)
                    .Add(x => x.Parameters)
                    .Add(x => x.Required)
                    .Add(x => x.Secure)
                    .Add(x => x.Retain);

                _variables = Client.Query<DigitalFormVariable>(
                    FilterBuilder.IsEqualTo(Filter<DigitalFormVariable>.Where(x => x.Form.ID), items[0].ID),
                    columns
                ).ToList<DigitalFormVariable>();
            }
            else
            {
                _variables = new List<DigitalFormVariable>();
            }

            // The base load runs after _variables is replaced, so the cache matches the form now
            // being edited.
            base.BeforeLoad(form, items);

        }

        private void DigitalFormGrid_OnCustomiseEditor(IDynamicEditorForm sender, DigitalForm[] items, DynamicGridColumn column, BaseEditor editor)
        {
            // AppliesTo is locked once any edited form has been saved: a new form (empty ID) gets
            // Editable.Yes and an existing one Editable.No. Combine merges this with the editor's
            // current setting.
            if (AppliesToColumn.IsEqualTo(column.ColumnName))
            {
                editor.Editable = editor.Editable.Combine(items?.Any(x => x.ID != Guid.Empty) == true ? Editable.No : Editable.Yes);
            } 
            else if (editor is ExpressionEditor expr)
            {
                // Only the description and export expression editors get the variable-name list.
                // Other expression editors are left unchanged.
                if (DescriptionExpressionColumn.IsEqualTo(column.ColumnName) || ExportExpressionColumn.IsEqualTo(column.ColumnName))
                {
                    // The callback runs each time the editor asks for names, so it reads whatever
                    // _variables holds at that moment, not when the handler was attached.
                    expr.OnGetVariables += () =>
                    {
                        List<string> names = new List<string>();

                        foreach (var variable in _variables ?? new List<DigitalFormVariable>())
                        {
                            // A single variable can yield several columns, and each one is listed
                            // under the "Data." prefix.
                            foreach (var column in variable.GetVariableColumns())
                            {
                                names.Add("Data." + column.ColumnName);
                            }
                        }
                        
                        // The value is null when the edited forms differ in AppliesTo, so mixed
                        // selections get no Form or entity names.
                        string appliesTo = items?.Select(x => x.AppliesTo).Distinct().Count() == 1 ? items.First().AppliesTo : null;

                        // Adds "Form." names from the form instance type for this AppliesTo,
                        // skipping properties whose names start with "Parent.". Nothing is added
                        // if no type is found.
                        if (!appliesTo.IsNullOrWhiteSpace())
                        {
                            Type formType = DFUtils.GetFormInstanceType(appliesTo);
                            if (formType != null)
                            {
                                foreach (var prop in DatabaseSchema.Properties(formType).Where(x => !x.Name.StartsWith("Parent.")))
                                {
                                    names.Add("Form." + prop.Name);
                                }
                            }
                        }

                        if (!appliesTo.IsNullOrWhiteSpace())
                        {
                            // Entity property names are prefixed with the last dotted segment of
                            // the entity name. For example, an entity name "A.B.C" produces names
                            // like "C.ID".
                            Type entityType = DFUtils.FormEntityType(appliesTo);
                            if (entityType != null)
                            {
                                foreach (var prop in DatabaseSchema.Properties(entityType))
                                {
                                    names.Add(CoreUtils.EntityName(entityType).Split('.').Last() + "." + prop.Name);
                                }
                            }
                        }
                        // Sorting uses the default string comparison, so the "Data.", "Form." and
                        // entity groups end up interleaved alphabetically.
                        names.Sort();
                        
                        return names;
                    };
                }
            }
        }

        /// <summary>
        /// Whatever the caller passes, PreloadPages is always forced to true.
        /// </summary>
        public override bool EditItems(DigitalForm[] items, Func<Type, CoreTable> PageDataHandler = null, bool PreloadPages = false)
        {
            return base.EditItems(items, PageDataHandler, true);
        }

        protected override void DoImport()
        {
            var dialog = new OpenFileDialog()
            {
                Filter = ExportFileFilter
            };

            if (dialog.ShowDialog() != true)
                return;

            // The extension test is case-insensitive through ToLower. Any extension other than
            // .xls or .xlsx is treated as a serialized form export.
            string extension = Path.GetExtension(dialog.FileName) ?? "";

            if (extension.ToLower().Equals(".xls") || extension.ToLower().Equals(".xlsx"))
            {
                string appliesto = "";
                string code = "";
                
                // The user picks the AppliesTo category. Cancelling or leaving it blank stops
                // before anything is saved.
                if (DictionaryComboEdit.Execute(new DigitalFormCategoryLookups().Lookups(), ref appliesto, "Applies To", "Select Form Type") == false)
                    return;
                
                if (string.IsNullOrWhiteSpace(appliesto))
                    return;
                
                // The whole spreadsheet import runs inside a modal progress window. code is
                // captured so the message shown afterwards can name the new form.
                WPF.Progress.ShowModal("Creating Form", (progress) =>
                {
                    // Builds a unique code from the upper-cased file name. For example, if "SAFETY
                    // CHECK" is taken, it tries "SAFETY CHECK (1)", then "SAFETY CHECK (2)", until
                    // the code is unused. The description is the title-cased file name, such as
                    // "Safety Check".
                    var codes = new Client<DigitalForm>().Query(null, Columns.None<DigitalForm>().Add(x => x.Code)).Rows.Select(r => r.Get<DigitalForm, string>(c => c.Code)).ToArray();
                    int iCode = 1;
                    code = Path.GetFileNameWithoutExtension(dialog.FileName).ToUpper();
                    while (codes.Contains(code))
                    {
                        code = $"{Path.GetFileNameWithoutExtension(dialog.FileName).ToUpper()} ({iCode++})";
                    }

                    var form = new DigitalForm()
                    {
                        Code = code,
                        Description = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Path.GetFileNameWithoutExtension(dialog.FileName)),
                        AppliesTo = appliesto
                    };
                    // The form is saved first so that form.ID exists before the layout, variables
                    // and report point at it.
                    Client.Save(form, "Imported from " + dialog.FileName);


                    progress.Report("Importing Data");
                    DFLayout layout;
                    List<DigitalFormVariable> variables = new List<DigitalFormVariable>();

                    var layoutForm = new DigitalFormLayout();
                    layoutForm.Form.ID = form.ID;
                    layoutForm.Description = form.Description;

                    // The spreadsheet is opened read-only with FileShare.Read, and
                    // DigitalFormUtils.LoadLayout turns it into the layout saved on layoutForm.
                    using (var f = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var spreadsheet = new ObmeLor.Scripting.Spreadsheet(f);
                        layout = DigitalFormUtils.LoadLayout(spreadsheet);
                        layoutForm.Layout = layout.SaveLayout();
                    }
                    
                    Client.Save(layoutForm, "Imported from " + dialog.FileName);

                    progress.Report("Setting Up Variables");
                    
                    string group = "";
                    // Elements are walked in order. Each header sets the group for the fields
                    // after it, and element types other than headers and fields are skipped.
                    foreach (var control in layout.Elements)
                    {
                        switch (control)
                        {
                            case DFLayoutHeader header:
                                group = header.Header;
                                break;
                            case DFLayoutField field:
                                {
                                    var variable = new DigitalFormVariable();
                                    variable.Form.ID = form.ID;
                                    // The variable takes its type from the field's class and its
                                    // properties from the field. Both Code and Description are the
                                    // field's name.
                                    variable.SetFieldType(field.GetType());
                                    variable.SaveProperties(field.GetProperties());
                                    variable.Group = group;
                                    variable.Code = field.Name;
                                    variable.Description = field.Name;
                                    variables.Add(variable);
                                }
                                break;
                        }
                    }

                    Client.Save(variables, "Imported from " + dialog.FileName);


                    progress.Report("Creating Report");
                    // The data model is built from the new variables and drives report generation.
                    // If no report is produced, RDL is saved as null.
                    var datamodel = DigitalFormUtils.GetDataModel(appliesto, variables);
                    var report = DigitalFormUtils.GenerateReport(layoutForm, datamodel);

                    // The template is linked by Section set to the form ID string, the same
                    // convention CopyForm_Click uses.
                    Client.Save(new ReportTemplate()
                    {
                        Section = form.ID.ToString(),
                        DataModel = datamodel.Name,
                        Name = form.Description,
                        RDL = report?.SaveToString()
                    }, "Imported from " + dialog.FileName);
                });

                // Runs after the progress window closes, then the grid is refreshed to show the
                // new form.
                MessageBox.Show("[" + code + "] imported successully!");

                Refresh(false, true);
            }
            else
            {
                DigitalFormExportData data;
                using (var f = dialog.OpenFile())
                {
                    // A null result from deserialization is reported as a corrupt file and ends
                    // the import.
                    data = Serialization.Deserialize<DigitalFormExportData>(f);
                    if (data == null)
                    {
                        MessageBox.Show("File corrupt");
                        return;
                    }
                }

                try
                {
                    var form = data.ToForm();
                    var layouts = data.Layouts.Select(x => x.ToLayout()).ToList();
                    var variables = data.Variables.Select(x => x.ToVariable()).ToList();
                    var documents = data.Documents.Select(x => x.ToDocument()).ToList();
                    var documentLinks = new List<DigitalFormDocument>();

                    // Each document is saved straight away so it has an ID, and a link row is
                    // built for it. The link's Entity is only set after the editor succeeds.
                    foreach (var document in documents)
                    {
                        Client.Save(document, "");

                        var link = new DigitalFormDocument();
                        link.Document.ID = document.ID;
                        link.Document.Synchronise(document);

                        documentLinks.Add(link);
                    }

                    // Layouts, variables and document links are pointed at the form and saved only
                    // when the editor returns true. The form itself is saved through the editor.
                    if (EditItems(new[] { form }) == true)
                    {
                        foreach (var layout in layouts)
                        {
                            layout.Form.CopyFrom(form);
                        }

                        foreach (var variable in variables)
                        {
                            variable.Form.CopyFrom(form);
                        }

                        foreach (var link in documentLinks)
                        {
                            link.Entity.CopyFrom(form);
                        }

                        Client.Save(layouts, "Imported from file");
                        Client.Save(variables, "Imported from file");
                        Client.Save(documentLinks, "Imported from file");

                        Refresh(false, true);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from converting or saving the imported data is shown as a
                    // message box, and the import stops.
                    MessageBox.Show(ex.Message);
                    return;
                }
            }
        }

        protected override void DoExport()
        {
            var rows = SelectedRows;

            // Export needs exactly one selected row; zero or several selected rows each get their
            // own message.
            if (rows.Length == 0)
            {
                MessageBox.Show("Please select a form to export.");
                return;
            }

            if (rows.Length > 1)
            {
                MessageBox.Show("Please select only one form to export.");
                return;
            }

            var formID = rows[0].Get<DigitalForm, Guid>(x => x.ID);

            // Documents are found through their links: the InQuery filter keeps Document records
            // whose ID appears as Document.ID on a DigitalFormDocument whose Entity.ID is this
            // form.
            var results = Client.QueryMultiple(
                new KeyedQueryDef<DigitalForm>(FilterBuilder.IsEqualTo(Filter<DigitalForm>.Where(x => x.ID), formID),
                    Columns.None<DigitalForm>().Add(x => x.Code).Add(x => x.Description).Add(x => x.AppliesTo)),
                new KeyedQueryDef<DigitalFormLayout>(
                    FilterBuilder.IsEqualTo(Filter<DigitalFormLayout>.Where(x => x.Form.ID), formID),
                    Columns.None<DigitalFormLayout>().Add(x => x.Description).Add(x => x.Type).Add(x => x.Layout)
                ),

                new KeyedQueryDef<DigitalFormVariable>(
                    FilterBuilder.IsEqualTo(Filter<DigitalFormVariable>.Where(x => x.Form.ID), formID),
                    Columns.None<DigitalFormVariable>().Add(x => x.Code).Add(x => x.Description)
                        .Add(x => x.VariableType).Add(x => x.Parameters).Add(x => x.Required)
                        .Add(x => x.Secure).Add(x => x.Retain).Add(x => x.Hidden).Add(x => x.Sequence)
                ),

                new KeyedQueryDef<Document>(
                    FilterBuilder.InQuery(
                        Filter<Document>.Where(x => x.ID),
                        FilterBuilder.IsEqualTo(Filter<DigitalFormDocument>.Where(x => x.Entity.ID), formID),
                        x => x.Document.ID
                    ),
                    Columns.None<Document>().Add(x => x.FileName).Add(x => x.Data)
                ));

            // Takes the first (and by the ID filter, only) form row and wraps the layouts,
            // variables and documents into the export object. Report templates are not queried
            // here.
            var data = new DigitalFormExportData(results.Get<DigitalForm>().Rows.First().ToObject<DigitalForm>())
            {
                Layouts = results.Get<DigitalFormLayout>().ToList().ToList(x => new DigitalFormExportData.LayoutData(x)),
                Variables = results.Get<DigitalFormVariable>().ToList().ToList(x => new DigitalFormExportData.VariableData(x)),
                Documents = results.Get<Document>().ToList().ToList(x => new DigitalFormExportData.DocumentData(x))
            };
            
            // The file name falls back from Description to Code to "form". For example, a blank
            // description with code "F01" gives "F01.prs-form".
            string filename = rows[0].Get<DigitalForm, string>(x => x.Description);
            if (string.IsNullOrWhiteSpace(filename))
                filename = rows[0].Get<DigitalForm, string>(x => x.Code);
            if (string.IsNullOrWhiteSpace(filename))
                filename = "form";

            var dialog = new SaveFileDialog()
            {
                Filter = "Digital Forms (*.prs-form)|*.prs-form",
                FileName = $"{filename}.prs-form"
            };
            if (dialog.ShowDialog() == true)
            {
                // The file is written only when the user confirms the save dialog.
                using (var f = dialog.OpenFile())
                {
                    Serialization.Serialize(data, f);
                }
            }
        }
        
        protected override void DoValidate(DigitalForm[] items, List<string> errors)
        {
            base.DoValidate(items, errors);
            // The error is added if any edited form has a blank AppliesTo, matching the blank
            // check in the spreadsheet import.
            if (items.Any(x => string.IsNullOrWhiteSpace(x.AppliesTo)))
                errors.Add("[Applies To] must not be blank!");
        }
    }
}
