/*
 * Chooses a row background brush for a requisition item from how much of its quantity is covered
 * by stock, and shares the brushes as frozen statics.
 */
using System.Windows.Media;

namespace PrivaTor;

internal static class JobRequisitionItemRowColors
{
    private static SolidColorBrush CreateFrozenBrush(Color color, double opacity)
    {
        var brush = new SolidColorBrush(color) { Opacity = opacity };
        // A frozen brush cannot be changed and can be shared by every row.
        brush.Freeze();
        return brush;
    }

    public static readonly SolidColorBrush Issued = CreateFrozenBrush(Colors.Silver, 0.5);
    public static readonly SolidColorBrush Allocated = CreateFrozenBrush(Colors.LightGreen, 0.5);
    public static readonly SolidColorBrush Treatment = CreateFrozenBrush(Colors.Orange, 0.5);
    public static readonly SolidColorBrush OnOrder = CreateFrozenBrush(Colors.LightYellow, 1.0);
    public static readonly SolidColorBrush NeedOrder = CreateFrozenBrush(Colors.LightSalmon, 0.5);

    /// <summary>
    /// Each later test adds one more source to the issued amount. For example, with qty 10, issued
    /// 4, allocated 3 and inStock 7, 4+3 falls short but 4+7 reaches 10, so the result is
    /// Treatment.
    /// </summary>
    public static SolidColorBrush GetBackground(double qty, double issued, double allocated, double inStock, double onOrder)
    {
        if (issued >= qty)
            return Issued;
        
        if (issued + allocated >= qty)
            return Allocated;
        
        if (issued + inStock >= qty)
            return Treatment;

        if (issued + inStock + onOrder >= qty)
            return OnOrder;
        
        return NeedOrder;
    }
}
