using System;
using System.IO;

using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Handles the DigitalFormDocuments.
    /// </summary>
    public class WpfDigitalFormDocumentHandler : DigitalFormDocumentHandler
    {
        private readonly Func<bool> _connected;

        /// <summary>
        /// Cached documents are kept in a separate folder for each database, so switching databases
        /// never mixes their caches.
        /// </summary>
        protected override string CachePath => Path.Combine(CoreUtils.GetPath(), ClientFactory.DatabaseID.ToString());

        /// <summary>
        /// When no connection callback is given, the handler is treated as connected.
        /// </summary>
        protected override bool IsConnected => _connected?.Invoke() ?? true;

        /// <summary>
        /// Creates a new DigitalFormDocumentHandler. The *status* callback is invoked with a boolean value whenever the state of the DigitalFormDocumentHandler changes.
        /// </summary>
        public WpfDigitalFormDocumentHandler(Action<bool> status, Func<bool> connected) : base(status)
        {
            this._connected = connected;
        }
        
    }
}
