/*
 * Shows Job records as a project grid: it hides a fixed set of columns, adds a map action column
 * for the site address, can limit rows to one status, and always sorts by job number, newest
 * first. Filter choices are saved per user whenever they change. Adding a project opens a menu of
 * V6 or Logikal imports when the user is allowed to import and the import mode is Solo. Each
 * import dialog gets two callbacks: a filter that hides projects already present and a create step
 * that saves a new Job. Settings and lists of existing identifiers are loaded on first use and
 * shared by all these methods.
 */
using ObmeLor.Wpf;
using System.Linq;
using System.Threading;
using System;
using Selnoto.Classes;
using System.Linq.Expressions;
using System.Collections.Generic;
using ObmeLor.Core;
using ObmeLor.WPF;
using System.Windows;
using System.Windows.Media;
using ObmeLor.Scripting;
using ObmeLor.Configuration;
using System.Windows.Controls;
using System.Security.Policy;
using Selnoto.Classes.SecurityDescriptors;
using ObmeLor.DynamicGrid;
using System.Windows.Documents;
using System.ComponentModel;
using ObmeLor.Clients;
using ObmeLor.Integration.Logikal;
using PrivaTor.Integrations.Logikal;
using PrivaTor.Integrations.V6;

namespace PrivaTor
{
    public class ProjectsGrid : DynamicDataGrid<Job>
    {
        /// <summary>
        /// Turns on record count, column selection and row filtering, and limits the grid to one
        /// selected row at a time.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.FilterRows = true;
            options.MultiSelect = false;
        }

        /// <summary>
        /// Cached ID of the ProjectType whose Type is Project. It stays null until the first
        /// CreateItem call; if no such type exists, Guid.Empty is stored so the query is not
        /// repeated.
        /// </summary>
        private Guid? _projectType = null;

        private JobGridSettings _settings;

        public ProjectsGrid() : base()
        {
            // Loaded before the filter component is set up, because SetSettings reads the saved
            // filters from it.
            _settings = new UserConfiguration<JobGridSettings>().Load();

            FilterComponent.SetSettings(_settings.Filters, false);
            FilterComponent.OnFiltersSelected += FilterComponent_OnFilterSelected;
            
            HiddenColumns.Add(x => x.ID);
            HiddenColumns.Add(x => x.JobNumber);
            HiddenColumns.Add(x => x.Name);
            HiddenColumns.Add(x => x.Customer.ID);
            HiddenColumns.Add(x => x.Customer.Code);
            HiddenColumns.Add(x => x.Customer.Name);
            HiddenColumns.Add(x => x.Customer.Terms.ID);
            HiddenColumns.Add(x => x.Customer.Terms.Code);
            HiddenColumns.Add(x => x.Customer.Terms.Description);
            HiddenColumns.Add(x => x.Customer.Terms.Calculation);
            HiddenColumns.Add(x => x.SiteAddress.Street);
            HiddenColumns.Add(x => x.SiteAddress.City);
            HiddenColumns.Add(x => x.SiteAddress.State);
            HiddenColumns.Add(x => x.SiteAddress.PostCode);
            HiddenColumns.Add(x => x.Account.ID);
            HiddenColumns.Add(x => x.Account.Code);
            HiddenColumns.Add(x => x.Account.Name);
            HiddenColumns.Add(x => x.Account.Terms.ID);
            HiddenColumns.Add(x => x.Account.Terms.Code);
            HiddenColumns.Add(x => x.Account.Terms.Description);
            HiddenColumns.Add(x => x.Account.Terms.Calculation);
            HiddenColumns.Add(x => x.Notes);
            HiddenColumns.Add(x => x.JobStatus.ID);
            HiddenColumns.Add(x => x.JobStatus.Active);
            HiddenColumns.Add(x => x.DefaultScope.ID);
            HiddenColumns.Add(x => x.SourceRef);
            HiddenColumns.Add(x => x.ProjectType.Type);

            // Adds an action column driven by each job's SiteAddress.
            ActionColumns.Add(new DynamicMapColumn<Job>(this, x => x.SiteAddress));
        }

        /// <summary>
        /// Guid.Empty means no status filter is applied on reload.
        /// </summary>
        private Guid _statusid = Guid.Empty;

        public Guid StatusID
        {
            get => _statusid;
            set => _statusid = value;
        }

        /// <summary>
        /// Adds a status filter when StatusID is set. It also replaces any incoming sort with
        /// JobNumber descending, so column sorting never reaches the base query.
        /// </summary>
        protected override void Reload(Filters<Job> criteria, Columns<Job> columns, ref SortOrder<Job> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            if (_statusid != Guid.Empty)
            {
                criteria.Add(Filter<Job>.Where(x => x.JobStatus.ID).IsEqualTo(_statusid));
            }
            sort = new SortOrder<Job>(x => x.JobNumber, SortDirection.Descending);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        public override DynamicEditorPages LoadEditorPages(Job item)
        {
            return new DynamicEditorPages([new JobDocumentGrid(), new DynamicOneToManyGrid<Job, JobDocumentSetTag>(), new JobFormDefinitionGrid()]);
        }

        /// <summary>
        /// Loaded from global configuration on first need and kept for the life of the grid, so
        /// changes made elsewhere are not seen until a new grid is built.
        /// </summary>
        private V6Settings? _v6Settings;
        private LogikalSettings? _logikalSettings;

        /// <summary>
        /// Existing identifiers used to hide already imported projects. Each list is null until its
        /// filter callback first runs. It then holds job numbers or source references, depending on
        /// the mode at load time, and grows with each project created.
        /// </summary>
        private List<String>? _logikalSources;
        private List<String>? _v6Sources;

        /// <summary>
        /// The menu is built only when an import is both permitted and set to Solo. With no menu,
        /// the base add runs directly.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            ContextMenu menu = null;

            if (Security.IsAllowed<ImportV6Projects>())
            {
                if (_v6Settings is null) _v6Settings = new GlobalConfiguration<V6Settings>().Load();

                if (_v6Settings.ImportProjects is V6ProjectType.Solo)
                {
                    if (menu is null)
                        menu = new ContextMenu();
                    menu.AddItem("Import from V6", ImageUtils.AsBitmapImage(PrivaTor.Resources.v6), ImportFromV6<V6Client>);
                    menu.AddItem("Import from V6 CRE8 Application", ImageUtils.AsBitmapImage(PrivaTor.Resources.v6), ImportFromV6<V6ComClient>);
                }
            }
            if (Security.IsAllowed<ImportLogikalProjects>())
            {
                if (_logikalSettings is null) _logikalSettings = new GlobalConfiguration<LogikalSettings>().Load();

                if (_logikalSettings.ImportProjects is LogikalProjectType.Solo)
                {
                    if (menu is null) 
                        menu = new ContextMenu();
                    menu.AddItem("Import from Logikal/ReynaPro", ImageUtils.AsBitmapImage(PrivaTor.Resources.logikal), ImportFromLogikal);
                }
            }
            if (menu is null)
            {
                base.DoAdd(openEditorOnDirectEdit);
            } 
            else
            {
                // Both calls pass 0, so the separator goes to the top and New Project is then
                // placed above it, ahead of the import entries.
                menu.AddSeparator(0);
                menu.AddItem("New Project", (ImageSource?)null, () => base.DoAdd(openEditorOnDirectEdit), true, 0);
                // Opening the menu replaces the add; a new project is only created if the user
                // picks New Project.
                menu.IsOpen = true;
            }
        }

        private void ImportFromLogikal()
        {
            // Initialize, connect and log in run as a chain: each step starts only from the
            // previous step's Success handler. An Error at any step shows a message and ends the
            // chain. Jobs are refreshed only when the dialog returns true.
            LogikalClient.Instance.Initialize().Error(error =>
            {
                MessageWindow.ShowMessage("Unable to locate Logikal App!\n\n" + error.Message, "Error");
            }).Success<LogikalInitializeResponse>(initialize =>
            {
                LogikalClient.Instance.Connect(initialize.Path).Error(error =>
                {
                    MessageWindow.ShowMessage("Unable to connect to Logikal!\n\n" + initialize.Path + "\n\n" + error.Message, "Error");

                }).Success<LogikalConnectResponse>(connect =>
                {
                    LogikalClient.Instance.Login().Error(error =>
                    {
                        MessageWindow.ShowMessage("Unable to log in to Logikal!\n\n" + error.Message, "Error");
                    }).Success<LogikalLoginResponse>(login =>
                    {
                        var importer = new LogikalProjectImport(FilterLogikalProjects, CreateLogikalProject);
                        if (importer.ShowDialog() == true)
                            Refresh(false, true);
                    });
                });
            });
        }

        /// <summary>
        /// Returns true for projects not yet imported. In job-number mode, a prefix of "L-" and a
        /// project number of 1234 are checked as "L-1234" against every job number, and projects
        /// with a blank number are always hidden. Otherwise the project's reference is checked
        /// against source references that begin with "Logikal:".
        /// </summary>
        private bool FilterLogikalProjects(LogikalProject project)
        {
            if (_logikalSettings is null) _logikalSettings = new GlobalConfiguration<LogikalSettings>().Load();

            if (_logikalSettings.UseLogikalProjectNumber)
            {
                if (_logikalSources is null)
                {
                    // A null filter queries the JobNumber of every job.
                    _logikalSources = Client.Query<Job>(null, Columns.None<Job>().Add(x => x.JobNumber)).Rows.Select(r => r.Get<Job, string>(c => c.JobNumber, true)).ToList();
                }
                return !string.IsNullOrWhiteSpace(project.JobNumber) && !_logikalSources.Contains(_logikalSettings.ProjectPrefix + project.JobNumber);
            }
            else
            {
                if (_logikalSources is null)
                {
                    _logikalSources = Client.Query<Job>(FilterBuilder.BeginsWith<Job>(Filter<Job>.Where(x => x.SourceRef), "Logikal:"), Columns.None<Job>().Add(x => x.SourceRef)).Rows.Select(r => r.Get<Job, string>(c => c.SourceRef, true)).ToList();
                }
                return !_logikalSources.Contains(project.GetReference());

            }
        }
        /// <summary>
        /// Uses the same mode switch as the filter, so a saved job is matched the same way on the
        /// next filter call.
        /// </summary>
        private void CreateLogikalProject(LogikalProject project)
        {
            if (_logikalSettings is null) _logikalSettings = new GlobalConfiguration<LogikalSettings>().Load();

            var item = new Job();
            if (_logikalSettings.UseLogikalProjectNumber)
                item.JobNumber = _logikalSettings.ProjectPrefix + project.JobNumber;
            else
                item.SourceRef = project.GetReference();
            item.Name = project?.Title ?? "New Logikal Project";

            Client.Save(item, "Imported From Logikal");
            
            // The null-conditional skips this when the filter has not yet loaded the list.
            // Otherwise the new identifier is added so the job is hidden from later filter calls.
            _logikalSources?.Add(_logikalSettings.UseLogikalProjectNumber ? item.JobNumber : item.SourceRef);
        }
        /// <summary>
        /// Works for any V6 client type with a parameterless constructor. The client is disposed
        /// after the dialog closes. If the connection check fails, the method returns without a
        /// message.
        /// </summary>
        private void ImportFromV6<TClient>() where TClient : IV6Client, new()
        {
            using (TClient client = new TClient())
            {
                if (!client.CheckConnection())
                    return;

                var importer = new V6ProjectSelection(client, FilterV6Projects, CreateV6Project);
                if (importer.ShowDialog() == true)
                    Refresh(false, true);
            }
        }
        /// <summary>
        /// In quote-number mode, a prefix of "Q" and a number of 55 are checked as "Q55". Unlike
        /// the Logikal filter, blank numbers are not hidden.
        /// </summary>
        private bool FilterV6Projects(V6Project project)
        {
            if (_v6Settings is null) _v6Settings = new GlobalConfiguration<V6Settings>().Load();

            if (_v6Settings.UseV6QuoteNumber)
            {
                if (_v6Sources is null)
                {
                    _v6Sources = Client.Query<Job>(null, Columns.None<Job>().Add(x => x.JobNumber)).Rows.Select(r => r.Get<Job, string>(c => c.JobNumber, true)).ToList();
                }
                return !_v6Sources.Contains($"{_v6Settings.ProjectPrefix}{project.Number}");
            }
            else
            {
                if (_v6Sources is null)
                {
                    _v6Sources = Client.Query<Job>(FilterBuilder.BeginsWith<Job>(Filter<Job>.Where(x => x.SourceRef), "V6:"), Columns.None<Job>().Add(x => x.SourceRef)).Rows.Select(r => r.Get<Job, string>(c => c.SourceRef, true)).ToList();
                }
                return !_v6Sources.Contains(project.GetReference());
            }
        }
        /// <summary>
        /// Finds the customer by code and creates one with the project's delivery address if none
        /// matches. When ClientID is blank, the job gets the fields of an empty, unsaved Customer.
        /// </summary>
        private void CreateV6Project(V6Project project)
        {
            if (_v6Settings is null) _v6Settings = new GlobalConfiguration<V6Settings>().Load();

            var item = new Job();

            var client = new Customer();
            if(!string.IsNullOrWhiteSpace(project.ClientID))
            {
                client = Client.Query<Customer>(
                    FilterBuilder.IsEqualTo(Filter<Customer>.Where(x => x.Code), project.ClientID),
                    Columns.Required<Customer>())
                    .ToObjects<Customer>().FirstOrDefault();
                if(client is null)
                {
                    client = new Customer();
                    client.Code = project.ClientID;
                    client.Name = project.ClientName;
                    client.Delivery.Street = project.Street;
                    client.Delivery.City = project.City;
                    client.Delivery.State = project.State;
                    client.Delivery.PostCode = project.PostCode;
                    Client.Save(client, "Imported From V6");
                }
            }

            if (_v6Settings.UseV6QuoteNumber)
                item.JobNumber = $"{_v6Settings.ProjectPrefix}{project.Number}";
            else
                item.SourceRef = project.GetReference();
            item.Name = project.Title;
            // Copies the customer and that customer's account into the job's links.
            item.Customer.CopyFrom(client);
            item.Account.CopyFrom(client.Account);
            item.SiteAddress.Street = project.Street;
            item.SiteAddress.City = project.City;
            item.SiteAddress.State = project.State;
            item.SiteAddress.PostCode = project.PostCode;

            Client.Save(item, "Imported From V6");

            _v6Sources?.Add(_v6Settings.UseV6QuoteNumber ? item.JobNumber : $"V6:{project.Number}");

            // Reads the default scope using the DefaultScope.ID the job holds after saving. The
            // scope's ExTax is set to the project's sell price; if no scope is found, this step is
            // skipped.
            var scope = Client.Query<JobScope>(FilterBuilder.IsEqualTo<JobScope, Guid>(Filter<JobScope>.Where(x => x.ID), item.DefaultScope.ID), Columns.Required<JobScope>()).Rows.FirstOrDefault()?.ToObject<JobScope>();
            if (scope is object)
            {
                scope.ExTax = project.SellPrice;
                Client.Save(scope, "Imported From V6");
            }
        }

        /// <summary>
        /// Every new job created through the grid gets the Project type, or Guid.Empty when no such
        /// type exists.
        /// </summary>
        public override Job CreateItem()
        {
            var result = base.CreateItem();

            _projectType ??= Client.Query<ProjectType>(FilterBuilder.IsEqualTo(Filter<ProjectType>.Where(x => x.Type), JobType.Project), Columns.None<ProjectType>().Add(x => x.ID)).Rows.FirstOrDefault()?.Get<ProjectType, Guid>(x => x.ID, true) ?? Guid.Empty;
            result.ProjectType.ID = _projectType.Value;

            return result;
        }

        protected override void CustomiseEditor(IDynamicEditorForm form, Job[] items, DynamicGridColumn column, BaseEditor editor)
        {
            base.CustomiseEditor(form, items, column, editor);

            // Matches the Customer.ID editor by comparing column names.
            if(new Column<Job>(x => x.Customer.ID).IsEqualTo(column.ColumnName))
            {
                if(editor is CodePopupEditor codePopupEditor)
                {
                    // The add button in the customer popup follows the user's right to edit
                    // customers.
                    codePopupEditor.CanAdd = Security.CanEdit<Customer>();
                }
            }
        }

        protected override Dictionary<string, object> EditorValueChanged(IDynamicEditorForm editor, Job[] items, string name, object value)
        {
            var results = base.EditorValueChanged(editor, items, name, value);

            // Changing the customer re-runs the lookup definitions of the Contact.ID editor, if
            // that editor is a lookup.
            if (name.Equals("Customer.ID"))
            {
                if (editor.FindEditor("Contact.ID") is ILookupEditorControl lookupEditor)
                {
                    DefineLookups(lookupEditor, items, false);
                }
            }

            return results;
        }

        private void FilterComponent_OnFilterSelected(DynamicGridSelectedFilterSettings settings)
        {
            // Saves the whole settings object every time filters are selected, so the next grid
            // starts with the same filters.
            _settings.Filters = settings;
            new UserConfiguration<JobGridSettings>().Save(_settings);
        }
    }

    /// <summary>
    /// Stores per-user master-detail panel state: the chosen master record, the view type (Combined
    /// by default) and the anchor width (300 by default). Each property carries NullEditor.
    /// </summary>
    public class ProjectsPanelSettings : BaseObject, IUserConfigurationSettings, IMasterDetailSettings
    {
        [NullEditor]
        public Guid MasterID { get; set; }
        [NullEditor]
        public DynamicSplitPanelView ViewType { get; set; } = DynamicSplitPanelView.Combined;
        [NullEditor]
        public double AnchorWidth { get; set; } = 300;

    }
}
