/*
 * Base store for document records attached to an entity. Before each save it fills in a missing
 * thumbnail by loading the linked document's data and file name through the Document sub-store.
 * PDF files are rendered from their first page and any other file is decoded as a bitmap; the
 * image is then shrunk and encoded. Conversion errors are logged and leave the thumbnail as it
 * was.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;
using SkiaSharp;

namespace PRSStores
{
    public abstract class EntityDocumentStore<TEntityDocument, TEntity, TEntityLink> : BaseStore<TEntityDocument>
        where TEntityDocument : EntityDocument<TEntityLink>, new()
        where TEntity : Entity, new()
        where TEntityLink : EntityLink<TEntity>, new()
    {
        protected override void BeforeSave(TEntityDocument entity)
        {
            // Runs before the base save so the generated thumbnail is stored with the record.
            SaveThumbnail(entity);
            base.BeforeSave(entity);
        }

        private void SaveThumbnail(TEntityDocument entity)
        {
            if (entity.Document.ID == Guid.Empty)
                return;
            // An existing non-empty thumbnail is kept; only a missing or empty one is generated.
            if (entity.Thumbnail?.Any() == true)
                return;
            var substore = FindSubStore<Document>();
            var doc = substore.Query(FilterBuilder.IsEqualTo(Filter<Document>.Where(x => x.ID), entity.Document.ID),
                Columns.None<Document>().Add(x => x.Data, x => x.FileName)
            );
            if (doc.Rows.Count == 0)
                return;
            var documents = doc.Rows.FirstOrDefault()?.ToObject<Document>();
            if (documents?.Data?.Any() != true)
                return;
            // Matches any file name ending in pdf in any letter case, with or without a dot.
            if (documents.FileName.ToLower().EndsWith("pdf"))
            {
                try
                {
                    using var page = PDFtoImage.Conversion.ToImage(documents.Data, 0);
                    entity.Thumbnail = Thumbnail(page);
                }
                catch (Exception e)
                {
                    Logger.Send(LogType.Information, UserID, e.Message);
                }
            }
            else
            {
                try
                {
                    using var bitmap = SKBitmap.Decode(documents.Data);
                    entity.Thumbnail = Thumbnail(bitmap);
                }
                catch( Exception e)
                {
                    Logger.Send(LogType.Information, UserID, e.Message);
                }
            }
        }

        /// <summary>
        /// Fits the image inside 256x256, keeping its aspect ratio (sizes truncated), as a JPEG.
        /// </summary>
        private static byte[] Thumbnail(SKBitmap bitmap)
        {
            // The smaller ratio bounds both sides: a 1024x512 image gives min(0.5, 0.25) = 0.25
            // and a 256x128 result.
            var scale = Math.Min(256F / bitmap.Height, 256F / bitmap.Width);
            using var scaled = bitmap.Resize(new SKImageInfo((int)(bitmap.Width * scale), (int)(bitmap.Height * scale)), new SKSamplingOptions(SKFilterMode.Linear));
            using var data = scaled.Encode(SKEncodedImageFormat.Jpeg, 75);
            return data.ToArray();
        }
    }
}
