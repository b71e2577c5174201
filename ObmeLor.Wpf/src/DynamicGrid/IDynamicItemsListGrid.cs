/*
 * Declares a dynamic grid whose items are a settable, non-generic IList.
 */
using System.Collections;

namespace ObmeLor.DynamicGrid
{
    public interface IDynamicItemsListGrid: IDynamicGrid
    {
        IList Items { get; set; }
    }
}
