/*
 * Sends RestSharp requests to a server addressed by the Protocol, URL and Port properties and
 * deserializes the replies. Each call builds a new RestClient from those three properties, so
 * changing them affects the next request. The Try methods report a failed transport, a non-200
 * status or an undeserializable body through an error string. GetRequest, PostRequest and
 * SendRequest throw with that text instead. Ping only checks that a response arrived.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using ObmeLor.Core;
using RestSharp;
using Serialization = ObmeLor.Core.Serialization;

namespace ObmeLor.Client.Remote.Json
{
    public class HttpJsonClient
    {
        public string Protocol { get; set; }

        public string URL { get; set; }

        public int Port { get; set; }

        public HttpJsonClient(string protocol, string url, int port)
        {
            Protocol = protocol;
            URL = url;
            Port = port;
        }

        /// <summary>
        /// Returns true only when the transport succeeded, the status is exactly 200 OK and the
        /// body deserializes into T. Otherwise result stays default and error holds a message. A
        /// non-200 status is thrown inside the outer try, so a 404 ends as "Could not connect to
        /// the server: HTTP Request returns 404 …".
        /// </summary>
        public bool TrySendRequest<T>(RestRequest request, out T result, [NotNullWhen(false)] out string? error)
        {
            RestClient client = new RestClient(new Uri(string.Format("{0}://{1}:{2}", (object)Protocol, (object)URL, (object)Port)));
            result = default(T);
            error = (string)null;
            try
            {
                RestResponse restResponse = client.Execute(request);
                if(restResponse.ErrorException == null)
                {
                    if(restResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("HTTP Request returns {0} {1}", (object)(int)restResponse.StatusCode, (object)restResponse.StatusCode.ToString().SplitCamelCase())); //throw exception
                    }
                    try
                    {
                        result = Serialization.Deserialize<T>(restResponse.Content, true);
                        return true;
                    }
                    catch(Exception ex)
                    {
                        // Caught here so a bad body is not reported as a connection error; the raw
                        // content is appended to help diagnosis.
                        error = "Unable to deserialize response!\n\n" + ex.Message + "\n\n" + restResponse.Content;
                    }
                }
                else
                {
                    // A set ErrorException means the request failed at transport level, so the
                    // status code is not examined.
                    error = "Could not connect to the server.";
                }
            }
            catch(Exception ex)
            {
                error = "Could not connect to the server: " + ex.Message;
            }
            return false;
        }

        /// <summary>
        /// When TrySendRequest returns false, error is non-null, so the thrown exception always
        /// carries a message.
        /// </summary>
        public T SendRequest<T>(RestRequest request) => TrySendRequest<T>(request, out T result, out string? error) ? result : throw new Exception(error);

        /// <summary>
        /// Any response without a transport error counts as reachable, whatever its status, so a
        /// 500 still returns true.
        /// </summary>
        public bool Ping(string endPoint)
        {
            RestRequest request = new RestRequest(endPoint, Method.Get)
            {
                Timeout = TimeSpan.FromSeconds(10.0)
            };
            RestClient restClient = new RestClient(new Uri(string.Format("{0}://{1}:{2}", (object)Protocol, (object)URL, (object)Port)));
            try
            {
                if(restClient.Execute(request).ErrorException == null)
                {
                    return true;
                }
            }
            catch(Exception)
            {
            }
            return false;
        }

        public bool Ping() => Ping("");

        public bool TryGetRequest<T>(string command, out T result, [NotNullWhen(false)] out string? error)
        {
            RestRequest request = new RestRequest(command, Method.Get)
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
            request.RequestFormat = DataFormat.Json;
            return TrySendRequest(request, out result, out error);
        }

        public T GetRequest<T>(string command)
        {
            return TryGetRequest<T>(command, out var result, out var error) ? result : throw new Exception(error);
        }

        /// <summary>
        /// The object is serialized with Serialize(..., false) and sent as the POST body; any
        /// failure throws through SendRequest.
        /// </summary>
        public T PostRequest<T>(object? request, string command)
        {
            string stringToSend = Serialization.Serialize(request, false);
            RestRequest request1 = new RestRequest(command, Method.Post)
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
            request1.AddOrUpdateParameter("application/json", (object)stringToSend, ParameterType.RequestBody, true);
            request1.RequestFormat = DataFormat.Json;
            return SendRequest<T>(request1);
        }
    }
}
