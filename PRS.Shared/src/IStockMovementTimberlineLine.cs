using System;

namespace PRS.Shared
{
    /// <summary>
    /// The fields that the direct-cost and GL rows of the stock movement export share.
    /// </summary>
    public interface IStockMovementTimberlineLine
    {
        DateTime TransactionDate { get; set; }
        DateTime AccountingDate { get; set; }
        string Description { get; set; }
        double Amount { get; set; }
        string CreditAccount { get; set; }
        bool Ignore { get; set; }
    }
}
