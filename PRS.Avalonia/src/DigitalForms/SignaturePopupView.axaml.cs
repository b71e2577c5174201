/*
 * Code-behind for the signature popup. When a SignaturePopupViewModel becomes the data context,
 * the view gives it a callback that saves the canvas image and loads any existing signature onto
 * the canvas. The clear button wipes the canvas.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace PRS.Avalonia.DigitalForms
{
    public partial class SignaturePopupView : UserControl
    {
        public SignaturePopupView()
        {
            InitializeComponent();            
        }

        protected override void OnDataContextChanged(System.EventArgs e)
        {
            base.OnDataContextChanged(e);
            
            if (DataContext is SignaturePopupViewModel vm)
            {
                // Confirm in the view model closes with this callback's image; without it, Confirm
                // closes with null.
                vm.GetImage = () => Canvas.SaveImage();
                
                if (vm.ExistingSignature != null)
                {
                    Canvas.LoadImage(vm.ExistingSignature);
                }
            }
        }

        private void Clear_Click(object? sender, RoutedEventArgs e)
        {
            Canvas.Clear();
        }
    }
}
