/*
 * Gives picking-list documents a model and a shell; the shell adds no columns or members, so
 * everything it exposes comes from EntityDocumentShell, typed with the picking list and its link.
 */
using System;

using ObmeLor.Avalonia;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class PickingListDocumentModel : CoreRepository<PickingListDocumentModel, PickingListDocumentShell, PickingListDocument>
    {
        public PickingListDocumentModel(IModelHost host, Func<Filter<PickingListDocument>>? filter) : base(host, filter)
        {
        }
    }

    public class PickingListDocumentShell : EntityDocumentShell<PickingListDocumentModel, PickingList, PickingListLink, PickingListDocument>
    {
        public PickingListDocumentShell(): base()
        {
        }
    }


}
