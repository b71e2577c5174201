/*
 * Edits copies of stock transaction allocations in a popup: LoadFrom fills Allocations, Ok closes
 * the popup with the edited list as an array, and Cancel closes it with null.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using PRSClasses;

namespace PRS.Avalonia.Modules;

public partial class AllocationsEditorViewModel : BasePopupViewModel<StockTransactionAllocation[]>, IAlignedPopup
{
    public HorizontalAlignment HorizontalAlignment => HorizontalAlignment.Stretch;

    public VerticalAlignment VerticalAlignment => VerticalAlignment.Center;

    public void LoadFrom(StockTransactionAllocation[] source)
    {
        // Clearing first makes a repeated load replace the list rather than append to it; a null
        // source leaves it empty.
        Allocations.Clear();
        if (source is null)
            return;
        // Each entry is a new object, so edits in the popup leave the source array's items
        // unchanged.
        foreach (var allocation in source)
            Allocations.Add(new StockTransactionAllocation()
            {
                ID = allocation.ID,
                JobID = allocation.JobID,
                Description = allocation.Description,
                Quantity = allocation.Quantity,
                Maximum = allocation.Maximum
            });
    }
        
    [ObservableProperty] private ObservableCollection<StockTransactionAllocation> _allocations = new();

    [RelayCommand]
    private void Cancel()
    {
        base.Close(null);
    }

    [RelayCommand]
    private void Ok()
    {
        // ToArray snapshots the collection at the moment Ok is run.
        base.Close(Allocations.ToArray());
    }
}
