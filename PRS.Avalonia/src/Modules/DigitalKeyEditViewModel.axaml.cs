/*
 * Holds the observable warning, contact and equipment state for editing a digital key, starting
 * with an empty EquipmentModel and exposing reset-device and select-equipment commands as get-only
 * properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Core;
using System.ComponentModel.Design;
using Avalonia.Controls;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Converters;

namespace PRS.Avalonia.Modules
{
    public partial class DigitalKeyEditViewModel
    {
        [ObservableProperty]
        private string _warning;

        [ObservableProperty]
        private string _contact;

        [ObservableProperty]
        private EquipmentModel _equipment;

        public IAsyncRelayCommand ResetDeviceCommand { get; }
        public IRelayCommand<EquipmentShell> SelectEquipmentCommand { get; }

        public DigitalKeyEditViewModel()
        {
            // Created up front so Equipment is not null before its first assignment.
            _equipment = new EquipmentModel();
        }
        
    }
}
