/*
 * Holds digital key rows as observable models and exposes them to the list view as one array. Each
 * DigitalKeyDisplay field generates a property that raises change notification for bound rows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Core;
using System;
using Avalonia.Media;
using Avalonia.Threading;
using ObmeLor.Avalonia;

namespace PRS.Avalonia.Modules
{
    public partial class DigitalKeyDisplay : Model
    {
        [ObservableProperty]
        private Guid _id;
        
        [ObservableProperty]
        private string? _code;

        [ObservableProperty]
        private string? _description;

        [ObservableProperty]
        private byte? _status;
        
        [ObservableProperty]
        private bool _active;
    }
    
    public partial class DigitalKeyListViewModel : CoreViewModel
    {
        /// <summary>
        /// Only replacing the whole array raises a change notification for Keys; editing elements
        /// in place does not.
        /// </summary>
        [ObservableProperty]
        private DigitalKeyDisplay[] _keys;

        public IRelayCommand<DigitalKeyDisplay> ConfigureCommand { get; }
        public IAsyncRelayCommand<DigitalKeyDisplay> StartCommand { get; }
        
        public DigitalKeyListViewModel()
        {
            // Starts empty so bindings never see a null array.
            _keys = Array.Empty<DigitalKeyDisplay>();
        }
    }
}
