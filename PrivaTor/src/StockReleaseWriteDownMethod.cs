/*
 * Write-down methods: AveragePrice aliases AverageCost at value 0, and Zero is 1.
 */
using ObmeLor.Clients;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PrivaTor
{
    public enum StockReleaseWriteDownMethod
    {
        AverageCost,
        AveragePrice = AverageCost,
        Zero
    }
}
