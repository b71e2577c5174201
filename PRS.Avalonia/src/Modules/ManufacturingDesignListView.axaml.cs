/*
 * Code-behind that caches its view model on each data context change and answers the list view's
 * shell filter by passing setout shells to that model.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Layout;

using Avalonia.Markup.Xaml;
using Avalonia.Styling;

using PRS.Avalonia.Components.ListView;

namespace PRS.Avalonia.Modules;

public partial class ManufacturingDesignListView : UserControl
{
    ManufacturingDesignListViewModel Model;
    
    public ManufacturingDesignListView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // A context of any other type leaves Model null.
        Model = DataContext as ManufacturingDesignListViewModel;
    }

    private bool ListView_FilterShell(ObmeLor.Avalonia.IShell shell)
    {
        if (shell is not SetoutShell sh)
            return false;
        
        // With no model yet, or for any non-setout shell, the shell is filtered out.
        return Model?.FilterShell(sh) ?? false;
    }
}
