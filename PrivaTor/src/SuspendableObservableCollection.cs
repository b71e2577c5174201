/*
 * Lets callers batch edits: while SupressNotification is true every change event is swallowed and
 * only remembered, and turning the flag off raises a single Reset if anything was held back.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace PrivaTor
{
    public class SuspendableObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Set when a notification is dropped, so a Reset is raised only if something actually
        /// changed.
        /// </summary>
        private bool _notificationSupressed;
        private bool _supressNotification;
        public bool SupressNotification
        {
            get => _supressNotification;
            set
            {
                _supressNotification = value;
                if (!_supressNotification && _notificationSupressed)
                {
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    // Cleared after the Reset so later toggles of the flag do not repeat it.
                    _notificationSupressed = false;
                }
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (SupressNotification)
            {
                _notificationSupressed = true;
                return;
            }

            base.OnCollectionChanged(e);
        }
    }
}
