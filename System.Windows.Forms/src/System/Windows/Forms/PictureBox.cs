/*
 * Shows a System.Drawing image inside a WPF Image element hosted by a ContentControl. Setting
 * Image hands the picture to the WPF element through Helper.GetImage. Setting SizeMode maps the
 * mode onto the element's Stretch and alignment. Both setters end in UpdateAutoSize, which resizes
 * the whole control to the image only in AutoSize mode.
 */
using System.ComponentModel;
using System.Drawing;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a Windows picture box control for displaying an image.
    /// </summary>
    public class PictureBox : Control, ISupportInitialize
    {
        #region Private Fields

        private Wpf.Controls.Image imageControl;
        /// <summary>
        /// Kept alongside imageControl so the getter returns the same object the caller set, and so
        /// UpdateAutoSize can read its pixel size.
        /// </summary>
        private Image image;
        private PictureBoxSizeMode sizeMode;

        #endregion Private Fields

        #region Protected Properties

        /// <summary>
        /// The WPF Control.
        /// </summary>
        protected new Wpf.Controls.ContentControl control { get; }

        #endregion Protected Properties      

        #region Public Properties

        /// <summary>
        /// Gets or sets the image.
        /// </summary>
        public Image Image
        {
            get { return image; }
            set
            {
                image = value;
                // The field is assigned first because UpdateAutoSize reads the Image property.
                imageControl.Source = Helper.GetImage(value, 0f, 0f);
                UpdateAutoSize();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating how an image is positioned within <see cref="PictureBox"/>.
        /// </summary>
        public PictureBoxSizeMode SizeMode
        {
            get { return sizeMode; }
            set
            {
                sizeMode = value;
                // StretchImage fills and distorts, Zoom keeps the aspect ratio, and Normal,
                // CenterImage and AutoSize draw at natural size.
                imageControl.Stretch = sizeMode switch
                {
                    PictureBoxSizeMode.StretchImage => Wpf.Media.Stretch.Fill,
                    PictureBoxSizeMode.Zoom => Wpf.Media.Stretch.Uniform,
                    _ => Wpf.Media.Stretch.None,
                };

                // Normal pins the image to the top-left corner and CenterImage centres it.
                // StretchImage, Zoom and AutoSize stretch the element so their Stretch mode or the
                // resized control decides the layout.
                if (sizeMode == PictureBoxSizeMode.Normal)
                {
                    imageControl.HorizontalAlignment = Wpf.HorizontalAlignment.Left;
                    imageControl.VerticalAlignment = Wpf.VerticalAlignment.Top;
                }
                else if (sizeMode == PictureBoxSizeMode.CenterImage)
                {
                    imageControl.HorizontalAlignment = Wpf.HorizontalAlignment.Center;
                    imageControl.VerticalAlignment = Wpf.VerticalAlignment.Center;
                }
                else
                {
                    imageControl.HorizontalAlignment = Wpf.HorizontalAlignment.Stretch;
                    imageControl.VerticalAlignment = Wpf.VerticalAlignment.Stretch;
                }
                UpdateAutoSize();
            }
        }

        #endregion Public Properties

        #region Private Methods

        private void UpdateAutoSize()
        {
            // In any other mode the control keeps its current size. A null image in AutoSize
            // shrinks it to 0 by 0.
            if (SizeMode == PictureBoxSizeMode.AutoSize)
            {
                Width = Image == null ? 0 : Image.Width;
                Height = Image == null ? 0 : Image.Height;
            }
        }

        #endregion Private Methods

        #region Public Methods

        /// <inheritdoc/>
        public void BeginInit()
        {
        }

        /// <inheritdoc/>
        public void EndInit()
        {
        }

        #endregion Public Methods

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PictureBox"/> class.
        /// </summary>
        public PictureBox()
        {
            imageControl = new Wpf.Controls.Image();
            // The ContentControl, not the Image, is passed to SetControl, so the image is laid out
            // inside it according to the alignment chosen in SizeMode.
            control = new Wpf.Controls.ContentControl();
            control.Content = imageControl;
            SetControl(control);
        }

        #endregion Public Constructors
    }
}
