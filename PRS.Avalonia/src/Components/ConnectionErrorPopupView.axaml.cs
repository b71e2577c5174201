/*
 * Runs a loader and, if it throws, shows a connection-error popup whose Retry reconnects and
 * reruns the same loader, while Close gives up. All attempts share one TaskCompletionSource, so
 * the first caller gets true once any load succeeds, or false when the user closes the popup.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Components
{
    public partial class ConnectionErrorPopupView : UserControl
    {
        public ConnectionErrorPopupView()
        {
            InitializeComponent();
        }
    }

    public partial class ConnectionErrorPopupViewModel: PopupViewModel<bool>
    {
        public Func<Task> RetryAction;
        
        [RelayCommand]
        private async Task Retry()
        {
            ProgressVisible = true;
            DataAccess.Reconnect();
            // Closing with true first makes the waiting caller skip its false result and keep
            // awaiting the shared source, which the retried call completes.
            Close(true);
            await RetryAction();
        }
    
        [RelayCommand]
        private void ClosePopup()
        {
            Close(false);
        }


        public static async Task<bool> ConnectionErrorScreenIfFail<TModel>(TModel model, Func<Task> Loader, TaskCompletionSource<bool> source = null)
            where TModel : ViewModelBase
        {
            // Only the first call creates the source; each retry passes it on.
            source ??= new TaskCompletionSource<bool>();

            try
            {
                await Loader();
                model.ProgressVisible = false;
                source.SetResult(true);
            }
            catch (Exception ex)
            {
                model.ProgressVisible = false;
                if (!await Navigation.Popup<ConnectionErrorPopupViewModel, bool>(popupModel => { popupModel.RetryAction = () => ConnectionErrorScreenIfFail(model, Loader, source); }, true))
                {
                    source.SetResult(false);
                }
            }

            // After a retry, this waits for the nested attempt's outcome.
            return await source.Task;
        }
    }
}
