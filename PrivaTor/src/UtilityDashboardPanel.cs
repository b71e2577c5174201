/*
 * Hosts an editable dashboard on a DynamicFormDesignGrid that switches between Design mode, for
 * laying out widgets, and Edit mode, for running them. Setup registers the visible built-in widget
 * types and the saved custom dashboards as element types, then builds the form from
 * Dashboard.Layout. When the grid creates an element, OnCreateElement uses reflection to call
 * CreateElement with that widget's types; CreateElement wraps the widget in a DashboardContainer
 * and records its panel in _panels. Refresh and Shutdown fan out to those panels, and entering
 * Design shuts them down first. Custom dashboard definitions live in global configuration that is
 * reloaded, changed and saved on each create or edit, after which the element list is rebuilt.
 */
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Dashboard;
using ObmeLor.Wpf.Dashboard.Editor;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor;

public class UtilityDashboardPanel : UserControl, IBasePanel
{
    public bool IsReady { get; set; } = false;

    /// <summary>
    /// The single design grid, which is also this control's Content; its Mode decides whether
    /// widgets run or are being laid out.
    /// </summary>
    private DynamicFormDesignGrid Grid;
    
    /// <summary>
    /// Must be set before Setup, which builds the form from its Layout, and before any save, which
    /// writes the grid's layout back into it.
    /// </summary>
    public Dashboard Dashboard { get; set; }
    
    /// <summary>
    /// Raised with Dashboard after the grid's current layout has been copied into it.
    /// </summary>
    public event Action<Dashboard> OnSave;
    /// <summary>
    /// Raised on every design change reported by the grid; the static Design uses it to enable
    /// saving.
    /// </summary>
    public event Action OnChanged;

    public bool IsDesigning => Grid.Mode == FormMode.Design;
    
    public UtilityDashboardPanel()
    {
        Grid = new DynamicFormDesignGrid();
        Grid.ShowBorders = false;
        Grid.OnCreateElement += OnCreateElement;
        Grid.OnAfterDesign += OnAfterDesign;
        Grid.OnAfterRender += OnAfterRender;

        Grid.CustomiseElementContextMenu += Grid_CustomiseElementContextMenu;
        Grid.OnDesignChanged += Grid_OnChanged;
        
        Grid.Mode = FormMode.Edit; // default to preview mode
        Content = Grid;
    }

    private void Grid_OnChanged(object sender)
    {
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Only custom dashboard elements get an edit entry, and only for users allowed
    /// CanManageCustomDashboards; the element itself is the item's tag passed to
    /// EditDashboard_Click.
    /// </summary>
    private void Grid_CustomiseElementContextMenu(ContextMenu menu, DFLayoutElement element)
    {
        // if the element is a custom dashboard action then add an option for editing that dashboard
        if (element is CustomDashboardElement cde)
        {
            if (Security.IsAllowed<CanManageCustomDashboards>())
            {
                menu.AddItem(
                    "Edit Dashboard",
                    null,
                    cde, 
                    EditDashboard_Click
                );   
            }
        }
    }

    /// <summary>
    /// Finds the definition by the element's DashboardID in freshly loaded global settings and
    /// returns silently if it is missing or its layout does not deserialize. When the dialog is
    /// saved, it writes back layout, name and group, saves the whole settings object and rebuilds
    /// the element list so the palette shows the changes.
    /// </summary>
    private void EditDashboard_Click(CustomDashboardElement element)
    {
        var config = new GlobalConfiguration<GlobalUtilityDashboardSettings>();
        var settings = config.Load();

        var dashboard = settings.CustomDashboards.FirstOrDefault(x => x.ID == element.Properties.DashboardID);
        
        if (dashboard == null) return;
        
        var suiteLayoutDocument = DynamicDashboardUtils.Deserialize(dashboard.Layout);
        
        if(suiteLayoutDocument == null) return;
        
        var editor = new DynamicDashboardEditor(suiteLayoutDocument);
        editor.DashboardName = dashboard.Name;
        editor.DashboardGroup = dashboard.Group;
        
        var dialog = new DynamicContentDialog(editor);
        dialog.Title = "Edit dashboard";
        dialog.SizeToContent = SizeToContent.Height;
        dialog.CanSave = true;
        if (dialog.ShowDialog() == true)
        {
            dashboard.Layout = (DynamicDashboardUtils.Serialize(editor.GetDashboard()));
            dashboard.Name = editor.DashboardName;
            dashboard.Group = editor.DashboardGroup;
            config.Save(settings);
        
            UpdateCustomDashboardList();
        }
    }

    private void Btn_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.Mode == FormMode.Edit) this.Design();
        else Preview();
    }

    /// <summary>
    /// The layout is copied into Dashboard before OnSave fires, so subscribers receive the updated
    /// layout.
    /// </summary>
    private void SaveDashboard()
    {
        Dashboard.Layout = Grid.Form.SaveLayout();
        OnSave?.Invoke(Dashboard);
    }

    /// <summary>
    /// When the grid signals the end of a design pass, the layout is saved first and the panels are
    /// refreshed afterwards.
    /// </summary>
    private void OnAfterDesign(object sender)
    {
        SaveDashboard();
        Refresh();
    }

    /// <summary>
    /// Panels are refreshed only when the grid is not designing, so widgets rendered during layout
    /// do not load data.
    /// </summary>
    private void OnAfterRender(DynamicFormDesignGrid sender)
    {
        if (!sender.IsDesigning)
        {
            foreach (var panel in _panels)
            {
                panel.Refresh();
            }
        }
    }


    /// <summary>
    /// Panels can veto the switch. If one sets Cancel, the mode stays unchanged and _panels is not
    /// cleared, including panels already shut down earlier in the loop. Otherwise every panel is
    /// shut down and forgotten before the grid enters Design.
    /// </summary>
    public void Design()
    {
        var cancel = new CancelEventArgs();
        ShutdownPanels(cancel);
        if (cancel.Cancel) return;

        Grid.Mode = FormMode.Design;
    }

    public void Preview()
    {
        Grid.Mode = FormMode.Edit;
    }

    /// <summary>
    /// Element types are registered before the form is created from Dashboard.Layout, so the grid
    /// knows every widget and custom dashboard type the layout may contain.
    /// </summary>
    public void Setup()
    {
        var config = new GlobalConfiguration<GlobalUtilityDashboardSettings>();
        var settings = config.Load();
        var customDashboards = settings.CustomDashboards;

        AddCustomDashboardsToGrid(Grid, customDashboards);

        Grid.Form = UtilityDashboard.CreateForm(Dashboard.Layout);
        Grid.Initialize();
    }

    public void Refresh()
    {
        foreach(var panel in _panels)
        {
            panel.Refresh();
        }
    }

    /// <summary>
    /// Stops at the first panel that sets Cancel and leaves the list uncleared. A null argument
    /// never stops the loop, and each panel then receives null.
    /// </summary>
    private void ShutdownPanels(CancelEventArgs cancel)
    {
        foreach(var panel in _panels)
        {
            panel.Shutdown(cancel);
            if (cancel?.Cancel == true) return;
        }

        _panels.Clear();
    }

    /// <summary>
    /// In design mode the layout is written into Dashboard and OnSave fires before the panels are
    /// asked to shut down, even if one of them then cancels.
    /// </summary>
    public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
    {
        if (Grid.Mode == FormMode.Design)
        {
            SaveDashboard();
        }

        ShutdownPanels(cancel);
    }

    /// <summary>
    /// Generic so it can be closed over each widget's own types at runtime. The caption is the
    /// custom definition's name, or the caption of the registered element whose type matches the
    /// element's runtime type, with "Unknown Dashboard" as the fallback. The container's panel is
    /// added to _panels so that Refresh and Shutdown reach it.
    /// </summary>
    private FrameworkElement CreateElement<TWidget, TProperties>(DynamicFormDesignGrid grid, DFLayoutElement<TProperties> element)
        where TWidget : FrameworkElement, IDashboardWidget<TProperties>, new()
        where TProperties : IConfigurationSettings, IDashboardProperties, new()
    {
        string widgetName;
        
        if (element is CustomDashboardElement customDashboardElement)
        {
            var config = new GlobalConfiguration<GlobalUtilityDashboardSettings>();
            var settings = config.Load();

            var dashboard = settings.CustomDashboards.FirstOrDefault(x => x.ID == customDashboardElement.Properties.DashboardID);

            widgetName = dashboard?.Name ?? "Unknown Dashboard";
        }
        else
        {
            // Searches all registered elements here, whereas OnCreateElement only matches visible
            // ones.
            widgetName =  UtilityDashboard.GetDashboardElements().Where(x => x.DashboardElement == element.GetType()).FirstOrDefault()?.WidgetCaption ?? "Unknown Dashboard";
        }
        
        var container = DashboardContainer.Create<TWidget, TProperties>(element, widgetName);
        _panels.Add(container.Panel);
        return container;
    }

    /// <summary>
    /// Panels of widgets created since the last ShutdownPanels. CreateElement fills it, and it is
    /// cleared only when no panel cancels shutdown.
    /// </summary>
    private List<ICorePanel> _panels = new List<ICorePanel>();

    /// <summary>
    /// Resolves the private generic CreateElement by reflection and closes it over a widget type
    /// and a properties type. Custom dashboard elements use CustomDashboardWidget and
    /// CustomDashboardProperties. Other elements use the visible registration whose
    /// DashboardElement equals the element's runtime type. An element with no visible registration
    /// gets a plain Border with the workspace background instead, and no panel is recorded.
    /// </summary>
    private FrameworkElement OnCreateElement(object sender, DynamicFormCreateElementArgs e)
    {
        var method = typeof(UtilityDashboardPanel).GetMethod(nameof(CreateElement), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        if (e.Element is CustomDashboardElement)
        {
            method = method.MakeGenericMethod(typeof(CustomDashboardWidget),
                typeof(CustomDashboardProperties));
        }
        else
        {
            var dashboard = UtilityDashboard.GetVisibleDashboardElements()
                .Where(x => x.DashboardElement == e.Element.GetType())
                .FirstOrDefault();
            
            if (dashboard == null)
                return new Border()
                {
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Colors.Gray),
                    BorderThickness = new Thickness(0),
                    Margin = new Thickness(0),
                    Background = ObmeLor.WPF.Themes.ThemeManager.WorkspaceBackgroundBrush,
                };
            method = method.MakeGenericMethod(dashboard.Widget, dashboard.Properties);
        }

        // The arguments match CreateElement's parameters in order: the sending grid, then the
        // layout element.
        return method.Invoke(this, new object[]{ sender, e.Element }) as FrameworkElement;
    }

    /// <summary>
    /// Registers every visible built-in element, then one entry per custom definition. Each custom
    /// entry carries its definition as the tag used by AddCustom_Click and is grouped under Group
    /// through NotWhiteSpaceOr with "Custom" as the fallback. A "Create New" action comes last.
    /// </summary>
    private void AddCustomDashboardsToGrid(DynamicFormDesignGrid grid, List<CustomDashboardDefinition> customDashboards)
    {
        foreach (var element in UtilityDashboard.GetVisibleDashboardElements())
        {
            grid.AddElementType(element.DashboardElement, element.WidgetCaption, element.GroupCaption, true, true);
        }
        
        foreach (var dashboard in customDashboards)
        {
            grid.AddElementType<CustomDashboardDefinition>(
                typeof(CustomDashboardElement),
                dashboard.Name,
                dashboard.Group.NotWhiteSpaceOr("Custom"),
                dashboard, AddCustom_Click, true, true);
        }

        grid.AddElementAction<object>("Create New", Lucide.circle_plus, "", null, CreateNewCustom_Click); 
    }

    /// <summary>
    /// Clearing existing types and actions before re-adding keeps edited or new definitions from
    /// appearing twice; Grid.Refresh then redraws with the new list.
    /// </summary>
    private void UpdateCustomDashboardList()
    {
        var config = new GlobalConfiguration<GlobalUtilityDashboardSettings>();
        var settings = config.Load();
        var customDashboards = settings.CustomDashboards;
        Grid.ClearElementTypesAndActions();
        AddCustomDashboardsToGrid(Grid, customDashboards);
        Grid.Refresh();
    }

    /// <summary>
    /// The element stores only the definition's ID; name and layout are looked up in global
    /// settings whenever the element is created or edited.
    /// </summary>
    private DFLayoutElement AddCustom_Click(CustomDashboardDefinition dashboard)
    {
        return new CustomDashboardElement
        {
            Properties = new CustomDashboardProperties
            {
                DashboardID = dashboard.ID
            }
        };
    }

    /// <summary>
    /// Opens the editor on an empty dashboard named "New Dashboard" in group "Custom". On save, the
    /// definition gets a fresh Guid and is appended to the stored settings, which are then saved.
    /// The palette is rebuilt, and an element pointing at the new definition is returned for the
    /// grid to place. A cancelled dialog returns null.
    /// </summary>
    private DFLayoutElement CreateNewCustom_Click(object tag)
    {
        var editor = new DynamicDashboardEditor(new ObmeLor.Wpf.Dashboard.DynamicDashboard());
        editor.DashboardName = "New Dashboard";
        editor.DashboardGroup = "Custom";
        
        var dialog = new DynamicContentDialog(editor)
        {
            Title = "Create new dashboard",
            SizeToContent = SizeToContent.Height,
        };
        dialog.CanSave = true;
        if (dialog.ShowDialog() == true)
        {
            var config = new GlobalConfiguration<GlobalUtilityDashboardSettings>();
            var settings = config.Load();

            var def = new CustomDashboardDefinition()
            {
                Layout = DynamicDashboardUtils.Serialize(editor.GetDashboard()),
                Name = editor.DashboardName,
                Group = editor.DashboardGroup,
                ID = Guid.NewGuid()
            };
            
            settings.CustomDashboards.Add(def);
            
            config.Save(settings);

            var newElement = new CustomDashboardElement();
            newElement.Properties = new CustomDashboardProperties()
            {
                DashboardID = def.ID 
            };

            UpdateCustomDashboardList();
            return newElement;
        }
        return null;
    }

    public string SectionName => "Dashboards";

    public event DataModelUpdateEvent OnUpdateDataModel;

    public void CreateToolbarButtons(IPanelHost host)
    {
    }

    public DataModel DataModel(Selection selection) => new EmptyDataModel();

    public void Heartbeat(TimeSpan time)
    {
    }

    public Dictionary<string, object[]> Selected()
    {
       return new();
    }

    /// <summary>
    /// Shows a new panel for the dashboard in a 1200 by 800 dialog, in design mode from the start.
    /// Design runs before Setup, so there are no panels to shut down yet. Because Shutdown writes
    /// the layout into the dashboard when closing in design mode, an unsaved dialog ends with
    /// CancelChanges on the dashboard and returns false. A saved dialog passes the dashboard to
    /// saveDashboard and returns true.
    /// </summary>
    public static bool Design(Dashboard dashboard, Action<Dashboard> saveDashboard)
    {
        var panel = new UtilityDashboardPanel();
        panel.Dashboard = dashboard;
        panel.Design();
        panel.Setup();
        var dialog = new DynamicContentDialog(panel);
        dialog.Width = 1200d;
        dialog.Height = 800d;
        dialog.Title = "Dashboard (" + dashboard.Name + ") - Design";
        // The extra button toggles between preview and design and relabels itself to name the mode
        // it will switch to next.
        dialog.ExtraButtons.Add(new DynamicContentDialog.ExtraButton("Preview", 
            (button) =>
            {
                if (panel.IsDesigning)
                {
                    panel.Preview();
                    button.Content = "Design";
                }
                else
                {
                    panel.Design();
                    button.Content = "Preview";
                }
            }));

        dialog.Loaded += (o, e) => panel.Refresh();
        // Passing the closing event's arguments lets any panel cancel the dialog close.
        dialog.Closing += (o, e) => panel.Shutdown(e);

        panel.OnChanged += () =>
        {
            dialog.CanSave = true;
        };

        if (dialog.ShowDialog() == true)
        {
            saveDashboard(dashboard);
            return true;
        }
        dashboard.CancelChanges();
        return false;
    }
}
