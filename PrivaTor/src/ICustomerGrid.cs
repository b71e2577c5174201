/*
 * Contract for a grid bound to one settable Customer, with a readiness flag and a refresh whose
 * two flags pick columns, data or both.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public interface ICustomerGrid
    {
        Customer Customer { get; set; }
        bool IsReady { get; }
        void Refresh(bool columns, bool data);
    }
}
