/*
 * Picks a purchase order's brush from its dates: cancellation outranks closing, and closing
 * outranks issuing. An order with none of these dates set is Draft, and a null order gets Unknown.
 */
using Avalonia.Media;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public class PurchaseOrdersColourConverter : AbstractConverter<PurchaseOrderShell, IBrush>
{
    public IBrush Draft { get; set; }   
    
    public IBrush Issued { get; set; }   
    
    public IBrush Closed { get; set; }   
    
    public IBrush Cancelled { get; set; }
    
    public IBrush Unknown { get; set; }
    
    protected override IBrush Convert(PurchaseOrderShell value, object? parameter = null)
    {
        if (value is not null)
        {
            // An order with issued and closed dates but no cancelled date shows Closed.
            if (CoreUtils.IsEmpty(value.CancelledDate))
            {
                if (CoreUtils.IsEmpty(value.ClosedDate))
                {
                    if (CoreUtils.IsEmpty(value.IssuedDate)) return Draft;
                    return Issued;
                }

                return Closed;
            }

            return Cancelled;
        }
        return Unknown;
    }
}
