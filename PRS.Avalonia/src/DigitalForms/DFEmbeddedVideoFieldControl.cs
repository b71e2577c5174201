/*
 * Video version of the embedded-media field. Its value is the raw video bytes, and its thumbnail
 * is made from the video itself. Tapping the preview does nothing, and capture and library picking
 * use the video sources.
 */
using System;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Media.Imaging;
using ObmeLor.Avalonia;
using static ObmeLor.Avalonia.Platform.PlatformTools;
using ObmeLor.Core;

namespace PRS.Avalonia.DigitalForms
{
    
    class DFEmbeddedVideoFieldControl : DFEmbeddedMediaFieldControl<DFLayoutVideoField, DFLayoutVideoFieldProperties, byte[]>
    {

        protected override bool DisableLibrary => Field.Properties.DisableLibrary;
        protected override bool IsVideo => true;

        public override byte[] GetValue()
        {
            // When no video is held, this returns an empty array instead of null.
            return _value.Data ?? Array.Empty<byte>();
        }

        public override void SetValue(byte[] value)
        {
            // Setting the bytes makes SetSerializedValue build a video thumbnail for the preview.
            // The new value has no ID, so it is saved on the next serialization.
            SetSerializedValue(new DFLayoutEmbeddedMediaValue() { Data = value });
        }

        protected override void ImageClicked()
        {
        }

        protected override Task<MobileDocument> CaptureMedia() => MobileDocument.From<MobileDocumentVideoSource>(App.TopLevel, new MobileDocumentVideoOptions());

        protected override byte[] CreateThumbnail(byte[] data, int maxWidth = 256, int maxHeight = 256)
        {
            return ImageTools.CreateVideoThumbnail(data, maxWidth, maxHeight);
        }

        protected override Task<MobileDocument> SelectMedia() => MobileDocument.From<MobileDocumentVideoLibrarySource>(App.TopLevel, new MobileDocumentVideoLibraryOptions());
    }
}
