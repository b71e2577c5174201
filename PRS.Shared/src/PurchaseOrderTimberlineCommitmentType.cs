namespace PRS.Shared
{
    /// <summary>
    /// The commitment type column of the Timberline commitment import, written as its number.
    /// </summary>
    public enum PurchaseOrderTimberlineCommitmentType
    {
        PO = 2
    }
}
