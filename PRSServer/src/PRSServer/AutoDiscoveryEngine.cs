/*
 * Answers UDP discovery requests on port 8888 with a serialized AutoDiscoverySettings built once
 * from the engine's properties. Run never returns on its own: each loop iteration binds a socket,
 * blocks for one datagram, replies to its sender, then closes. Stop does nothing.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Selnoto.Classes;

using ObmeLor.Core;

using PRSServices;

namespace PRSServer
{
    class AutoDiscoveryEngine : Engine<AutoDiscoveryServerProperties>
    {
        public override void Run()
        {
            AutoDiscoverySettings settings = new AutoDiscoverySettings();
            settings.Name = Properties.DisplayName;
            string urls = Properties.ServerURLs;
            if (string.IsNullOrWhiteSpace(urls))
            {
                string? url = CoreUtils.GetPropertyValue(Properties, "ServerURL") as string;
                var port = CoreUtils.GetPropertyValue(Properties, "ServerPort");
                urls = !string.IsNullOrWhiteSpace(url) ? $"{url}:{port}" : "";
            }
            // An empty string splits into one empty entry, not an empty array.
            settings.URLs = urls.Split(';');
            settings.Protocol = Properties.Protocol;
            settings.LibraryLocation = Properties.LibraryLocation;
            settings.GoogleAPIKey = Properties.GoogleAPIKey;

            byte[] message = System.Text.Encoding.ASCII.GetBytes(Serialization.Serialize(settings));

            // on any requests, respond with our service details
            while (true)
            {
                // The socket is bound again for every request, so port 8888 is free between the
                // Close and the next bind.
                UdpClient server = new UdpClient(8888);

                IPEndPoint iep = new IPEndPoint(IPAddress.Any, 0);
                server.Receive(ref iep);

                Logger.Send(LogType.Information, "", $"Processing Request from {iep}");
                server.Send(message, message.Length, iep);
                Logger.Send(LogType.Information, "", $"- Sending: {message.Length} bytes");
                server.Close();
                Logger.Send(LogType.Information, "", $"- Closed");
            }
        }

        public override void Stop()
        {
            
        }
    }
}
