/*
 * Signature editor page: the view holds an ink canvas, and when it is bound it gives its view
 * model a delegate that exports the canvas image. The view model's tick menu item runs Save, which
 * can check the entered name through a callback the caller supplies, then leaves the page and
 * passes the name and image to the SignatureSaved callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;

namespace PRS.Avalonia.DigitalForms
{
    public partial class DFSignaturePadEditorView : UserControl
    {
        public DFSignaturePadEditorView()
        {
            InitializeComponent();
        }


        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (DataContext is not DFSignaturePadEditorViewModel vm) return;
            // This lets the view model read the canvas image without holding a reference to the
            // view.
            vm.GetImage = GetImage;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            Canvas.Clear();
        }

        private byte[] GetImage()
        {
            return Canvas.SaveImage();
        }

        private void InkCanvasOnPressed(object sender, PointerPressedEventArgs e)
        {
            // Marking the press handled stops it from reaching parent controls while drawing.
            e.Handled = true;
        }
    }
    
    
    
    
    internal partial class DFSignaturePadEditorViewModel : PRS.Avalonia.Modules.ModuleViewModel
    {
        [ObservableProperty]
        private Func<string, Task<bool>> _validateName;
        [ObservableProperty]
        private Action<string, byte[]> _signatureSaved;
        
        [ObservableProperty]
        private Func<byte[]> _getImage;

        [ObservableProperty]
        private string _signatureName = "";

        public override string Title => "Edit Signature";

        public DFSignaturePadEditorViewModel()
        {
            PrimaryMenu.Add(new AvaloniaMenuItem(Images.tick, Save));
        }

        private async Task<bool> Save()
        {
            // A failed name check returns true without navigating, so the user stays on the page
            // to correct the name.
            if (ValidateName is not null)
            {
                var result = await ValidateName(SignatureName);
                if (result == false)
                {
                    return true;
                }
            }
            
            Navigation.Back();
            // The image is read after Navigation.Back. If no GetImage delegate is set, null is
            // passed on.
            var image = GetImage?.Invoke();
            
            SignatureSaved?.Invoke(SignatureName, image);

            return true;
        }
    }
}
