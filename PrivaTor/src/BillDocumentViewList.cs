/*
 * Shows the documents linked to supplier bills in a preview list. Document data is loaded through
 * the shared bill panel cache, and each link is identified both by its own ID and by the ID of the
 * document it points to.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;

using Selnoto.Classes;

using ObmeLor.DynamicGrid;

using ObmeLor.Clients;

using ObmeLor.Wpf;
using ObmeLor.Core;

namespace PrivaTor
{
    
    public class BillDocumentViewList: DocumentViewList<BillDocument>
    {
        protected override IEnumerable<Document> LoadDocuments(IEnumerable<Guid> ids)
        {
            return BillPanelDocumentCache.Cache.LoadDocuments(ids, true);
        }

        protected override Guid GetID(BillDocument document)
        {
            return document.ID;
        }

        protected override Guid GetDocumentID(BillDocument document)
        {
            return document.Document.ID;
        }

        protected override string GetDocumentFileName(IEnumerable<BillDocument> documents, Document document)
        {
            // Searches the Documents property rather than the passed-in list, and takes the first
            // link whose document ID matches. If no link matches, the name is an empty string.
            var bdoc = Documents.FirstOrDefault(x => x.Document.ID == document.ID);
            return bdoc?.Document.FileName ?? "";
        }
    }
}
