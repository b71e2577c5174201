/*
 * Holds the delivery items shown in a feature popup, created as an empty DeliveryItemModel so the
 * property is set from construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules
{
    public partial class FeaturePopupViewModel : PageContentViewModel
    {
        [ObservableProperty]
        private DeliveryItemModel _deliveryItems;

        public FeaturePopupViewModel() : base()
        {
            _deliveryItems = new DeliveryItemModel();
        }
        
    }
}
