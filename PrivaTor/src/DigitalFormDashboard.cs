/*
 * Declares a dashboard panel for digital forms, a grid that crosses digital forms with roles
 * through RoleForm links, and view settings for a split-panel forms library.
 */
using Selnoto.Classes;

using ObmeLor.Client;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PrivaTor.WidgetGroups;

using Syncfusion.Data;

using JetBrains.Annotations;

namespace PrivaTor;

/// <summary>
/// Has no body; all behaviour comes from DashboardContainerPanel with these type arguments and the
/// IPanel&lt;DigitalForm&gt; interface.
/// </summary>
public class CompletedFormsPanel(): DashboardContainerPanel<DigitalFormsDashboard, Common, DigitalFormsDashboardProperties>,
    IPanel<DigitalForm>
{

}

/// <summary>
/// Digital forms are the rows and roles the columns, and each axis is narrowed by its own filter
/// button whose definitions are read from global and user configuration under the DigitalForm and
/// Role keys.
/// </summary>
[UsedImplicitly]
public class DigitalFormRoleCrossTab: DynamicManyToManyCrossTab<RoleForm, DigitalForm, Role>
{
    public DynamicGridFilterButtonComponent<DigitalForm> DigitalFormFilter { get; init; }
    public DynamicGridFilterButtonComponent<Role> RoleFilter { get; init; }

    public DigitalFormRoleCrossTab()
    {

        DigitalFormFilter = new DynamicGridFilterButtonComponent<DigitalForm>(this,
            new GlobalConfiguration<CoreFilterDefinitions>("DigitalForm"),
            new UserConfiguration<CoreFilterDefinitions>("DigitalForm"))
        {
            ButtonText = "Digital Forms"
        };

        RoleFilter = new DynamicGridFilterButtonComponent<Role>(this,
            new GlobalConfiguration<CoreFilterDefinitions>("Role"),
            new UserConfiguration<CoreFilterDefinitions>("Role"))
        { ButtonText = "Roles" };
        
        // Only the role filter feeds ColumnFilter and so decides the columns, and only its handler
        // passes true as the first Refresh argument.
        DigitalFormFilter.OnFilterRefresh += () => Refresh(false, true);
        RoleFilter.OnFilterRefresh += () => Refresh(true, true);
    }
    
    protected override Filter<DigitalForm> RowFilter() => DigitalFormFilter.GetFilter();
    protected override Filter<Role> ColumnFilter() => RoleFilter.GetFilter();
    
    /// <summary>
    /// Role code is the only column loaded because FormatColumnHeader reads just that value for
    /// each header.
    /// </summary>
    protected override Columns<Role> LoadColumnColumns() => 
        Columns.None<Role>().Add(x => x.Code);
    
    protected override string FormatColumnHeader(CoreRow row) => row.Get<Role, string>(x => x.Code);

    /// <summary>
    /// Returning null supplies no sort order for the role columns.
    /// </summary>
    protected override SortOrder<Role>? LoadColumnSort() => null;

    protected override DynamicGridColumns LoadRowColumns()
    {
        var result = new DynamicGridColumns();
        
        result.Add<DigitalForm>(x => x.Code, 100, "Code");
        result.Add<DigitalForm>(x => x.Description, 100, "Description");
        
        return result;
    }
}

public class DigitalFormsLibrarySettings: IUserConfigurationSettings
{
    /// <summary>
    /// Defaults to the Toggle view with an anchor width of 700.
    /// </summary>
    public DynamicSplitPanelView View { get; set; } = DynamicSplitPanelView.Toggle;
    public double AnchorWidth { get; set; } = 700;
}
