/*
 * Ping request and response; the request reports RequestMethod.Ping and neither adds fields to the
 * base ones.
 */
using ObmeLor.Core;

namespace ObmeLor.Clients;

public class PingRequest : Request, ISerializeBinary
{
    public override RequestMethod GetMethod() => RequestMethod.Ping;
}

public class PingResponse : Response, ISerializeBinary
{
}
