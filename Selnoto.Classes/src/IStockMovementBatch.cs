using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IStockMovementBatch : IEntity
    {
    }
}
