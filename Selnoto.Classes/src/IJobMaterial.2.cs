using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IJobMaterial : IStockEntity
    {
        [EditorSequence(1)]
        ProductLink Product { get; set; }
        [EditorSequence(2)]
        ProductStyleLink Style { get; set; }
        [EditorSequence(3)]
        StockDimensions Dimensions { get; set; }
    }
}
