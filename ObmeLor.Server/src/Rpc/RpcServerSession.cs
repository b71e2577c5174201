/*
 * Holds the state of one connection that handlers read and write. It gets a fresh random ID on
 * creation, which RpcValidateHandler overwrites with the login session ID, and it also keeps the
 * platform, client version and user.
 */
namespace ObmeLor.Rpc
{
    using Core;

    public class RpcServerSession : IRpcSession
    {
        public Guid ID { get; set; }
        public Platform Platform { get; set; }
        public string? Version { get; set; }
        public string UserID { get; set; }
        public Guid UserGuid { get; set; }

        public RpcServerSession()
        {
            ID = Guid.NewGuid();
        }
    }
}
