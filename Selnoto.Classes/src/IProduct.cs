using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IProduct : IEntity
    {
    }
}
