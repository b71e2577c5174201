/*
 * Window that holds a bindable collection of page images and can notify bindings when its
 * properties change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace PrivaTor.Panels.DataEntry
{
    public partial class DataEntryDocumentWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Adding or removing images notifies bound views through the collection itself, without
        /// PropertyChanged.
        /// </summary>
        public ObservableCollection<ImageSource> Images { get; set; } = new ObservableCollection<ImageSource>();

        public DataEntryDocumentWindow()
        {
            InitializeComponent();
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
