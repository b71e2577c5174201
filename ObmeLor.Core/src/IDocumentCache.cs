/*
 * A document cache that can be cleared entirely or through ClearOld.
 */
using ObmeLor.Clients;

namespace ObmeLor.Core;

public interface IDocumentCache
{
    void Clear();
    void ClearOld();
}
