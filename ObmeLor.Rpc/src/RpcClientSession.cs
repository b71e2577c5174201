/*
 * Holds a client session's identity: its ID, platform, client version and user.
 */
using System;
using ObmeLor.Core;

namespace ObmeLor.Rpc
{
    public class RpcClientSession : IRpcSession
    {
        public Guid ID { get; set; }

        public Platform Platform { get; set; }

        public string Version { get; set; }

        public string UserID { get; set; }

        public Guid UserGuid { get; set; }
    }
}
