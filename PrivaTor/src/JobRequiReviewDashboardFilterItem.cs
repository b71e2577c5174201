/*
 * Carries a supplier ID, a product ID and text, each starting at an empty value.
 */
#nullable enable

using System;

namespace PrivaTor;

public class JobRequiReviewDashboardFilterItem
{
    public Guid SupplierID { get; set; }
    public Guid ProductID { get; set; }

    public string Text { get; set; }

    /// <summary>
    /// Setting Text to an empty string here keeps the non-nullable property from ever starting as
    /// null.
    /// </summary>
    public JobRequiReviewDashboardFilterItem()
    {
        SupplierID = Guid.Empty;
        ProductID = Guid.Empty;
        Text = "";
    }
}
