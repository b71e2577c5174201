/*
 * Carries RpcMessage objects over a named pipe, adapting the pipe client to the RpcClientTransport
 * base class. The pipe's Connected, Disconnected and MessageReceived events are forwarded to
 * DoOpen, DoClose and Accept. Failed writes are logged and passed to Fail with the unsent message.
 * Both connect methods wait up to ten seconds.
 */
using System;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using ObmeLor.Core;
using ObmeLor.Formatters;
using H.Formatters;
using H.Pipes;
using H.Pipes.Args;
using SuperSocket.ClientEngine;
using WebSocket4Net;

namespace ObmeLor.Rpc
{
    public class RpcClientPipeTransport : RpcClientTransport, IDisposable
    {
        PipeClient<RpcMessage> _pipe;
        string _name;

        public RpcClientPipeTransport(string name)
        {
            _name = name;
            // Messages are serialised with CoreFormatter, and "." names the local machine as the
            // pipe server.
            _pipe = new PipeClient<RpcMessage>(_name, new CoreFormatter<RpcMessage>(),  ".");
            _pipe.Connected += PipeConnected;
            _pipe.Disconnected += PipeDisconnected;
            _pipe.MessageReceived += PipeMessageReceived;
            _pipe.ExceptionOccurred += PipeExceptionOccurred;
        }

        public override bool Connect(CancellationToken ct = default)
        {
            // Waits at most 10000 ms; the result comes from IsConnected, not from whether the wait
            // finished.
            _pipe.ConnectAsync(ct).Wait(10000, ct);
            return _pipe.IsConnected;
        }

        public override async Task<bool> ConnectAsync(CancellationToken ct = default)
        {
            // One linked token covers the connect and the ten-second delay; if the delay wins
            // false is returned, otherwise the token is cancelled to stop the delay and the
            // connect is awaited so its exceptions surface.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var connect = _pipe.ConnectAsync(timeoutCts.Token);
            var timeout = Task.Delay(10000, timeoutCts.Token);
            if (await Task.WhenAny(connect, timeout).ConfigureAwait(false) == timeout)
                return false;
            timeoutCts.Cancel();
            await connect.ConfigureAwait(false);
            return _pipe.IsConnected;
        }

        public override Task SendAsync(RpcMessage message, CancellationToken ct = default)
        {
            // The returned task follows the continuation, which logs a write fault and calls Fail
            // instead of rethrowing it.
            return _pipe.WriteAsync(message, ct).ContinueWith(task =>
            {
                if (task.Exception != null)
                {
                    PipeExceptionOccurred(this, new H.Pipes.Args.ExceptionEventArgs(task.Exception!));
                    Fail(message, task.Exception);
                }
            }, TaskScheduler.Default);
        }

        public override async Task DisconnectAsync()
        {
            await _pipe.DisconnectAsync().ConfigureAwait(false);
        }

        public override bool IsConnected()
        {
            return _pipe?.IsConnected ?? false;
        }

        public override bool IsSecure()
        {
            return false;
        }

        public override string ServerName()
        {
            return _name;
        }

        public override void Disconnect()
        {
            // Starts the disconnect without waiting for it to finish.
            _pipe.DisconnectAsync();
        }

        public override void Send(RpcMessage message)
        {
            // Fire-and-forget form of SendAsync with the same failure handling.
            _pipe.WriteAsync(message).ContinueWith(task =>
            {
                if (task.Exception != null)
                {
                    PipeExceptionOccurred(this, new H.Pipes.Args.ExceptionEventArgs(task.Exception!));
                    Fail(message, task.Exception);
                }
            });
        }

        private void PipeConnected(object? sender, ConnectionEventArgs<RpcMessage> e)
        {
            DoOpen();
        }

        private void PipeDisconnected(object? sender, ConnectionEventArgs<RpcMessage> e)
        {
            // Every pipe disconnect is reported as a normal close.
            DoClose(RpcTransportCloseEventType.Normal);
        }

        private void PipeExceptionOccurred(object? sender, ExceptionEventArgs e)
        {
            Logger.Send(LogType.Error, "", "Exception occured: " + e.Exception.Message);
        }

        private void PipeMessageReceived(object? sender, ConnectionMessageEventArgs<RpcMessage> e)
        {
            Accept(e.Message);
        }

        public void Dispose()
        {
            _pipe.DisposeAsync().AsTask().Wait();
        }

        ~RpcClientPipeTransport()
        {
            Dispose();
        }

        protected override RpcClientTransport Clone()
        {
            // A clone opens a new pipe to the same name instead of sharing this one.
            return new RpcClientPipeTransport(_name);
        }
    }
}
