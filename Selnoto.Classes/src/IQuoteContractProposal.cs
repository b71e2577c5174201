using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IQuoteContractProposal : IEntity
    {
    }
}
