using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IQuoteProposalCostSheet : IEntity
    {
    }
}
