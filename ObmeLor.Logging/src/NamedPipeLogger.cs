using System.Diagnostics;
using System.Linq;
using H.Pipes;
using H.Pipes.Args;
using ObmeLor.Core;
using ObmeLor.Formatters;

namespace ObmeLor.Logging
{
    /// <summary>
    /// A named pipe logging server implementation. 
    /// </summary>
    public class NamedPipeLogger : LoggerBase
    {
        private string _name = "";

        private PipeServer<CoreFormattableString> _pipe;

        /// <summary>
        /// Constructor - creates a named pipe with a custom name.
        /// </summary>
        /// <param name="name"></param>
        public NamedPipeLogger(string name = "")
        {
            // Without a name the pipe is named after the current process, so two instances of the
            // same program would share a pipe name.
            _name = string.IsNullOrWhiteSpace(name) ? Process.GetCurrentProcess().ProcessName : name;
            _pipe = new PipeServer<CoreFormattableString>(_name, new CoreFormatter<CoreFormattableString>());
            _pipe.ClientConnected += _pipe_ClientConnected;

            // Started without awaiting, so the server may not be listening yet when the
            // constructor returns.
            _pipe.StartAsync();
        }

        private void _pipe_ClientConnected(object sender, ConnectionEventArgs<CoreFormattableString> e)
        {
            // The greeting is written to the whole server, so already connected clients also
            // receive it.
            _pipe.WriteAsync(new CoreFormattableString("Connected to " + _name));

        }

        /// <summary>
        /// Stop the named pipe and disconnect all clients.
        /// </summary>
        public override void Stop()
        {
            // Blocks until the server has stopped and disconnected its clients.
            _pipe.StopAsync().Wait();
        }

        /// <summary>
        /// Send a log-formatted message to all connected clients.
        /// </summary>
        /// <param name="message"></param>
        protected override void DoSend(string message)
        {
            // With no clients messages are dropped, not queued, so clients only see lines sent
            // after connecting.
            if (_pipe.ConnectedClients.Any())
                _pipe.WriteAsync(new CoreFormattableString(message));
        }
    }
}
