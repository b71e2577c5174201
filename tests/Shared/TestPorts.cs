using System.Net;
using System.Net.Sockets;

/// <summary>
/// A loopback port that is free when asked, for the servers the tests start (compiled into each
/// test assembly that starts one).
/// </summary>
public static class TestPorts
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
