using System;
using System.Linq;
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;

namespace PRSStores
{
    /// <summary>
    /// Base for document-link stores: fills in a 256x256 JPEG thumbnail of the linked document
    /// before saving.
    /// </summary>
    public abstract class EntityDocumentStore<TEntityDocument, TEntity, TEntityLink> : BaseStore<TEntityDocument>
        where TEntityDocument : EntityDocument<TEntityLink>, new()
        where TEntity : Entity, new()
        where TEntityLink : EntityLink<TEntity>, new()
    {
        protected override void BeforeSave(TEntityDocument entity)
        {
            SaveThumbnail(entity);
            base.BeforeSave(entity);
        }

        /// <summary>
        /// Skips documents with no link, an existing thumbnail, or no data. A failed render is
        /// logged and the save goes ahead without a thumbnail.
        /// </summary>
        private void SaveThumbnail(TEntityDocument entity)
        {
            if (entity.Document.ID == Guid.Empty)
                return;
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
            // The check is on file extension only, case-insensitive; a file ending in "pdf" has
            // its first page rendered.
            if (documents.FileName.ToLower().EndsWith("pdf"))
            {
                try
                {
                    var pdf = new Syncfusion.Pdf.Parsing.PdfLoadedDocument(documents.Data);
                    var thumbnail = pdf.ExportAsImage(0, new System.Drawing.SizeF(256, 256), true);
                    var ms = new System.IO.MemoryStream();
                    thumbnail.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    entity.Thumbnail = ms.ToArray();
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
                    // Any other file is treated as an image; if it cannot be decoded, the
                    // exception is logged and ignored.
                    var bitmap = ObmeLor.WPF.ImageUtils.BitmapImageFromBytes(documents.Data);    
                    bitmap = ObmeLor.WPF.ImageUtils.Scale(bitmap, 256, 256);
                    entity.Thumbnail = ObmeLor.WPF.ImageUtils.ToArray<System.Windows.Media.Imaging.JpegBitmapEncoder>(bitmap);
                }
                catch( Exception e)
                {
                    Logger.Send(LogType.Information, UserID, e.Message);
                }
            }
        }
    }
}
