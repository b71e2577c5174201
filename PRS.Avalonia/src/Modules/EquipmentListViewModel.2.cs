/*
 * Lists the equipment returned by the client's NotPPMed call, reloading it on each keep-alive
 * load, and opens the equipment details module for a chosen item.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules
{
    public partial class EquipmentListViewModel : ModuleViewModel
    {
        [ObservableProperty]
        private EquipmentModel _equipment;

        public IAsyncRelayCommand<EquipmentShell> StartEquipmentCommand { get; }
        public IAsyncRelayCommand<EquipmentShell> EquipmentStoppedCommand { get; }

        public EquipmentListViewModel()
        {
            _equipment = new EquipmentModel();
        }

        /// <summary>
        /// The base load runs first; only a keepAlive load fetches, and the whole Equipment model
        /// is then replaced by the result.
        /// </summary>
        protected override async Task Load(bool keepAlive, CancellationToken cancellationToken)
        {
            await base.Load(keepAlive, cancellationToken);
            try
            {
                if (keepAlive)
                {
                    var client = GetClient<EquipmentClient>();

                    Equipment = await client.NotPPMed(cancellationToken);
                }
            }
            catch(Exception e)
            {
                await FeedbackAsync("Failed to load equipment", e.Message);
            }
        }
        
        [RelayCommand]
        private void SelectEquipment(EquipmentShell equipment)
        {
            if (equipment is null)
                return;
            
            // The callback sets the details module's Shell to the chosen shell.
            _ = SwitchModulesAsync<EquipmentDetailsViewModel, EquipmentModel, Selnoto.Classes.Equipment>(equipment, (shell, details) => details.Shell = shell);
        }
    }
}
