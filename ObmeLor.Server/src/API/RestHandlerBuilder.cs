/*
 * Collects concern builders through Add. Build then uses Concerns.Chain to wrap a new RestHandler
 * for the given parent inside those concerns.
 */
using GenHTTP.Api.Content;

namespace ObmeLor.API;

public class RestHandlerBuilder : IHandlerBuilder<RestHandlerBuilder>
{
    public RestHandlerBuilder Add(IConcernBuilder concern)
    {
        _Concerns.Add(concern);
        return this;
    }

    public IHandler Build(IHandler parent) 
        => Concerns.Chain(parent, _Concerns, parent => new RestHandler(parent));

    /// <summary>
    /// Stores all added concerns in the list.
    /// </summary>
    private readonly List<IConcernBuilder> _Concerns = [];
}
