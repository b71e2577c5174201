/*
 * Repository and shell for setout documents with no added members; unlike the quote document
 * model, its constructor also takes an optional filename function and passes it on to
 * CoreRepository.
 */
using System;

using ObmeLor.Avalonia;
using ObmeLor.Core;

using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class SetoutDocumentModel : CoreRepository<SetoutDocumentModel, SetoutDocumentShell, SetoutDocument>
    {
        public SetoutDocumentModel(IModelHost host, Func<Filter<SetoutDocument>> filter, Func<String>? filename = null) : base(host, filter, filename)
        {
        }
    }

    public class SetoutDocumentShell : EntityDocumentShell<SetoutDocumentModel, Setout, SetoutLink, SetoutDocument>
    {
    }
}
