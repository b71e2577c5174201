/*
 * Lists only service jobs. Every reload adds a filter on project type Service, and each new job is
 * given the ID of the first Service project type. The user's selected filters are loaded in the
 * constructor and saved each time the selection changes, so they carry over between sessions. The
 * job editor has no extra pages, and editors outside the default, General and Notes pages are
 * read-only. A map action column uses the job's site location.
 */
using System.ComponentModel;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class ServiceGridSettings : IUserConfigurationSettings
    {
        public DynamicGridSelectedFilterSettings Filters { get; set; } = new();
    }

    public class ServiceGrid : DynamicDataGrid<Job>
    {
        private ServiceGridSettings _settings;
        /// <summary>
        /// Stays null until the first CreateItem. If no Service project type exists, Guid.Empty is
        /// cached, so the lookup is not run again.
        /// </summary>
        private Guid? _projectType;
        public ServiceGrid()
        {
            _settings = new UserConfiguration<ServiceGridSettings>().Load(true);
            
            FilterComponent.SetSettings(_settings.Filters, false);
            FilterComponent.OnFiltersSelected += FilterComponent_OnFilterSelected;
            
            HiddenColumns.Add(x => x.ID);
            
            HiddenColumns.Add(x => x.JobNumber);
            HiddenColumns.Add(x => x.Name);
            
            HiddenColumns.Add(x => x.Customer.ID);
            HiddenColumns.Add(x => x.Customer.Code);
            HiddenColumns.Add(x => x.Customer.Name);

            HiddenColumns.Add(x => x.SiteAddress.Street);
            HiddenColumns.Add(x => x.SiteAddress.City);
            HiddenColumns.Add(x => x.SiteAddress.State);
            HiddenColumns.Add(x => x.SiteAddress.PostCode);
            
            HiddenColumns.Add(x => x.Account.ID);
            HiddenColumns.Add(x => x.Account.Code);
            HiddenColumns.Add(x => x.Account.Name);

            HiddenColumns.Add(x => x.Notes);
            HiddenColumns.Add(x => x.JobStatus.ID);
            HiddenColumns.Add(x => x.JobStatus.Active);
            
            ActionColumns.Add(new DynamicMapColumn<Job>(this,x => x.SiteAddress.Location, null));
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Turns on the record count, column selection and row filtering for this grid.
            options.RecordCount = true;
            options.SelectColumns = true;
            options.FilterRows = true;
        }

        protected override void CustomiseEditor(IDynamicEditorForm form, Job[] items, DynamicGridColumn column, BaseEditor editor)
        {
            base.CustomiseEditor(form, items, column, editor);
            // Only editors on the default, General or Notes pages stay editable; all other pages
            // are read-only.
            var showDefault = editor.Page.IsNullOrWhiteSpace() || editor.Page.Equals("General") ||
                              editor.Page.Equals("Notes");
            // Merges the page rule with the editor's existing editability instead of replacing it.
            editor.Editable = editor.Editable.Combine(showDefault ? Editable.Enabled : Editable.ReadOnly);
        }

        public override DynamicEditorPages LoadEditorPages(Job item)
        {
            // An empty list means the editor shows no extra pages for a job.
            return new DynamicEditorPages([]);
        }

        public override Job CreateItem()
        {
            var item = base.CreateItem();
            
            _projectType ??= Client.Query(
                FilterBuilder.IsEqualTo(Filter<ProjectType>.Where(x => x.Type), JobType.Service),
                Columns.None<ProjectType>().Add(x => x.ID)).Rows.FirstOrDefault()?.Get<ProjectType, Guid>(x => x.ID) ?? Guid.Empty;

            item.ProjectType.ID = _projectType.Value;
            return item;
        }

        private void FilterComponent_OnFilterSelected(DynamicGridSelectedFilterSettings settings)
        {
            // Replaces the stored filter selection and saves it for the current user.
            _settings.Filters = settings;
            _settings.SaveUser();
        }

        protected override void Reload(Filters<Job> criteria, Columns<Job> columns, ref SortOrder<Job> sort, System.Threading.CancellationToken token,
            Action<CoreTable?, Exception?> action)
        {
            // Added before the base reload, so every query, whatever the user's filters, returns
            // only service-type jobs.
            criteria.Add(FilterBuilder.IsEqualTo(Filter<Job>.Where(x => x.ProjectType.Type), JobType.Service));
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
