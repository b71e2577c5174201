/*
 * Shows the deliveries not yet completed, refreshing them from the delivery client on each
 * keep-alive and opening a details module for a chosen delivery.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules
{
    public partial class DeliveryListViewModel : CoreViewModel
    {
        [ObservableProperty] private DeliveryModel _deliveries;
        
        public DeliveryListViewModel()
        {
            _deliveries = new DeliveryModel();
        }
        
        /// <summary>
        /// Replaces the whole Deliveries model with the client's result; on any failure the
        /// previous model stays and the error message is shown as feedback.
        /// </summary>
        protected override async Task OnKeepAliveAsync(CancellationToken cancellationToken)
        {
            try
            {
                var client = GetClient<DeliveryClient>();
                Deliveries = await client.NotCompleted(cancellationToken);
            }
            catch (Exception e)
            {
                await FeedbackAsync("Failed To Obtain Deliveries", e.Message);
            }
        }
        
        [RelayCommand]
        public void SelectDelivery(DeliveryShell delivery)
        {
            // Null selections are ignored, so no details module is opened for them.
            if (delivery is null)
                return;
            
            _ = SwitchModulesAsync<DeliveryDetailsViewModel, DeliveryModel, Delivery>(delivery, (shell, details) => details.Shell = shell);
        }
    }
}
