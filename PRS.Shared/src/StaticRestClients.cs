using System;
using System.Collections.Concurrent;
using RestSharp;

namespace PRS.Shared;

/// <summary>
/// One RestClient per server, kept for the life of the program so repeated downloads reuse its
/// connections.
/// </summary>
public static class StaticRestClients
{
    private static readonly ConcurrentDictionary<string, RestClient> _clients = new();

    public static RestClient GetClient(string url)
    {
        var server = new Uri(url).GetLeftPart(UriPartial.Authority);
        return _clients.GetOrAdd(server, x => new RestClient(x));
    }
}
