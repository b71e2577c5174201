/*
 * Popup, stretched on both axes, that lists the delivery items linked to a map point feature.
 * Feature must be set before a refresh. On refresh, if the feature's Data is a list of shipment
 * IDs, a new DeliveryItemModel is built whose filter keeps items whose Shipment.ID is in that
 * list. The model is then reloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using Selnoto.Classes;
using Mapsui.Layers;
using BRIVOTO.Avalonia;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using PRS.Avalonia;

namespace BRIVOTO.Avalonia.Modules;

public partial class FeaturePopupView : UserControl
{
    public FeaturePopupView()
    {
        InitializeComponent();
    }
}

[ViewItem<ObservableObject>(Route = "Popup/Maps/Feature")]
public partial class FeaturePopupViewModel: PopupViewModel, IAlignedPopup
{
    public HorizontalAlignment HorizontalAlignment => HorizontalAlignment.Stretch;
    public VerticalAlignment VerticalAlignment => VerticalAlignment.Stretch;
    [ObservableProperty] private DeliveryItemModel _deliveryItems;
    [ObservableProperty] private PointFeature _feature;

    protected override async Task<TimeSpan> OnRefresh()
    {
        if (this.Feature.Data is List<Guid> ShipmentID)
        {
            // The filter is passed as a lambda, so it is rebuilt from the captured ShipmentID
            // array each time the model asks for it.
            this.DeliveryItems = new DeliveryItemModel(DataAccess, () => 
                FilterBuilder.InList(Filter<DeliveryItem>.Where(x => x.Shipment.ID), ShipmentID.ToArray()));
        }
        await Task.WhenAll(this.DeliveryItems.RefreshAsync(true));
        return TimeSpan.Zero;
    }
}
