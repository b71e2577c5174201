/*
 * Manages one RPC socket transport and publishes its connection state as the observable
 * IsConnected, along with Connected and Disconnected events. Connect replaces any previous
 * transport, wires its open, close and exception events to this layer, and registers it with
 * ClientFactory before attempting the connection. Reconnect retries the transport that Connect
 * created. Both methods log any exceptions instead of throwing them, and return a TransportStatus
 * based on whether the transport reports itself connected after the attempt.
 */
using System;
using System.Security.Authentication;
using System.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia.Platform;

using ObmeLor.Clients;
using ObmeLor.Rpc;

namespace PRS.Avalonia
{
    public class ConnectedEventArgs
    {
        public ConnectedEventArgs()
        {
        }
    }

    public class DisconnectedEventArgs
    {
        public DisconnectedEventArgs()
        {
        }
    }
    public class TransportLayer : ObservableObject
    {
        private bool _isConnected;

        /// <summary>
        /// Changes only through DoConnected and DoDisconnected, so the property change notification
        /// comes before the matching event.
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            private set => SetProperty(ref _isConnected, value);
        }

        private IRpcClientTransport _transport;

        /// <summary>
        /// Returns NoConnection if Connect was never called; otherwise it attempts a connection
        /// only when the transport reports itself disconnected, so calling it while already
        /// connected just returns OK.
        /// </summary>
        public TransportStatus Reconnect(CancellationToken ct = default)
        {
            if (_transport is null)
            {
                PlatformTools.Logger.LogError("Cannot reconnect if have not connected in the first place.");
                return TransportStatus.NoConnection;
            }
            
            if (!_transport.IsConnected())
            {
                try
                {
                    _transport.Connect(ct);
                }
                catch (OperationCanceledException)
                {
                    PlatformTools.Logger.LogError("Reconnect was cancelled");
                }
                catch (Exception e)
                {
                    PlatformTools.Logger.LogExceptionMessage(e);
                }
            }

            if (!_transport.IsConnected())
                return TransportStatus.NoConnection;
            return TransportStatus.OK;
        }
        
        /// <summary>
        /// Calling this again builds a new transport each time, even with the same urls.
        /// </summary>
        public TransportStatus Connect(string[] urls, CancellationToken ct = default)
        {
            // Only a connected previous transport is disconnected; it is then dropped, and its late
            // close no longer reaches this layer, so a connect that fails reports the drop itself.
            if (_transport?.IsConnected() ?? false)
                _transport.Disconnect();
            
            _transport = new RpcClientSocketTransport(urls);

            _transport.OnOpen += (_, _) =>
            {
                DoConnected();
            };
            // Closes raised by a transport that has since been replaced are ignored, so a stale
            // close cannot flip the state of the current connection.
            _transport.OnClose += (transport, _) =>
            {
                if (ReferenceEquals(transport, _transport))
                    DoDisconnected();
            };
            _transport.OnException += (_, e) =>
            {
                DoException(e.Exception);
            };
            
            // Registration happens before the url check, so even an empty url list leaves the new
            // transport registered for RpcClient<> clients.
            ClientFactory.SetClientType(typeof(RpcClient<>), ObmeLor.Core.Platform.Windows, "Avalonia", _transport);
            
            if (urls.Length == 0)
            {
                if (IsConnected)
                    DoDisconnected();
                return TransportStatus.BadConfiguration;
            }
            
            try
            {
                _transport.Connect(ct);
            }
            catch (OperationCanceledException)
            {
                PlatformTools.Logger.LogError("Connection Failed / Timeout");
            }
            catch (Exception e)
            {
                PlatformTools.Logger.LogExceptionMessage(e);
            }
            
            // Success is judged by the transport's own state rather than by whether Connect threw.
            if (!_transport.IsConnected())
            {
                if (IsConnected)
                    DoDisconnected();
                return TransportStatus.NoConnection;
            }
            return TransportStatus.OK;
        }

        private void DoException(Exception exception)
        {
            PlatformTools.Logger.LogExceptionMessage(exception);
        }
        
        public event ConnectedEventHandler? Connected;
        private void DoConnected()
        {
            IsConnected = true;
            Connected?.Invoke(this, new ConnectedEventArgs());
        }
        
        public event DisconnectedEventHandler? Disconnected;
        /// <summary>
        /// Raised for a close of the current transport and for failed Connect calls while the layer
        /// was previously marked as connected.
        /// </summary>
        private void DoDisconnected()
        {
            IsConnected = false;
            Disconnected?.Invoke(this, new DisconnectedEventArgs());
        }
    }
}
