/*
 * Enumerates stock forecast options: how demand is combined or split, the strategy for choosing
 * order quantities, the order type, and which price is used.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;
using Syncfusion.Windows.Controls.RichTextBoxAdv;

namespace PrivaTor
{
    public enum StockForecastCombineMode
    {
        Combined,
        SplitJobs,
        SplitRequisitionItems
    }

    public enum StockForecastOrderingStrategy
    {
        PerProduct,
        Exact,
        RoundUp,
        LowestUnitPrice,
        LowestOverallPrice,
        LowestOverstock
    }

    public enum StockForecastOrderingType
    {
        StockOrder,
        Breakup
    }

    public enum PricingType
    {
        Nominal,
        Preferred,
        Lowest
    }
}
