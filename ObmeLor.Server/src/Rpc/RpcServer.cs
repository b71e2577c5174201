/*
 * Builds an RPC server on top of a transport. The constructor subscribes to the transport's
 * connection, message and exception events and registers one handler per supported command, and
 * each handler keeps this server as its sender. Open, close and exception events are forwarded to
 * OnLog only when the session has a non-empty ID. Start and Stop pass straight through to the
 * transport, and Dispose and the finalizer stop it.
 */
namespace ObmeLor.Rpc
{
    using System;

    using Core;

    public class RpcServer<TTransport> : IDisposable, IRpcServer
        where TTransport : IRpcServerTransport
    {
        /// <summary>
        /// Set once in the constructor; IsSecure, Start, Stop and Dispose all delegate to it.
        /// </summary>
        private TTransport _transport;

        public event LogEvent? OnLog;

        public bool IsSecure()
        {
            // Falls back to false when no transport is set, so RpcInfoHandler reports the
            // transport as not secure in that case.
            return _transport?.IsSecure() ?? false;
        }

        public RpcServer(TTransport transport)
        {
            _transport = transport;
            _transport.OnOpen += Transport_OnOpen;
            _transport.OnClose += Transport_OnClose;
            _transport.OnException += Transport_OnException;

            _transport.BeforeMessage += Transport_BeforeMessage;
            _transport.AfterMessage += Transport_AfterMessage;

            // Each registration repeats the type arguments of the handler's base class, so a new
            // command needs both a handler class and a line here.
            _transport.AddHandler<IRpcServer, RpcPingCommand, RpcPingParameters, RpcPingResult>(new RpcPingHandler(this));
            _transport.AddHandler<IRpcServer, RpcInfoCommand, RpcInfoParameters, RpcInfoResult>(new RpcInfoHandler(this));
            _transport.AddHandler<IRpcServer, RpcValidateCommand, RpcValidateParameters, RpcValidateResult>(new RpcValidateHandler(this));
            _transport.AddHandler<IRpcServer, RpcCheck2FACommand, RpcCheck2FAParameters, RpcCheck2FAResult>(new RpcCheck2FAHandler(this));
            _transport.AddHandler<IRpcServer, RpcQueryCommand, RpcQueryParameters, RpcQueryResult>(new RpcQueryHandler(this));
            _transport.AddHandler<IRpcServer, RpcSaveCommand, RpcSaveParameters, RpcSaveResult>(new RpcSaveHandler(this));
            _transport.AddHandler<IRpcServer, RpcDeleteCommand, RpcDeleteParameters, RpcDeleteResult>(new RpcDeleteHandler(this));
            _transport.AddHandler<IRpcServer, RpcVersionCommand, RpcVersionParameters, RpcVersionResult>(new RpcVersionHandler(this));
            _transport.AddHandler<IRpcServer, RpcInstallerCommand, RpcInstallerParameters, RpcInstallerResult>(new RpcInstallerHandler(this));
            _transport.AddHandler<IRpcServer, RpcInstallerChunkCommand, RpcInstallerChunkParameters, RpcInstallerChunkResult>(new RpcInstallerChunkHandler(this));
            _transport.AddHandler<IRpcServer, RpcReleaseNotesCommand, RpcReleaseNotesParameters, RpcReleaseNotesResult>(new RpcReleaseNotesHandler(this));
        }

        private void Transport_OnOpen(IRpcTransport transport, RpcTransportOpenArgs e)
        {
            // A missing session and a session whose ID is Guid.Empty are both treated as empty and
            // not logged.
            if ((e.Session?.ID ?? Guid.Empty) != Guid.Empty) {
                OnLog?.Invoke(LogType.Information, "", $"Client Connected [{e.Session?.ID}]", Guid.Empty);
            }
        }

        private void Transport_OnClose(IRpcTransport transport, RpcTransportCloseArgs e)
        {
            if ((e.Session?.ID ?? Guid.Empty) != Guid.Empty) {
                OnLog?.Invoke(LogType.Information, "", $"Client Disconnected({e.Type}) [{e.Session?.ID}]", Guid.Empty);
            }
        }

        private void Transport_BeforeMessage(IRpcTransport transport, RpcTransportMessageArgs e)
        {
        }

        private void Transport_AfterMessage(IRpcTransport transport, RpcTransportMessageArgs e)
        {
        }

        private void Transport_OnException(IRpcTransport transport, RpcTransportExceptionArgs e)
        {
            if ((e.Session?.ID ?? Guid.Empty) != Guid.Empty) {
                // Only the exception message is logged, not its stack trace.
                OnLog?.Invoke(LogType.Error, "", $"Exception Occurred in {e.Session?.ID}: {e.Exception.Message}", Guid.Empty);
            }
        }

        public void Start()
        {
            _transport.Start();
        }

        public void Stop()
        {
            _transport!.Stop();
        }

        public void Dispose()
        {
            _transport?.Stop();
        }

        ~RpcServer()
        {
            // Runs Dispose during finalization, which stops the transport if one is set.
            Dispose();
        }
    }
}
