/*
 * Dialog for drawing a signature on an ink canvas, optionally with a name field, starting from an
 * existing image when one is given. IsEmpty tracks whether the canvas holds anything: it is true
 * when no image was supplied or after Clear, and false once a stroke is drawn. On OK the name is
 * checked first. A non-empty canvas is then encoded as PNG and passed to
 * ImageUtils.BitmapImageFromStream, whose result becomes Image. Image stays null for an empty
 * canvas.
 */
using System;
using System.IO;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Interaction logic for SignaturePadWindow.xaml
    /// </summary>
    public partial class SignaturePadWindow : ThemableWindow
    {
        /// <summary>
        /// Handlers return false to keep the dialog open. With several handlers attached, only the
        /// last one's result is used.
        /// </summary>
        public event Func<string, bool> ValidateName;
        
        public SignaturePadWindow(ImageSource source, bool hasName = false)
        {
            InitializeComponent();
            if (!hasName)
            {
                NameContainer.Visibility = Visibility.Collapsed;
            }
        
            if (source != null)
            {
                var image = new Image();
                image.Source = source;
                Editor.Children.Add(image);
            }

            IsEmpty = (source == null);
        }
    
        public BitmapSource Image { get; private set; }

        public string SignatureName
        {
            get
            {
                return NameEditor.Text;
            }
        }

        private bool IsEmpty;
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (ValidateName != null && !ValidateName(SignatureName)) return;
            if (IsEmpty)
                Image = null;
            else
            {
                
                // Renders a fixed 400 by 400 area at 96 DPI, so anything drawn outside that area
                // is cut off.
                RenderTargetBitmap bitmap = new RenderTargetBitmap(400,400, 96,96, PixelFormats.Default);
                bitmap.Render(Editor);
            
                using(MemoryStream ms = new MemoryStream())
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    encoder.Save(ms);
                    Image = WPF.ImageUtils.BitmapImageFromStream(ms);
                }
            }
            DialogResult = true;


        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            Editor.Strokes.Clear();
            Editor.Children.Clear();
            IsEmpty = true;
        }

        private void Editor_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
        {
            IsEmpty = false;
        }
    }
}
