/*
 * Carries RPC messages over a named pipe with the H.Pipes library, and CoreFormatter serializes
 * the messages. Pipe events are mapped onto the base transport. A client connecting opens a
 * session, and each received message is handled on a thread-pool task with the response written
 * back to the same connection. A disconnect closes the session and disposes the connection. Start,
 * Stop and Dispose block until the pipe server's asynchronous operation completes.
 */
#nullable enable
namespace ObmeLor.Rpc
{
    using H.Pipes;
    using H.Pipes.AccessControl;
    using H.Pipes.Args;
    using ObmeLor.Formatters;
    using ObmeLor.Rpc;
    using System;
    using System.IO.Pipes;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading.Tasks;

    public class RpcServerPipeTransport : RpcServerTransport<PipeConnection<RpcMessage>>, IDisposable
    {
        private PipeServer<RpcMessage> _transport;

        /// <summary>
        /// Returns false unconditionally, so clients learn through RpcInfoHandler that this
        /// transport is not secure.
        /// </summary>
        public override bool IsSecure() { return false; }

        /// <summary>
        /// Grants read and write access to the local, local service and local system accounts; no
        /// other access rule is added here.
        /// </summary>
        private void SetPipeSecurity()
        {
            var pipeSecurity = new PipeSecurity();
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));

            _transport.SetPipeSecurity(pipeSecurity);
        }

        public RpcServerPipeTransport(string name)
        {
            _transport = new PipeServer<RpcMessage>(name, new CoreFormatter<RpcMessage>());
            // Pipe security must be set before the server is started; access rules by security
            // identifier exist on Windows only.
            if (OperatingSystem.IsWindows())
                SetPipeSecurity();

            _transport.ClientConnected += Transport_OnConnected;
            _transport.ClientDisconnected += Transport_OnDisconnected;
            _transport.MessageReceived += Transport_OnMessage;
            _transport.ExceptionOccurred += Transport_OnException;
        }

        public override void Start()
        {
            _transport!.StartAsync().Wait();
        }

        public override void Stop()
        {
            _transport!.StopAsync().Wait();
        }

        private void Transport_OnConnected(object? sender, ConnectionEventArgs<RpcMessage> e)
        {
            DoOpen(e.Connection);
        }

        private void Transport_OnMessage(object? sender, ConnectionMessageEventArgs<RpcMessage> e)
        {
            // Handling runs on a separate task so that the event callback returns without waiting
            // for the command. WriteAsync is not awaited, so the task ends once the write has
            // started.
            Task.Run(() =>
            {
                var response = DoMessage(e.Connection, e.Message);
                e.Connection.WriteAsync(response);
            });
        }

        public override void Send(PipeConnection<RpcMessage> connection, RpcMessage message)
        {
            connection.WriteAsync(message);
        }

        private void Transport_OnDisconnected(object? sender, ConnectionEventArgs<RpcMessage> e)
        {
            DoClose(e.Connection, RpcTransportCloseEventType.Disconnected);
            // DisposeAsync is started but not awaited, and this happens after DoClose has run for
            // the connection.
            e.Connection.DisposeAsync();
        }

        private void Transport_OnException(object? sender, ExceptionEventArgs e)
        {
            // Pipe exceptions arrive with no connection, so null is passed in its place.
            DoException(null, e.Exception);
        }

        public void Dispose()
        {
            // The null-conditional call skips disposal when no pipe server exists; otherwise the
            // call blocks until disposal finishes.
            _transport?.DisposeAsync().AsTask().Wait();
        }

        ~RpcServerPipeTransport()
        {
            Dispose();
        }
    }
}
