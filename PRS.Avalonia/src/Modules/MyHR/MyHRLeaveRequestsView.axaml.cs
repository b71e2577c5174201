/*
 * Code-behind that caches its data context as the leave-requests view model and hands list
 * filtering to it.
 */
namespace PRS.Avalonia.Modules.MyHR;

using global::Avalonia.Controls;
using ObmeLor.Avalonia;

public partial class MyHRLeaveRequestsView : UserControl
{

    private MyHRLeaveRequestsViewModel ViewModel;

    public MyHRLeaveRequestsView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        ViewModel = DataContext as MyHRLeaveRequestsViewModel;
    }

    /// <summary>
    /// When the data context isn't that view model, the cast leaves it null, so every shell passes
    /// the filter.
    /// </summary>
    private bool PrsListView_FilterShell(IShell shell) => ViewModel?.FilterShell(shell) ?? true;
}
