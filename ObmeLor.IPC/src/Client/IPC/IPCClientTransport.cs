/*
 * Wraps a named-pipe client so a caller can send an IPCMessage and block until the reply with the
 * same RequestID arrives. Send registers a ManualResetEventSlim in Events under the request id
 * before writing. The receive handler stores a matching reply in Responses and sets that event,
 * and GetResult removes both entries. Messages with no waiting event are raised through OnPush on
 * a worker task. On disconnect every waiting request gets a Disconnected error reply and is
 * released, and OnConnect and OnDisconnect report the pipe state.
 */
using System.Collections.Concurrent;
using H.Formatters;
using H.Pipes;
using ObmeLor.Core;
using ObmeLor.Formatters;
using ObmeLor.IPC;

namespace ObmeLor.Client.IPC;

public class IPCClientTransport: IDisposable
{
    private ConcurrentDictionary<Guid, ManualResetEventSlim> Events = new();
    private ConcurrentDictionary<Guid, IPCMessage> Responses = new();

    public bool Disconnected { get; private set; } = false;
    private PipeClient<IPCMessage> Client;

    public IPCClientTransport(string pipeName)
    {
        Client = new PipeClient<IPCMessage>(pipeName, new CoreFormatter<IPCMessage>());
        Client.Connected += Client_Connected;
        Client.Disconnected += Client_Disconnected;
        Client.MessageReceived += Client_MessageReceived;
        Client.ExceptionOccurred += Client_ExceptionOccurred;
        // The connection is started without awaiting it, so the constructor returns before the
        // pipe is connected.
        Client.ConnectAsync();
    }

    private void Client_ExceptionOccurred(object? sender, H.Pipes.Args.ExceptionEventArgs e)
    {
        Logger.Send(LogType.Error, "", $"Exception occured: {e.Exception.Message}");
    }

    /// <summary>
    /// In milliseconds: 300000 / 1000 = 300 s, five minutes.
    /// </summary>
    private const int DefaultRequestTimeout = 300000; 
    
    public IPCMessage Send(IPCMessage request, int timeout = DefaultRequestTimeout)
    {
        // The event is registered before the write so that a reply arriving at once finds it in
        // Events and is stored rather than treated as a push.
        var evt = Queue(request.RequestID);
        Client.WriteAsync(request);

        return GetResult(request.RequestID, evt, timeout);
    }
    
    public ManualResetEventSlim Queue(Guid id)
    {
        var evt = new ManualResetEventSlim(false);
        Events[id] = evt;
        return evt;
    }

    public IPCMessage GetResult(Guid id, ManualResetEventSlim ev, int timeout)
    { 
        // A reply can already be stored before waiting starts; it is then returned without
        // blocking.
        if (Responses.Remove(id, out var result)) {
            Events.Remove(id, out ev);
            return result;
        }
        try
        {
            if (!ev.Wait(timeout)) return IPCMessage.Error(RequestError.Timeout);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            throw;
        }

        Responses.Remove(id, out result);
        Events.Remove(id, out ev);

        // Falls back to a NoResult error when the event was released but no reply was stored for
        // the id.
        return result ?? IPCMessage.Error(RequestError.NoResult);
    }

    public delegate void PushEvent(IPCMessage request); 
    
    public event PushEvent? OnPush;

    private void Client_MessageReceived(object? sender, H.Pipes.Args.ConnectionMessageEventArgs<IPCMessage> e)
    {
        if (Events.TryGetValue(e.Message.RequestID, out var ev))
        {
            Responses[e.Message.RequestID] = e.Message;
            ev.Set(); 
        }
        else
        {
            // Pushes run on the thread pool, so subscribers do not hold up the pipe's receive
            // handler; their exceptions are only logged.
            Task.Run(() => OnPush?.Invoke(e.Message))
                .ContinueWith(task =>
                {
                    if (task.Exception != null)
                    {
                        Logger.Send(LogType.Error, "", $"Error in IPC Client Push: {CoreUtils.FormatException(task.Exception)}");
                    }
                });
        }
    }
    
    public delegate void ConnectEvent();
    
    public event ConnectEvent? OnConnect;

    private void Client_Connected(object? sender, H.Pipes.Args.ConnectionEventArgs<IPCMessage> e)
    {
        Logger.Send(LogType.Message, "", "Connected to Pipe: " + e.Connection.PipeName);
        Disconnected = false;
        OnConnect?.Invoke();
    }
    
    public delegate void DisconnectEvent();
    
    public event DisconnectEvent? OnDisconnect;

    private void Client_Disconnected(object? sender, H.Pipes.Args.ConnectionEventArgs<IPCMessage> e)
    {
        Logger.Send(LogType.Message, "", "Disconnected from Pipe: " + e.Connection.PipeName);
        foreach (var pair in Events)
        {
            // TryAdd keeps a real reply that already arrived for the id; otherwise the released
            // waiter reads a Disconnected error.
            Responses.TryAdd(pair.Key,IPCMessage.Error(RequestError.Disconnected));
            pair.Value.Set();
        }
        Disconnected = true;
        OnDisconnect?.Invoke();
    }

   
    public void Dispose()
    {
        Client.DisposeAsync().AsTask().Wait();
    }

    ~IPCClientTransport()
    {
        Dispose();
    }
}
