/*
 * Shows a captured signature in an image field with two buttons: Clear resets it, and Edit opens
 * SignaturePadWindow so the user can draw it. The _isEmpty flag records whether Image holds a real
 * signature or only the placeholder from CreateEmptySignature. Every path that changes
 * Image.Source also sets the flag. GetValue, GetSerializedValue and IsEmpty read the flag rather
 * than inspecting the picture. Create must run first, because it builds the Grid and Image that
 * every other member uses.
 */
using System.Windows;
using System.Windows.Controls;

using ObmeLor.Core;
using ObmeLor.WPF;

using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;

namespace ObmeLor.DynamicGrid
{
    public class DFSignatureControl : DynamicFormFieldControl<DFLayoutSignaturePad, DFLayoutSignaturePadProperties, byte[], byte[]>
    {
        /// <summary>
        /// Starts true because Create shows the placeholder. It is handed to SaveImageToBytes along
        /// with the image, so the helper knows whether the picture is only the placeholder.
        /// </summary>
        private bool _isEmpty = true;
        private Grid Grid;
        private Image Image;


        protected override FrameworkElement Create()
        {

            Grid = new Grid();
            // One star column takes the image, and two auto columns size to the Clear and Edit
            // buttons. The auto second row holds the buttons; OnPropertyChanged collapses it when
            // the control is disabled.
            Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            Grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            Grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

            Image = new Image()
            {
                StretchDirection = StretchDirection.DownOnly,
                Source = EmbeddedImageUtilities.CreateEmptySignature()
            };

            var signatureClear = new Button
            {
                Content = "Clear",
                Margin = new Thickness(0, 5, 5, 0),
                Width = 60,
                Height = 35,
                Tag = Image
            };
            signatureClear.Click += SignatureClear_Click;


            var signatureEdit = new Button
            {
                Content = "Edit",
                Margin = new Thickness(0, 5, 0, 0),
                Width = 60,
                Height = 35,
                Tag = Image
            };
            signatureEdit.Click += SignatureEdit_Click;

            // The image spans all three columns of the top row. The buttons share the bottom row
            // in the two auto columns.
            WPFUtils.SetGridPosition(Image, 0, 0, 1, 3);
            WPFUtils.SetGridPosition(signatureClear, 1, 1, 1, 1);
            WPFUtils.SetGridPosition(signatureEdit, 1, 2, 1, 1);

            Grid.Children.Add(Image);
            Grid.Children.Add(signatureClear);
            Grid.Children.Add(signatureEdit);

            return Grid;
        }

        public override byte[] GetSerializedValue()
        {
            return EmbeddedImageUtilities.SaveImageToBytes(Image, _isEmpty, new System.Windows.Media.Imaging.PngBitmapEncoder());
        }

        public override void SetSerializedValue(byte[] value)
        {
            SetValue(value);
        }

        private void SignatureClear_Click(object sender, RoutedEventArgs e)
        {
            // Because of this guard, clearing an already empty pad raises no ChangeField.
            if (!_isEmpty)
            {
                Image.Source = EmbeddedImageUtilities.CreateEmptySignature();
                _isEmpty = true;
                ChangeField();
            }
        }

        private void SignatureEdit_Click(object sender, RoutedEventArgs e)
        {
            // When the field is empty, null is passed instead of the placeholder, so the dialog
            // opens blank rather than showing the placeholder as a signature.
            var dialog = new SignaturePadWindow(_isEmpty ? null : Image.Source, false);

            // ShowDialog returns bool?. A null result counts as a cancel and leaves the field
            // unchanged.
            if (dialog.ShowDialog() ?? false)
            {
                // A dialog that returns no image resets the field to the placeholder and marks it
                // empty.
                Image.Source = dialog.Image ?? EmbeddedImageUtilities.CreateEmptySignature();
                _isEmpty = dialog.Image == null;
                ChangeField();
            }
        }

        public override byte[] GetValue()
        {
            // Unlike GetSerializedValue, this method turns a null from the save helper into an
            // empty array.
            return EmbeddedImageUtilities.SaveImageToBytes(Image, _isEmpty, new System.Windows.Media.Imaging.PngBitmapEncoder())
                   ?? [];
        }

        public override void SetValue(byte[] value)
        {
            // CreateEmptySignature is passed as a method group for the helper to call. The
            // helper's bool result is negated, so a successful load marks the field as filled.
            _isEmpty = !EmbeddedImageUtilities.LoadImageFromData(Image, value, EmbeddedImageUtilities.CreateEmptySignature);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == IsEnabledProperty)
            {
                // Hides Clear and Edit while the control is disabled by setting the button row's
                // height to zero. This depends on Grid having been built by Create.
                Grid.RowDefinitions[1].Height = ((bool)e.NewValue) ? GridLength.Auto : new GridLength(0);
            }
        }

        protected override bool IsEmpty()
        {
            return _isEmpty;
        }
    }
}
