/*
 * Lists the scopes of one master job in a tree-shaped grid and keeps the job's default scope in
 * step with the grid. Rows are loaded only through the master filter added in Reload, so with no
 * master ID the grid stays empty and new items cannot be created. An action column shows a tick on
 * the default scope, and clicking it saves that scope as the job's default. DeleteItems clears the
 * default when the default scope itself is removed. When the user may import V6 projects and the
 * settings ask for job and scope import, Add opens a menu offering either a new scope or an import
 * of V6 variations as variation scopes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using PRS.Shared;
using PrivaTor.Integrations.V6;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor;

class JobScopeGrid : DynamicDataGrid<JobScope>, IMasterDetailControl<Job, JobScope>
{
    public Job? Master { get; set; }

    /// <summary>
    /// With no master, or a master whose ID is Guid.Empty, the filter matches nothing rather than
    /// every scope; otherwise it matches scopes whose Job.ID equals the master's.
    /// </summary>
    public Filter<JobScope> MasterDetailFilter => (Master?.ID ?? Guid.Empty) != Guid.Empty ? Filter<JobScope>.Where(x => x.Job.ID).IsEqualTo(Master!.ID) : new Filter<JobScope>().None();

    private V6Settings _v6Settings;

    public JobScopeGrid()
        : base()
    {
        // IsDefaultImage, SelectDefaultAction and DeleteItems read these job values from each row,
        // and FilterV6Variations reads SourceRef, so they are listed as hidden rather than left
        // out.
        HiddenColumns.Add(x => x.Job.DefaultScope.ID);
        HiddenColumns.Add(x => x.Job.ID);
        HiddenColumns.Add(x => x.SourceRef);
        
        // The tick column sits at the end of each row; IsDefaultImage draws it and
        // SelectDefaultAction handles a click on it.
        ActionColumns.Add(new DynamicImageColumn(IsDefaultImage, SelectDefaultAction) { Position = DynamicActionColumnPosition.End });
    }


    /// <summary>
    /// On Reconfigure, enable/disable buttons and columns.
    /// </summary>
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // These options are set after the base call so they stay on whatever the base configures.
        options.RecordCount = true;
        options.SelectColumns = true;
        options.FilterRows = true;
    }

    /// <summary>
    /// When a scope is deleted which is the default scope for the job, update the job's default scope.
    /// </summary>
    public override void DeleteItems(params CoreRow[] rows)
    {
        base.DeleteItems(rows);
        // A deleted row counts only when its own ID equals the Job.DefaultScope.ID held in the
        // same row; the first such row is enough, since every row here belongs to the one master
        // job.
        var first = rows.FirstOrDefault(x => x.Get<JobScope, Guid>(x => x.ID) == x.Get<JobScope, Guid>(x => x.Job.DefaultScope.ID));
        if (first is not null)
        {
            // The job is re-read by the row's Job.ID with just ID and DefaultScope.ID rather than
            // taken from Master; if no job comes back, nothing is saved.
            var job = Client.Query<Job>(Filter<Job>.Where(x => x.ID).IsEqualTo(first.Get<JobScope, Guid>(x => x.Job.ID)),
                 Columns.Required<Job>(x => x.ID, x => x.DefaultScope.ID))
                 .Rows.FirstOrDefault()?.ToObject<Job>();
            if (job is not null)
            {
                // The deleted scope was the default, so the job's default scope is cleared.
                job.DefaultScope.ID = Guid.Empty;
                Client.Save(job, "Updated Default Scope");
            }
        }
    }

    /// <summary>
    /// Get the Default image - a green tick - if row is the default scope.
    /// </summary>
    private ImageSource? IsDefaultImage(CoreRow? row)
    {
        if (row is not null)
        {
            // A row gets the tick only when its ID equals its job's DefaultScope.ID, so exactly
            // the default scope is marked.
            return row.Get<JobScope, Guid>(x => x.Job.DefaultScope.ID) == row.Get<JobScope, Guid>(x => x.ID) ? tick : null;
        }
        else
            return tick;
    }

    /// <summary>
    /// Field initialisers run before any constructor code, so the image is already set when the
    /// action column first asks for it.
    /// </summary>
    private readonly ImageSource tick = Lucide.check_circle;

    /// <summary>
    /// Set the selected row to the default scope.
    /// </summary>
    private bool SelectDefaultAction(CoreRow? row)
    {
        if (row is not null)
        {
            // Clicking the current default does nothing and returns false; true comes back only
            // after a new default has been saved, and false also when the row is null or the job
            // cannot be found.
            if (row.Get<JobScope, Guid>(x => x.Job.DefaultScope.ID) == row.Get<JobScope, Guid>(x => x.ID))
                return false;
            using (new WaitCursor())
            {
                // The job is loaded by the Job.ID stored in the row, and the wait cursor stays up
                // through both the query and the save.
                var job = new Client<Job>().Query(Filter<Job>.Where(x => x.ID).IsEqualTo(row.Get<JobScope, Guid>(x => x.Job.ID)),
                     Columns.Required<Job>(x => x.ID, x => x.DefaultScope.ID))
                     .Rows.FirstOrDefault()?.ToObject<Job>();
                if (job is not null)
                {
                    job.DefaultScope.ID = row.Get<JobScope, Guid>(x => x.ID);
                    new Client<Job>().Save(job, "Updated Default Scope");
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Can only create a new item if we have a valid master job.
    /// </summary>
    protected override bool CanCreateItems()
    {
        // Both the base rule and a non-empty master ID must hold, because CreateItem takes the
        // scope's job from Master.
        if (base.CanCreateItems())
            return (Master?.ID ?? Guid.Empty) != Guid.Empty;
        else
            return false;
    }

    /// <summary>
    /// Create a new scope - the parent job is set from the master.
    /// </summary>
    public override JobScope CreateItem()
    {
        var item = base.CreateItem();
        item.Job.ID = Master?.ID ?? Guid.Empty;
        item.Job.Synchronise(Master ?? new Job());
        // The type is judged from the rows loaded in this grid: a job with no scopes yet gets
        // Base, while one already showing two scopes gets Variation.
        item.Type = Data.Rows.Any() ? JobScopeType.Variation : JobScopeType.Base;
        // A variation inherits the master's retention rate, so a master rate of 5 gives the new
        // scope 5; with no master the rate is 0.
        if (item.Type == JobScopeType.ProVariation || item.Type == JobScopeType.Variation)
            item.RetentionRate = Master?.Retention.Rate ?? 0;
        // The first tax code flagged Default is copied onto the scope; if none is flagged, the
        // scope keeps the tax code from base.CreateItem.
        var tax = Client.Query<TaxCode>(Filter<TaxCode>.Where(x => x.Default).IsEqualTo(true),
             Columns.Required<TaxCode>(x => x.Code, x => x.Description, x => x.Rate))
             .Rows.FirstOrDefault()?.ToObject<TaxCode>();
        if (tax is not null)
        {
            item.TaxCode.CopyFrom(tax);
        }

        return item;
    }

    protected override void DoAdd(bool openEditorOnDirectEdit = false)
    {
        ContextMenu? menu = null;
        if (Security.IsAllowed<Selnoto.Classes.SecurityDescriptors.ImportV6Projects>())
        {
            {
                // Settings are loaded once per grid instance and reused here and by
                // CreateV6Variation.
                _v6Settings ??= new GlobalConfiguration<V6Settings>("").Load();
                if (_v6Settings.ImportProjects == V6ProjectType.JobAndScope)
                {
                    menu ??= new ContextMenu();
                    var menuImport = new MenuItem()
                    {
                        Header = "Import from V6",
                        Icon = new Image { Source = PrivaTor.Resources.v6.AsBitmapImage() },
                    };
                    menuImport.Click += ImportFromV6;
                    menu.Items.Add(menuImport);
                }
            }
        }

        // Both inserts go to index 0, so the separator lands first and New Scope then goes above
        // it, giving New Scope, separator, Import from V6, with New Scope running the normal add.
        if (menu is not null)
        {
            menu.Items.Insert(0, new Separator());
            MenuItem menuNewScope = new() { Header = "New Scope" };
            menuNewScope.Click += (o, e) => base.DoAdd(openEditorOnDirectEdit);
            menu.Items.Insert(0, menuNewScope);
            menu.IsOpen = true;
        }
        else
        {
            // Without import rights or the job-and-scope setting, Add behaves exactly as in the
            // base grid.
            base.DoAdd(openEditorOnDirectEdit);
        }
    }

    void ImportFromV6(object sender, RoutedEventArgs e)
    {
        var v6 = new V6Client();
        // Each failure shows a message box and returns without changes; the project is looked up
        // by the master's job number and source reference.
        if (!v6.Connect())
        {
            MessageBox.Show("Unable to connect to V6!");
            return;
        }

        var project = v6.GetProject(Master?.JobNumber, Master?.SourceRef);
        if (project is null)
        {
            MessageBox.Show("This is not a V6 project!");
            return;
        }

        // The dialog uses FilterV6Variations to pick which variations to offer and
        // CreateV6Variation to save each chosen one; the grid reloads only when the dialog returns
        // true.
        var dialog = new V6VariationSelection(v6, project, v => FilterV6Variations(project, v), CreateV6Variation);
        if (dialog.ShowDialog() == true)
        {
            Refresh(false, true);
        }
    }

    bool FilterV6Variations(V6Project master, V6Variation variation)
    {
        // A variation is offered only when no loaded scope has a SourceRef equal to its ID.
        return Data.Rows.Any(r => string.Equals(variation.ID, r.Get<JobScope, string>(x => x.SourceRef))) == false;
    }

    bool CreateV6Variation(V6Variation variation)
    {
        _v6Settings ??= new GlobalConfiguration<V6Settings>("").Load();
        var scope = new JobScope();
        // The scope is saved straight away rather than added as a grid row; it takes the V6 ID as
        // its number only when UseV6QuoteNumber is set, and the method reports success regardless.
        scope.Job.ID = Master?.ID ?? Guid.Empty;
        if (_v6Settings.UseV6QuoteNumber)
            scope.Number = variation.ID;
        scope.Description = variation.Description;
        scope.Type = JobScopeType.Variation;
        scope.SourceRef = variation.GetReference();
        Client.Save(scope, "Imported From V6");
        return true;
    }
    
    protected override void Reload(Filters<JobScope> criteria, Columns<JobScope> columns, ref SortOrder<JobScope>? sort, System.Threading.CancellationToken token, Action<CoreTable?, Exception?> action)
    {
        // Every reload is narrowed to the master job, so a change of Master takes effect on the
        // next refresh.
        criteria.Add(MasterDetailFilter);
        base.Reload(criteria, columns, ref sort, token, action);
    }

    private DynamicGridTreeUIComponent<JobScope, Guid> _uiComponent;
    private DynamicGridTreeUIComponent<JobScope, Guid> UIComponent
    {
        get
        {
            // Built once and cached, so every CreateUIComponent call returns the same tree
            // component, which links scopes through ID and Parent.ID with a maximum row height of
            // 30.
            if (_uiComponent == null)
            {
                _uiComponent = new DynamicGridTreeUIComponent<JobScope, Guid>(x => x.ID, x => x.Parent.ID, Guid.Empty)
                {
                    Parent = this,
                    MaxRowHeight = 30,
                };
            }
            return _uiComponent;
        }
    }

    protected override IDynamicGridUIComponent<JobScope> CreateUIComponent()
    {
        return UIComponent;
    }
}
