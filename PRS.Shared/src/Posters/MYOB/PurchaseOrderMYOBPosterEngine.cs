/*
 * Binds the purchase order poster and its settings to the shared MYOB poster engine, adding
 * nothing of its own.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.DynamicGrid;
using ObmeLor.Poster.MYOB;

namespace PRS.Shared.Posters.MYOB
{
    public class PurchaseOrderMYOBPosterEngine : MYOBPosterEngine<PurchaseOrder, PurchaseOrderMYOBPoster, PurchaseOrderMYOBPosterSettings>
    {
        
    }
}
