/*
 * Modal dialog window that shows a supplied FrameworkElement in its Presenter and closes with a
 * true or false DialogResult from its OK and Cancel buttons. The button strip can be collapsed
 * through ButtonsVisible, and CanSave is a dependency property so XAML can bind to it.
 * ExtraButtons holds caller-defined buttons whose clicks are routed back to each button's own
 * Action delegate.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// Interaction logic for DynamicContentDialog.xaml
/// </summary>
public partial class DynamicContentDialog : Window
{

    public static readonly DependencyProperty CanSaveProperty =
        DependencyProperty.Register("CanSave", typeof(bool), typeof(DynamicContentDialog));

    public bool CanSave
    {
        get => (bool)GetValue(CanSaveProperty);
        set => SetValue(CanSaveProperty, value);
    }

    /// <summary>
    /// Reads and writes the Buttons element's visibility directly; false collapses the strip so it
    /// takes no layout space.
    /// </summary>
    public bool ButtonsVisible
    {
        get => Buttons.Visibility == Visibility.Visible;
        set => Buttons.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public ObservableCollection<ExtraButton> ExtraButtons { get; } = new();

    public DynamicContentDialog(FrameworkElement element, bool buttonsVisible = true)
    {
        InitializeComponent();
        ButtonsVisible = buttonsVisible;
        this.Presenter.Content = element;
    }
    
    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        // In WPF, setting DialogResult on a window opened with ShowDialog closes it and makes
        // ShowDialog return this value.
        DialogResult = true;
    }
    
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // Each extra button's element carries its ExtraButton in Tag; clicks from elements without
        // one are ignored.
        if ((sender as FrameworkElement)?.Tag is not ExtraButton button)
            return;
        // The action receives its own ExtraButton, so it can change Content and any bound label
        // updates through PropertyChanged.
        button.Action?.Invoke(button);
    }

    public class ExtraButton : INotifyPropertyChanged
    {
        private string _content;
        
        public ExtraButton(string content, System.Action<ExtraButton> action)
        {
            _content = content;
            Action = action;
        }
            
        public string Content
        {
            get => _content;
            set
            {
                _content = value;
                OnPropertyChanged();
            }
        }

        public System.Action<ExtraButton> Action { get; set; }
            
        public event PropertyChangedEventHandler? PropertyChanged;
        
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
            
    }
}
