/*
 * Image version of the embedded-media field. It adds paperclip and rotate buttons to the base
 * control's button panel. It opens the full image in a viewer that can delete, edit and save it
 * only while the field is enabled. Its value is the saved document ID. The full image bytes may be
 * held in memory or fetched on demand through DigitalFormDocumentFactory.LoadDocument, both before
 * viewing and before rotating.
 */
using System;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

using CommunityToolkit.Mvvm.Input;

using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Platform;
using static ObmeLor.Avalonia.Platform.PlatformTools;
using ObmeLor.Core;

using PRS.Avalonia.Components;

namespace PRS.Avalonia.DigitalForms
{
    
    class DFEmbeddedImageFieldControl : DFEmbeddedMediaFieldControl<DFLayoutEmbeddedImage, DFLayoutEmbeddedImageProperties, Guid>
    {

        protected override bool DisableLibrary => Field.Properties.DisableLibrary;

        protected override bool IsVideo => false;

        /// <summary>
        /// Returns Guid.Empty until an ID exists. An ID is set by SetValue, a loaded value, or
        /// GetSerializedValue saving the data.
        /// </summary>
        public override Guid GetValue()
        {
            return _value.ID;
        }

        /// <summary>
        /// The new value carries only an ID, with no data or thumbnail, so nothing is shown for it
        /// at this point.
        /// </summary>
        public override void SetValue(Guid value)
        {
            SetSerializedValue(new DFLayoutEmbeddedMediaValue() { ID = value });
        }

        protected override Control Create()
        {
            // base.Create builds the StackPanel that AddButton fills, so it must run first. The
            // paperclip button, when present, comes before the rotate button.
            var result = base.Create();

            if (!DisableLibrary)
                AddButton(Images.paperclip, SelectFile);

            AddButton(Images.rotate, RotateImage);

            return result;
        }

        private async void SelectFile()
        {
            // Any number of picked images are merged by CombineImages into one Data blob. A
            // cancelled pick returns no bytes and leaves the value unchanged.
            var bytes = await DFImageFilePicker.PickImages(false);
            if (bytes.Length > 0)
            {
                SetSerializedValue(new DFLayoutEmbeddedMediaValue() { Data = DFImageFilePicker.CombineImages(bytes) });
                ChangeField();
            }
        }

        protected override void ImageClicked()
        {
            // Nothing opens without a thumbnail. With no data and no ID, a click also does
            // nothing.
            if ((_value.Thumbnail != null) && (_value.Thumbnail.Length > 0))
            {
                if (_value.Data != null && _value.Data.Length > 0)
                {
                    Navigation.Navigate<ImageViewerViewModel>(CustomiseViewerModel);
                }
                else
                {
                    if (_value.ID != Guid.Empty)
                    {
                        // Navigation waits inside the load callback, so the viewer only opens once
                        // the full image has been fetched into _value.
                        DigitalFormDocumentFactory.LoadDocument(_value.ID, (data) =>
                        {
                            _value.Data = data;
                            Navigation.Navigate<ImageViewerViewModel>(CustomiseViewerModel);
                        });
                    }
                }
            }
        }

        private void CustomiseViewerModel(ImageViewerViewModel model)
        {
            model.Data = _value.Data;
            // When the field is disabled, the delete and save commands are withheld and editing is
            // turned off, so the viewer only displays.
            model.DeleteCommand = _isEnabled ? DeleteCommand : null;
            model.CanEdit = _isEnabled ? Field.Properties.Editable : false;
            model.SaveCommand = _isEnabled ? SaveCommand : null;
            model.CustomiseEditor = editor => editor.PrimaryBrush = new SolidColorBrush(Colors.Red);
        }

        /// <summary>
        /// Rotates both the thumbnail and the full image by 90 degrees so they stay in step. A full
        /// image held only as a saved document is loaded first, and the rotated image loses its ID
        /// so that it is saved again.
        /// </summary>
        private void RotateImage()
        {
            if (_value.Data == null && _value.ID != Guid.Empty)
            {
                // After loading, the method calls itself again. Data is now set, so the second
                // pass skips this branch and rotates. If the loaded data is empty, nothing is
                // rotated.
                DigitalFormDocumentFactory.LoadDocument(_value.ID, (data) =>
                {
                    if (data != null && data.Length > 0)
                    {
                        _value.Data = data;
                        RotateImage();
                    }
                });
                return;
            }
            // The thumbnail is rotated on its own rather than rebuilt from the rotated data.
            if (_value.Thumbnail != null)
                _value.Thumbnail = ImageTools.RotateImage(_value.Thumbnail, 90, 100);
            if (_value.Data != null)
            {
                _value.Data = ImageTools.RotateImage(_value.Data, 90, 100);
                _value.ID = Guid.Empty;
            }

            ChangeField();
            UpdateUI();
        }

        protected override Task<MobileDocument> CaptureMedia() => MobileDocument.From<MobileDocumentCameraSource>(App.TopLevel, PhotoUtils.CreateCameraOptions());

        protected override byte[] CreateThumbnail(byte[] data, int maxWidth = 256, int maxHeight = 256)
        {
            return ImageTools.CreateThumbnail(data, maxWidth, maxHeight);
        }

        protected override Task<MobileDocument> SelectMedia() => MobileDocument.From<MobileDocumentPhotoLibrarySource>(App.TopLevel, PhotoUtils.CreatePhotoLibraryOptions());
        
    }
}
