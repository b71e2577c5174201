// Stand-in for Syncfusion.UI.Xaml.ImageEditor (Syncfusion.SfImageEditor.WPF, paid and not served): an image editor, so a plain stand-in that shows the image and offers no editing tools.
using System.Windows.Controls;
using System.Windows.Media;

namespace Syncfusion.UI.Xaml.ImageEditor
{
    public class ToolbarSettings
    {
        public bool IsToolbarVisiblity { get; set; } = true;
    }

    public class SfImageEditor : ContentControl
    {
        private readonly Image _image = new();
        public SfImageEditor() { Content = _image; }
        public ToolbarSettings ToolbarSettings { get; } = new();
        public ImageSource? ImageSource { get => _image.Source; set => _image.Source = value; }
    }
}
