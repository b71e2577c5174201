/*
 * User control for one regroup-window page that toggles a selected state on mouse down. Setting
 * Selected refreshes the two bound brush properties, tinting the border and background light blue,
 * then raises OnSelected so a listener can track which pages are chosen.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PrivaTor.Panels.DataEntry
{
    public partial class DocumentPage : UserControl, INotifyPropertyChanged
    {
        private static readonly Brush SelectedBorderBrush = new SolidColorBrush(Colors.LightBlue);

        /// <summary>
        /// Alpha 128 of 255 gives roughly half opacity over the same light blue as the border.
        /// </summary>
        private static readonly Brush SelectedBackgroundBrush =
            new SolidColorBrush(Color.FromArgb(128, Colors.LightBlue.R, Colors.LightBlue.G, Colors.LightBlue.B));

        private static readonly Brush TransparentBrush = new SolidColorBrush(Colors.Transparent);

        public DataEntryReGroupWindow.Page Page { get; set; }

        public Brush SelectionBorder => Selected ? SelectedBorderBrush : TransparentBrush;

        public Brush SelectionBackground => Selected ? SelectedBackgroundBrush : TransparentBrush;

        private bool selected;

        public bool Selected
        {
            get => selected;
            set
            {
                // Every set, even to the same value, re-raises both brush notifications and
                // OnSelected.
                selected = value;
                OnPropertyChanged("SelectionBorder");
                OnPropertyChanged("SelectionBackground");
                OnSelected?.Invoke(this, Selected);
            }
        }

        public delegate void OnSelectedHandler(DocumentPage page, bool selected);

        public event OnSelectedHandler? OnSelected;

        public DocumentPage(DataEntryReGroupWindow.Page page)
        {
            Page = page;
            // Page is assigned before InitializeComponent, so it already holds its value while the
            // markup is loaded.
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string name = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Each press flips the state, so a second click deselects the page.
            Selected = !Selected;
        }
    }
}
