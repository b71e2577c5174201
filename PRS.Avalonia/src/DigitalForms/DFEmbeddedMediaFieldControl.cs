/*
 * Base for fields that hold one photo or video. It builds a grid with a large image button beside
 * a column of capture, library and extra buttons. Every way of getting new media, whether camera,
 * library, editor save or delete, goes through SetSerializedValue, which stores the value,
 * rebuilds the thumbnail and refreshes the image, and then through ChangeField. GetSerializedValue
 * saves unsaved bytes as a document and caches the returned ID. Subclasses supply the media
 * sources, thumbnail maker and click behaviour.
 */
using System;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.Input;

using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.DigitalForms
{

    abstract partial class DFEmbeddedMediaFieldControl<TField, TProperties, TValue> : DigitalFormFieldControl<TField, TProperties, TValue, DFLayoutEmbeddedMediaValue>
        where TField : DFLayoutField<TProperties>, new()
        where TProperties : DFLayoutFieldProperties<TValue, DFLayoutEmbeddedMediaValue>, new()
    {

        private Button Button;
        
        private Image Image;

        private StackPanel StackPanel;

        /// <summary>
        /// This is the Auto column holding the camera, library and extra buttons. SetEnabled
        /// collapses it to hide them.
        /// </summary>
        private ColumnDefinition ButtonColumn;

        protected abstract bool DisableLibrary { get; }

        protected abstract bool IsVideo { get; }

        /// <summary>
        /// Set by UpdateUI from whether an image could be shown, not from whether _value holds
        /// data.
        /// </summary>
        private bool _isEmpty = true;

        protected bool _isEnabled = true;

        /// <summary>
        /// Shared with subclasses. It is replaced by each SetSerializedValue and changed in place
        /// by GetSerializedValue and the image subclass.
        /// </summary>
        protected DFLayoutEmbeddedMediaValue _value = new DFLayoutEmbeddedMediaValue();
        
        protected override Control Create()
        {
            var grid = new Grid();

            // Column 0 (star) holds the image button. Column 1 (Auto) holds the camera button in
            // row 0, the library button in row 1 and the extra-button panel in row 3. The image
            // button spans all four rows.
            AvaloniaUtils.AddColumn(grid, GridUnitType.Star, 1.0);
            ButtonColumn = AvaloniaUtils.AddColumn(grid, GridUnitType.Auto, 1.0);
            AvaloniaUtils.AddRow(grid, GridUnitType.Auto);
            AvaloniaUtils.AddRow(grid, GridUnitType.Auto);
            AvaloniaUtils.AddRow(grid, GridUnitType.Star);
            AvaloniaUtils.AddRow(grid, GridUnitType.Auto);

            Button = new Button{
                Padding = new Thickness(5),
                Command = ImageClickedCommand
            };
            Button.Classes.Add("Standard");

            Image = new Image();
            Button.Content = Image;

            var cameraButton = new Button
            {
                Content = new Image
                {
                    Source = IsVideo ? Images.camcorder : Images.camera,
                    Width = 25,
                    Height = 25
                },
                Command = CameraClickedCommand
            };
            cameraButton.Classes.Add("Standard");

            if (!DisableLibrary)
            {
                var pictureButton = new Button
                {
                    Content = new Image
                    {
                        Source = IsVideo ? Images.videolibrary : Images.photolibrary,
                        Width = 25,
                        Height = 25
                    },
                    Command = LibraryClickedCommand
                };
                pictureButton.Classes.Add("Standard");
                grid.AddChild(pictureButton, 1, 1, 1, 1);
            }

            StackPanel = new StackPanel { Orientation = Orientation.Horizontal };
            
            grid.AddChild(Button, 0, 0, 4, 1);
            grid.AddChild(cameraButton, 0, 1, 1, 1);
            grid.AddChild(StackPanel, 3, 1, 1, 1);
            return grid;
        }

        /// <summary>
        /// Call only after Create, which creates StackPanel. Every extra button shares
        /// ButtonClickedCommand, and the action to run is passed to it as the command parameter.
        /// </summary>
        protected void AddButton(IImage image, Action action)
        {
            var button = new Button
            {
                Content = new Image
                {
                    Source = image,
                    Width = 25,
                    Height = 25
                },
                CommandParameter = action,
                Command = ButtonClickedCommand
            };
            button.Classes.Add("Standard");
            StackPanel.Children.Add(button);
        }

        [RelayCommand]
        private void ButtonClicked(Action action)
        {
            action.Invoke();
        }

        [RelayCommand]
        private void Delete()
        {
            // A value that shows no image is left untouched. Otherwise it is replaced with a blank
            // value holding no ID, data or thumbnail.
            if (!_isEmpty)
            {
                SetSerializedValue(new DFLayoutEmbeddedMediaValue());
                ChangeField();
            }
        }

        [RelayCommand]
        private void Save(byte[] data) {
            // The edited bytes go into a fresh value with no ID, so the next GetSerializedValue
            // saves them as a new document.
            SetSerializedValue(new DFLayoutEmbeddedMediaValue() { Data = data});
            ChangeField();
        }

        [RelayCommand]
        private async Task CameraClicked()
        {
            var document = await CaptureMedia();
            // Cancelled or empty captures are ignored and the current media stays.
            if (document.Data != null && document.Data.Length > 0)
            {
                SetSerializedValue(new DFLayoutEmbeddedMediaValue() { Data = document.Data });
                ChangeField();
            }
        }

        [RelayCommand]
        private async Task LibraryClicked()
        {
            var document = await SelectMedia();
            if (document.Data != null && document.Data.Length > 0)
            {
                SetSerializedValue(new DFLayoutEmbeddedMediaValue() { Data = document.Data });
                ChangeField();
            }
        }

        protected abstract Task<MobileDocument> CaptureMedia();
        protected abstract Task<MobileDocument> SelectMedia();

        public override void SetBackground(IBrush brush, bool defaultColour)
        {
            Button.Background = brush;
        }

        [RelayCommand]
        protected abstract void ImageClicked();

        /// <summary>
        /// The passed object is kept and modified in place, not copied. Its thumbnail is rebuilt
        /// whenever data is present. Otherwise, as for a value loaded with only an ID and
        /// thumbnail, the given thumbnail is kept.
        /// </summary>
        public override void SetSerializedValue(DFLayoutEmbeddedMediaValue value)
        {
            _value = value;
            _value.Thumbnail = ((_value.Data != null) && (_value.Data.Length > 0)) ? CreateThumbnail(_value.Data) : _value.Thumbnail;
            UpdateUI();
        }

        protected void UpdateUI()
        {
            // For images, the full data is shown when present and the thumbnail otherwise. Videos
            // always show the thumbnail.
            var image = ImageUtils.ImageFromBytes((!IsVideo && (_value.Data != null && _value.Data.Length > 0)) ? _value.Data : _value.Thumbnail);
            Image.Source = image;
            _isEmpty = image == null;
        }

        protected abstract byte[] CreateThumbnail(byte[] data, int maxWidth = 256, int maxHeight = 256);

        public override DFLayoutEmbeddedMediaValue GetSerializedValue()
        {
            // Saving happens only once per set of bytes. The returned ID is stored in _value, so
            // later calls return it without saving again, until something clears the ID or
            // replaces the value.
            if (_value.Data != null && _value.Data.Length > 0 && _value.ID == Guid.Empty)
            {
                _value.ID = DigitalFormDocumentFactory.SaveDocument(_value.Data);
            }
            return _value;
        }

        protected override bool IsEmpty()
        {
            return _isEmpty;
        }

        public override void SetEnabled(bool enabled)
        {
            // Only the side buttons are hidden. The image button stays, and subclasses read
            // _isEnabled to limit what a click allows.
            ButtonColumn.Width = enabled ? GridLength.Auto : new GridLength(0, GridUnitType.Pixel);
            _isEnabled = enabled;
        }

        public override bool GetEnabled()
        {
            return _isEnabled;
        }
    }

}
