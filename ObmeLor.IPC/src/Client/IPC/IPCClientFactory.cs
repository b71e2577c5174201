/*
 * Keeps one IPCClientTransport per pipe name in a static concurrent dictionary, creating and
 * subscribing it on first request. Pushed messages whose Method is Push and whose Type resolves to
 * an entity are decoded as that entity's request and passed to ClientFactory.PushHandlers.
 */
using System.Collections.Concurrent;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.IPC;

namespace ObmeLor.Client.IPC;

public static class IPCClientFactory
{
    private static ConcurrentDictionary<string, IPCClientTransport> Clients = new();
    
    public static IPCClientTransport GetClient(string pipeName)
    {
        if (!Clients.TryGetValue(pipeName, out var result))
        {
            result = new IPCClientTransport(pipeName);
            Clients[pipeName] = result;
            result.OnPush += Client_OnPush;    
        }
        return result;
    }
    
    private static void Client_OnPush(IPCMessage request)
    {
        if (request.Method == Method.Push && request.Type != null)
        {
            if (CoreUtils.TryGetEntity(request.Type, out var type))
            {
                ClientFactory.PushHandlers.Push(type, request.GetRequest(type));
            }
        }
    }
}
