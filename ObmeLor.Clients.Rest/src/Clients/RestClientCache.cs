/*
 * Resolves a server string to a REST endpoint by probing its /info route over HTTPS, then HTTP,
 * caching the endpoint, protocol flag and returned database info per host in a static dictionary.
 * The public lookups only read that cache, returning empty defaults until Check(string) succeeds
 * for the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;
using RestSharp;

namespace ObmeLor.Clients;

internal static class RestClientCache
{
    private static readonly Dictionary<string, Tuple<string, Boolean, DatabaseInfo>> _cache = new();
    public static string URL(string host) => _cache.TryGetValue(host, out var value) ? value.Item1 : "";
    public static Boolean IsSecure(string host) => _cache.TryGetValue(host, out var value) && value.Item2;
    public static DatabaseInfo Info(string host) => _cache.TryGetValue(host, out var value) ? value.Item3 : new DatabaseInfo();

    private static Boolean Check(string host, Boolean https)
    {
        var protocol = https ? "https" : "http";
        var uri = new Uri(protocol + "://" + host);
        var endpoint = $"{protocol}://{uri.Host}:{uri.Port}";
        
        var request = new RestRequest("/info", Method.Get) { Timeout = TimeSpan.FromSeconds(20) };
        
        var response = new RestClient(new Uri(endpoint)).Execute(request);
        if (response.StatusCode != System.Net.HttpStatusCode.OK || response.ErrorException != null)
        {
            return false;
        }

        try
        {
            var content = ObmeLor.Core.Serialization.Deserialize<InfoResponse>(response.Content, false);
            if (content?.Info == null)
            {
                return false;
            }
            
            // Only a successful parse is cached, so failed hosts are probed again on later calls.
            _cache[host] = new(endpoint, https, content.Info);
            
            return true;            
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static string Check(string server)
    {
        var host = server.Split(new[] { "://" }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        if (string.IsNullOrWhiteSpace(host))
        {
            return "";
        }
        
        if (_cache.TryGetValue(host, out var info))
        {
            return info.Item1;
        }

        // HTTP is tried only when HTTPS fails.
        if (!Check(host, true))
        {
            Check(host, false);
        }
        
        return _cache.TryGetValue(host, out var inf) ? inf.Item1 : "";
    }
}
