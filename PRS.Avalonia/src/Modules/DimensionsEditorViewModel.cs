/*
 * Drives a popup that edits quantity and dimensions for a product. Setting Product refreshes two
 * data models whose filters read the current product. It then picks the matching unit and the
 * first instance. Choosing an instance copies its values into editable fields. Ok closes with
 * those values, and Cancel closes with null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class DimensionsEditorViewModel : BasePopupViewModel<BaseDimensions>, IAlignedPopup
{
    [ObservableProperty] private Func<DimensionsEditorViewModel, Task>? _onClose;

    /// <summary>
    /// The popup stretches across the full width and is centred vertically, as reported through
    /// IAlignedPopup.
    /// </summary>
    public HorizontalAlignment HorizontalAlignment => HorizontalAlignment.Stretch;
    public VerticalAlignment VerticalAlignment => VerticalAlignment.Center;

    [ObservableProperty] private ProductInstanceModel _instances;
    [ObservableProperty] private ProductDimensionUnitModel _units;

    [ObservableProperty] private ProductDimensionUnitShell? _selectedUnit;

    [ObservableProperty] private ProductShell? _product;

    [ObservableProperty] private ProductInstanceShell? _selectedInstance;

    [ObservableProperty] private double _length;
    [ObservableProperty] private double _width;
    [ObservableProperty] private double _height;
    [ObservableProperty] private double _quantity;
    [ObservableProperty] private double _weight;

    public DimensionsEditorViewModel(): base()
    {
        // The filter lambda reads Product whenever it runs. With no product, every instance
        // matches; otherwise only instances whose Product.ID equals the current product's ID.
        Instances = new ProductInstanceModel(ViewModelBase.DataAccess, () =>
            Product == null
                ? new Filter<ProductInstance>().All()
                : FilterBuilder.IsEqualTo<ProductInstance, Guid>(Filter<ProductInstance>.Where(x => x.Product.ID), Product.ID), null);
        
        // Unlike instances, having no product yields no units. Otherwise the filter keeps the unit
        // whose ID equals the product's DimensionsUnitID.
        Units = new ProductDimensionUnitModel(ViewModelBase.DataAccess, () =>
            Product == null
                ? new Filter<ProductDimensionUnit>().None()
                : FilterBuilder.IsEqualTo<ProductDimensionUnit, Guid>(Filter<ProductDimensionUnit>.Where(x => x.ID), Product.DimensionsUnitID), null);
        
    }
    
    [RelayCommand]
    private async Task Cancel()
    {
        // Cancel passes null and Ok passes a filled BaseDimensions, so a null result marks
        // cancellation.
        Close(null);
    }

    [RelayCommand]
    private async Task Ok()
    {
        Close(new BaseDimensions()
        {
            Height = Height,
            Width = Width,
            Length = Length,
            Weight = Weight,
            Quantity = Quantity
        });
    }
    
    partial void OnProductChanged(ProductShell? value)
    {
        Instances.Refresh(false);
        Units.Refresh(false);
        SelectedUnit = Units.FirstOrDefault(x => x.ID == value?.DimensionsUnitID);
        // Selecting the first instance fires OnSelectedInstanceChanged, which loads its values
        // into the editable fields. An empty list selects null, and every field resets to 0.
        SelectedInstance = Instances.Items.FirstOrDefault();
    }

    partial void OnSelectedInstanceChanged(ProductInstanceShell? value)
    {
        Length = value?.Length ?? 0;
        Height = value?.Height ?? 0;
        Width = value?.Width ?? 0;
        Weight = value?.Weight ?? 0;
        Quantity = value?.Quantity ?? 0;
    }
}
