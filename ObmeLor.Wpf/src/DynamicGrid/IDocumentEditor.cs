/*
 * Gives an editor a settable IEntityDocument to work on.
 */
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{

    public interface IDocumentEditor
    {
        IEntityDocument Document { get; set; }
    }
}
