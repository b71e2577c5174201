/*
 * Shows a live console for a named server service, fed over a named pipe whose name is the service
 * name. Pipe events are moved to the UI thread with BeginInvoke, which enables or disables the
 * console and loads log entries. After a disconnect, a one-second timer retries the connection
 * until the client is connected again. When the console is not in monitor-only mode, it also
 * starts the service in this process three seconds after loading, and halts it on close.
 */
using H.Pipes;
using H.Pipes.Args;

using ObmeLor.Core;
using ObmeLor.Formatters;
using ObmeLor.Wpf.Console;

using PRSServices;

using System;
using System.Windows;
using System.Windows.Threading;

namespace PRSServer
{
    public partial class ServerConsole : ObmeLor.Wpf.Console.Console
    {
        public string ServiceName { get; private set; }
        private readonly bool _monitoronly = true;
        private PipeClient<CoreFormattableString>? _client = null;
        private PRSService? _service = null;

        public ServerConsole(string servicename, string description, bool monitoronly=true) : base(description)
        {
            ServiceName = servicename;
            _monitoronly = monitoronly;
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();

            _client = new PipeClient<CoreFormattableString>(ServiceName, new CoreFormatter<CoreFormattableString>());
            _client.MessageReceived += (o, args) =>
                Dispatcher.BeginInvoke(() => ConsoleControl.LoadLogEntry(args.Message?.Content ?? ""));
            _client.Connected += (o, args) =>
                Dispatcher.BeginInvoke(() => ConsoleControl.Enabled = true);
            // The retry timer is created on the first disconnect and reused after that, so
            // reconnecting never stacks up extra timers.
            _client.Disconnected += (o, args) =>
            {
                Dispatcher.BeginInvoke(() => ConsoleControl.Enabled = false);
                if (RefreshTimer == null)
                {
                    RefreshTimer = new System.Timers.Timer(1000);
                    RefreshTimer.Elapsed += RefreshTimer_Elapsed;
                }
                RefreshTimer.Start();
            };
            _client.ExceptionOccurred += (o, args) => { };
            if (!_client.IsConnecting) _client.ConnectAsync();

            // Just in case we're the process that started the server...
            if (!_monitoronly)
            {
                // One-shot: the tick disables the timer before running the service, so the service
                // is only started once.
                var timer = new DispatcherTimer();
                timer.Interval = new TimeSpan(0, 0, 3);
                timer.Tick += (o, args) =>
                {
                    timer.IsEnabled = false;
                    _service = new PRSServerService(ServiceName);
                    _service.Run(ServiceName);
                };
                timer.IsEnabled = true;
            }
        }

        private System.Timers.Timer? RefreshTimer;

        /// <summary>
        /// Runs on a timer thread. It starts a connection attempt only when none is in progress,
        /// and stops the timer once the client reports it is connected.
        /// </summary>
        private void RefreshTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            if (_client == null)
                return;
            if (!_client.IsConnected)
            {
                if (!_client.IsConnecting)
                    _client.ConnectAsync();
            }
            else
            {
                RefreshTimer?.Stop();
            }
        }

        protected override void OnClosing()
        {
            base.OnClosing();
            // A monitor-only console disposes its pipe client and stops retrying but leaves the
            // service running. A console that started the service halts it instead.
            if (_monitoronly)
            {
                // Above closing is supposed to halt any started service - but unless shutting down, don't halt!
                _client?.DisposeAsync().AsTask().Wait();
                RefreshTimer?.Stop();
            }
            else
                _service?.Halt();
        }

        protected override string GetLogDirectory()
        {
            return Engine<DatabaseServerProperties>.GetPath(ServiceName); 
        }
    }
}
