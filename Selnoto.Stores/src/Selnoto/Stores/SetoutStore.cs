/*
 * Store for setouts. It can link an optimisation document to a setout and removes tracking kanban
 * links before a setout is deleted.
 */
namespace Selnoto.Stores
{
    using Classes;

    using ObmeLor.Core;
    using ObmeLor.Database;

    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class SetoutStore : BaseStore<Setout>
    {
        
        public void UpdateOptimisationDocument(Func<IStore<SetoutDocument>> docStore, Setout setout, Guid optimisationDocumentID)
        {
            // An empty document ID means there is nothing to link.
            if (optimisationDocumentID == Guid.Empty)
                return;

            // Fetch existing documents
            List<Guid> existinglinks = new List<Guid>();
            foreach (CoreRow cr in Provider.Query<SetoutDocument>(Filter<SetoutDocument>.Where(x => x.Entity.ID).IsEqualTo(setout.ID), Columns.None<SetoutDocument>().Add(x => x.Document.ID)).Rows)
                existinglinks.Add(cr.Get<SetoutDocument, Guid>(x => x.Document.ID, true)); 

            // A document already linked to the setout is not added again, and the docStore factory
            // is only called when a new link has to be saved.
            if (!existinglinks.Contains(optimisationDocumentID))
            { 
                SetoutDocument add = new SetoutDocument();
                add.Entity.ID = setout.ID;
                add.Document.ID = optimisationDocumentID;

                docStore().Save(add, "Added optimsation document from Group");
            }  
        }

        protected override void BeforeDelete(Setout entity)
        {
            UnlinkTrackingKanban<SetoutKanban, Setout, SetoutLink>(entity);
        }
    }
}
