/*
 * Two parallel contracts, one for a control bound to a Product and one for a grid bound to a
 * Supplier; each has a readiness flag and a selective refresh.
 */
using Selnoto.Classes;
using ObmeLor.Core;

namespace PrivaTor
{
    public interface IProductControl
    {
        Product Product { get; set; }
        bool IsReady { get; }
        void Refresh(bool columns, bool data);
    }

    public interface ISupplierGrid
    {
        Supplier Supplier { get; set; }
        bool IsReady { get; }
        void Refresh(bool columns, bool data);
    }
}
