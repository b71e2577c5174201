/*
 * Popup view models record that they were closed and close the active dialog session, if any; the
 * generic form stores a result first, so callers can read it with GetResult after closing.
 */
namespace PRS.Avalonia
{
    using ObmeLor.Avalonia;

    public abstract class PopupViewModel : ViewModelBase, IPopupViewModel
    {
        public bool IsClosed { get; private set; }

        public void Close()
        {
            IsClosed = true;
            DialogHostAvalonia.DialogHost.GetDialogSession()?.Close();
        }

        public void RequestClose()
        {
            Close();
        }
    }

    public abstract class PopupViewModel<TResult> : PopupViewModel, IPopupViewModel<TResult>
    {
        private TResult? _result;

        public TResult GetResult()
        {
            return this._result ?? default!;
        }
        public void Close(TResult result)
        {
            this._result = result;
            Close();
        }
    }
}
