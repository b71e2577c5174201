/*
 * Exposes org chart settings typed by a constructible entity link.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IOrgChart<TEntityLink> where TEntityLink: IEntityLink, new()
    {   
        OrgChartSettings<TEntityLink> OrgChart { get; set; }
    }
}
