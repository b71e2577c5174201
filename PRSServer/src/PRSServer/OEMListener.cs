/*
 * Accepts TCP clients on the configured port on every interface and runs each one as an
 * OEMConnection that shares the listener's device cache and update queue. Only one accept is
 * pending at a time, because each accept's continuation starts the next one. Live connections sit
 * in a list guarded by connectionsLock, which the accept loop, each connection's completion
 * callback and Stop all take. Start must run before Stop, since the TcpListener is only created in
 * Start.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using ObmeLor.Core;

using Parallel = System.Threading.Tasks.Parallel;

namespace PRSServer;

internal class OEMListener
{
    TcpListener? listener;

    public int Port { get; set; }

    /// <summary>
    /// Guards Connections. The list is written from accept continuations, from completion callbacks
    /// on connection threads, and from Stop.
    /// </summary>
    object connectionsLock = new();
    private List<OEMConnection> Connections = new();

    private readonly GPSDeviceCache Cache;
    private readonly GPSUpdateQueue Queue;

    public OEMListener(int port, GPSDeviceCache cache, GPSUpdateQueue queue)
    {
        Port = port;
        Cache = cache;
        Queue = queue;
    }

    public void Start()
    {
        listener = new TcpListener(IPAddress.Any, Port);
        listener.Start();
        AcceptClient();
    }

    private void AcceptClient()
    {
        Logger.Send(LogType.Information, "", "Waiting for OEM connection.");
        // OnlyOnRanToCompletion skips the continuation when the accept faults or is cancelled, for
        // example after the listener is stopped. Because only the continuation starts the next
        // accept, the loop ends there.
        listener.AcceptTcpClientAsync()
            .ContinueWith(t =>
            {
                try
                {
                    Logger.Send(LogType.Information, "", $"OEM Connection opened; {Connections.Count} connections open.");
                    var connection = new OEMConnection(t.Result, Cache, Queue);
                    lock (connectionsLock)
                    {
                        Connections.Add(connection);
                    }
                    // The callback captures this connection instance, so it removes exactly the
                    // entry that was added just above.
                    connection.OnCompletion = () =>
                    {
                        lock (connectionsLock)
                        {
                            Logger.Send(LogType.Information, "", $"OEM Connection closed; {Connections.Count} connections still open.");
                            Connections.Remove(connection);
                        }
                    };
                    connection.Run();
                }
                catch (Exception e)
                {
                    Logger.Send(LogType.Error, "", e.FormatException());
                    t.Result.Close();
                }
                // Runs after both success and failure, so one bad client does not stop further
                // accepts.
                AcceptClient();
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    public void Stop()
    {
        listener.Stop();
        lock (connectionsLock)
        {
            Parallel.ForEach(Connections, connection => connection.Stop());
            Connections.Clear();
        }
    }
}
