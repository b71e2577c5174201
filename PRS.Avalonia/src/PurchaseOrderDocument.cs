/*
 * Binds purchase order documents to a repository and shell. The shell adds no members and takes
 * all its behaviour from EntityDocumentShell, parameterised by the purchase order, its link type
 * and the document type.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class PurchaseOrderDocumentModel : CoreRepository<PurchaseOrderDocumentModel, PurchaseOrderDocumentShell, PurchaseOrderDocument>
    {
        public PurchaseOrderDocumentModel(IModelHost host, Func<Filter<PurchaseOrderDocument>> filter) : base(host, filter)
        {
        }
    }
    
    public class PurchaseOrderDocumentShell : EntityDocumentShell<PurchaseOrderDocumentModel, PurchaseOrder, PurchaseOrderLink, PurchaseOrderDocument>
    {
    }
}
