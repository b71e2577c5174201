/*
 * Sends entity operations to a server over HTTP. Each data method builds a typed request, stamps
 * it through PrepareRequest, posts it with SendRequest and maps the response Status to a result or
 * a RemoteException. SendRequest resolves the server key to a URL through RestClientCache and
 * reuses one RestSharp client per URL from StaticRestClients. It encodes the body as binary when
 * both the format and the request type allow it, and can unpack a base64 Deflate payload wrapped
 * in CompressedResponse. Transport and HTTP failures come back as a response with Status Exception
 * rather than as thrown exceptions. A successful validation stores its password argument in the
 * static PasswordCache.
 */
using ObmeLor.Core;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace ObmeLor.Clients
{
    /// <summary>
    /// JSON envelope read when compression is enabled; only Response is used here, holding base64
    /// text of Deflate-compressed bytes.
    /// </summary>
    public class CompressedResponse
    {
        public string ContentType { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public int Status { get; set; }
        public string StatusCode { get; set; }
        public string Response { get; set; }

        public Dictionary<string, string> Options { get; set; }

        public CompressedResponse()
        {
            Headers = new Dictionary<string, string>();
            Options = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Process-wide value written by Validate after a successful check, shared by every client
    /// instance.
    /// </summary>
    static class PasswordCache
    {
        public static String Password { get; set; }
    }

    /// <summary>
    /// A system exception means that the server has probably failed!
    /// </summary>
    public class RemoteException : RequestException
    {
        public RemoteException(IEnumerable<string> messages, Request request) : base(string.Join("\n", messages), StatusCode.Error, request)
        {
        }

        public RemoteException(string message, Request request) : base(message, StatusCode.Error, request)
        {
        }

        public RemoteException(string message, StatusCode statusCode, Request request) : base(message, statusCode, request)
        {
        }
    }

    /// <summary>
    /// Caches one RestSharp client per URL string; keys are compared as exact strings, so
    /// differently written forms of one address get separate clients.
    /// </summary>
    public static class StaticRestClients
    {
        public static Dictionary<string, RestClient> Clients = new Dictionary<string, RestClient>();

        public static RestClient GetClient(string url)
        {
            // Parsing first means a malformed url throws before anything is cached.
            var uri = new Uri(url);
            if (!Clients.TryGetValue(url, out RestClient? client))
            {
                client = new RestClient(uri);
                Clients.Add(url, client);
            }

            return client;
        }
    }

    /// <summary>
    /// RestClient is a client layer for sending REST HTTPS request to a server
    /// </summary>
    public class RestClient<TEntity> : SyncBaseClient<TEntity> where TEntity : Entity, new()
    {
        /// <summary>
        /// Passed to Encryption.Encrypt when building a PIN login.
        /// </summary>
        private bool _simpleencryption;
        /// <summary>
        /// Key handed to RestClientCache to look up the URL and database info, not used as an
        /// address directly.
        /// </summary>
        private string _server;

        /// <summary>
        /// When set, every response body from SendRequest is treated as a CompressedResponse
        /// envelope.
        /// </summary>
        private bool _compression;
        
        /// <summary>
        /// Its Version goes into every SendRequest query string and it drives binary writing and
        /// reading.
        /// </summary>
        private BinarySerializationSettings _binarysettings;

        public RestClient(string server, bool useSimpleEncryption, bool compression, BinarySerializationSettings binarySerializationSettings)
        {
            _server = server;
            _simpleencryption = useSimpleEncryption;
            _compression = compression;
            _binarysettings = binarySerializationSettings;

            RestClientCache.Check(server);
        }

        /// <summary>
        /// Shorter constructors fall back to BinarySerializationSettings.Latest, no compression and
        /// no simple encryption.
        /// </summary>
        public RestClient(string server, bool simpleencryption, bool compression) : this(server, simpleencryption, compression, BinarySerializationSettings.Latest)
        {

        }

        public RestClient(string server, bool simpleencryption) : this(server, simpleencryption, false)
        {

        }

        public RestClient(string server) : this(server, false)
        {

        }

        /// <summary>
        /// Fills platform, version and session from ClientFactory; the static BeforeRequest hook
        /// runs last, so it sees these values. Validate overrides Session after this call, so the
        /// order matters there.
        /// </summary>
        private void PrepareRequest(Request request)
        {
            request.Credentials.Platform = ClientFactory.Platform;
            request.Credentials.Version = ClientFactory.Version;
            request.Credentials.Session = ClientFactory.SessionID;
            Request.BeforeRequest?.Invoke(request);
        }

        /// <summary>
        /// Posts the request and returns the decoded TResponse; an empty URL, a transport error, a
        /// non-200 status or a decoding failure each yields a new TResponse with Status Exception
        /// and explanatory messages.
        /// </summary>
        protected TResponse? SendRequest<TRequest, TResponse>(TRequest request, string Action, SerializationFormat requestFormat, SerializationFormat responseFormat, bool includeEntity = true)
                        where TRequest : Request
                        where TResponse : Response, new()
        {
            TResponse? result = null;

            String url = RestClientCache.URL(_server);
            if(string.IsNullOrEmpty(url))
            {
                result = (TResponse) Activator.CreateInstance(typeof(TResponse));
                result.Status = StatusCode.Exception;
                result.Messages.Add("Server URL not set!");
                return result;
            }
            
            var client = StaticRestClients.GetClient(url);
            
            // For Action "List" with an entity type named Customer and binary formats, the
            // resource is ListCustomer?format=Binary&responseFormat=Binary&serializationVersion=
            // followed by the settings version. The timeout comes from the base client's Timeout.
            var restRequest = new RestRequest($"{Action}{ (includeEntity ? typeof(TEntity).Name : "") }?format={requestFormat}&responseFormat={responseFormat}&serializationVersion={_binarysettings.Version}", Method.Post)
            {
                Timeout = TimeSpan.FromMilliseconds(base.Timeout.TotalMilliseconds)
            };

            // Binary encoding needs both a Binary requestFormat and a request implementing
            // ISerializeBinary; otherwise the body falls back to JSON.
            if(requestFormat == SerializationFormat.Binary 
                && request is ISerializeBinary binarySerializable)
            {
                var data = Serialization.WriteBinary(binarySerializable, _binarysettings);
                restRequest.AddOrUpdateParameter("application/octet-stream", data, ParameterType.RequestBody, true);
                restRequest.RequestFormat = DataFormat.None;
            }
            else
            {
                var stringtosend = Serialization.Serialize(request, false);
                restRequest.AddOrUpdateParameter("application/json", stringtosend, ParameterType.RequestBody, true);
                restRequest.RequestFormat = DataFormat.Json;
            }
            
            try
            {
                RestResponse restResponse = client.Execute(restRequest);

                if(result == null)
                    if (restResponse.ErrorException == null)
                    {
                        // Thrown inside the try, so the outer catch turns it into a Status
                        // Exception response carrying this HTTP text.
                        if (restResponse.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            //throw exception
                            throw new Exception($"HTTP Request returns {(int)restResponse.StatusCode} {restResponse.StatusCode.ToString().SplitCamelCase()}");
                        }

                        try
                        {
                            Stream data;
                            if(_compression)
                            {

                                // The compressed path parses Content as JSON, base64-decodes
                                // Response and inflates it into a new MemoryStream. Without
                                // compression, the raw bytes are read as they are.
                                var responseString = Serialization.Deserialize<CompressedResponse>(restResponse.Content, true).Response;
                                Byte[] decodedBinary = Convert.FromBase64String(responseString);

                                var responseStream = new MemoryStream(decodedBinary);
                                data = new MemoryStream();

                                using (var decompressionStream = new DeflateStream(responseStream, CompressionMode.Decompress))
                                {
                                    decompressionStream.CopyTo(data);
                                }
                            } else
                                data = new MemoryStream(restResponse.RawBytes);

                            // As with the request, binary reading needs both the Binary format and
                            // a TResponse implementing ISerializeBinary; otherwise the stream goes
                            // to the JSON deserializer.
                            if(responseFormat == SerializationFormat.Binary
                                && typeof(TResponse).HasInterface<ISerializeBinary>())
                            {
                                result = (TResponse?)Serialization.ReadBinary(typeof(TResponse), data, _binarysettings); 
                            }
                            else
                            {
                                result = Serialization.Deserialize<TResponse>(data, true);
                            }
                            data.Dispose();
                        }
                        catch (Exception e)
                        {
                            // Rethrown with the raw content so the outer catch records it as a
                            // message on the Status Exception response.
                            throw new Exception($"Unable to deserialize response!\n\n{e.Message}\n\n{restResponse.Content}");
                        }
                    }
                    else
                    {
                        // Transport failures are logged with the user, action and response before
                        // being folded into the result. The message prefers ErrorMessage, then the
                        // exception text, then the ResponseStatus.
                        Logger.Send(LogType.Error, ClientFactory.UserID, Action + (includeEntity ? typeof(TEntity).Name : "") + " failed: " +
                                                                                 $"HTTP {(int)restResponse.StatusCode} {restResponse.StatusCode} | {restResponse.ErrorMessage}\n" +
                                                                                 "Response: " + restResponse.Content);
                        result = Activator.CreateInstance<TResponse>();
                        result.Status = StatusCode.Exception;
                        result.Messages.Add(restResponse.ErrorMessage ?? restResponse.ErrorException?.Message ??
                                            $"Request failed ({restResponse.ResponseStatus})" );
                    }
            }
            catch (Exception e)
            {
                result = Activator.CreateInstance<TResponse>();
                result.Status = StatusCode.Exception;
                result.Messages.Add(e.Message);
                if (e.InnerException != null)
                {
                    // Only one level of inner exception is added, prefixed with "- ".
                    result.Messages.Add("- " + e.InnerException.Message);
                }
            }

            return result;
        }

        protected override IValidationData DoValidate(string userid, string password, Guid session = new Guid())
        {
            return Validate(userid, password, false, session);
        }

        protected override IValidationData DoValidate(string pin, Guid session = new Guid())
        {
            return Validate(null, pin, true, session);
        }

        protected override IValidationData DoValidate(Guid session = new Guid())
        {
            return Validate(null, null, false, session);
        }

        /// <summary>
        /// Handles three modes: user and password, PIN (the PIN arrives in password), and session
        /// only when both are null. In PIN mode, UserID and Password carry the current UTC tick
        /// count encrypted under two fixed keys, and the PIN goes in its own field.
        /// </summary>
        private IValidationData Validate(string? userid, string? password, bool usePin, Guid session = new Guid())
        {
            String time;
            time = DateTime.Now.ToUniversalTime().Ticks.ToString();

            var request = new ValidateRequest();
            request.UsePIN = usePin;
            if(usePin)
            {
                request.UserID = Encryption.Encrypt(time, "<PIN_USER_KEY>", _simpleencryption);
                request.Password = Encryption.Encrypt(time, "<PIN_PASSWORD_KEY>", _simpleencryption);
                request.PIN = password;
            } 
            else
            {
                request.UserID = userid;
                request.Password = password;
            }

            PrepareRequest(request);

            // Applied after PrepareRequest so an explicit session replaces
            // ClientFactory.SessionID; Guid.Empty keeps the factory value.
            if (session != Guid.Empty)
            {
                request.Credentials.Session = session;
            }

            var response = SendRequest<ValidateRequest, ValidateResponse>(request, "validate", SerializationFormat.Binary, SerializationFormat.Binary, false);
            if (response != null)
            {
                if (response.Status.Equals(StatusCode.OK))
                {
                    // Stores the password argument as given, which is the PIN in PIN mode and null
                    // for session-only validation.
                    PasswordCache.Password = password;
                    return new ValidationData(response.ValidationStatus, response.UserID, response.UserGuid, response.SecurityID, response.Session, response.Recipient2FA, response.PasswordExpiration);
                }
                else if (response.Status == StatusCode.Exception)
                {
                    // Only Status Exception throws; any other non-OK status falls through to a
                    // Failed result with empty ids.
                    throw new RemoteException(response.Messages, request);
                }
            }
            return new ValidationData(ValidationStatus.Failed, "", Guid.Empty, Guid.Empty, Guid.Empty, null, DateTime.MinValue);
        }

        /// <summary>
        /// OK returns the server's Valid flag, NotAuthenticated returns false, and every other
        /// status throws with the server messages.
        /// </summary>
        protected override bool DoCheck2FA(string code, Guid? session)
        {
            var request = new Check2FARequest(code);
            PrepareRequest(request);

            var response = SendRequest<Check2FARequest, Check2FAResponse>(request, "check_2fa", SerializationFormat.Binary, SerializationFormat.Binary, false);
            if(response != null)
            {
                switch(response.Status)
                {
                    case StatusCode.OK: return response.Valid;
                    case StatusCode.NotAuthenticated: return false;
                    default: throw new RemoteException(response.Messages, request);
                }
            }

            return false;
        }

        /// <summary>
        /// Reports connected without contacting the server; DoPing performs the real check.
        /// </summary>
        public override bool IsConnected()
        {
            return true;
        }

        /// <summary>
        /// Posts to List plus the entity name; NotAuthenticated gets its own message, while other
        /// failures carry the server's messages.
        /// </summary>
        protected override CoreTable? DoQuery(Filter<TEntity>? filter, Columns<TEntity>? columns, SortOrder<TEntity>? sort = null, CoreRange? range = null)
        {
            var request = new QueryRequest<TEntity>(filter, columns, sort, range);
            PrepareRequest(request);

            var response = SendRequest<QueryRequest<TEntity>, QueryResponse<TEntity>>(request, "List", SerializationFormat.Binary, SerializationFormat.Binary);

            if (response != null)
            {
                switch (response.Status)
                {
                    case StatusCode.OK: return response.Items;
                    case StatusCode.NotAuthenticated: throw new RemoteException("Client not authenticated", StatusCode.NotAuthenticated, request);
                    default: throw new RemoteException(response.Messages, request);
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same List endpoint as DoQuery with no column selection and converts each
        /// returned row to a TEntity. It returns an empty array when Items is null.
        /// </summary>
        protected override TEntity[] DoLoad(Filter<TEntity>? filter = null, SortOrder<TEntity>? sort = null, CoreRange? range = null)
        {
            List<TEntity> entities = new List<TEntity>();

            var request = new QueryRequest<TEntity>(filter, null, sort, range);
            PrepareRequest(request);
            var response = SendRequest<QueryRequest<TEntity>, QueryResponse<TEntity>>(request, "List", SerializationFormat.Binary, SerializationFormat.Binary);

            if (response != null && response.Status == StatusCode.NotAuthenticated)
                throw new RemoteException("Client not authenticated", StatusCode.NotAuthenticated, request);
            if (response != null && response.Status != StatusCode.OK)
                throw new RemoteException(response.Messages, request);

            if(response.Items != null)
                foreach (var row in response.Items.Rows)
                {
                    entities.Add(row.ToObject<TEntity>());
                }
            return entities.ToArray();
        }

        /// <summary>
        /// All named queries go in one request; includeEntity is false, so the action is just
        /// QueryMultiple.
        /// </summary>
        protected override Dictionary<string, CoreTable>? DoQueryMultiple(Dictionary<string, IQueryDef> queries)
        {
            MultiQueryRequest request = new MultiQueryRequest();
            foreach(var kp in queries)
            {
                request.AddQuery(kp.Key, kp.Value);
            }

            PrepareRequest(request);

            MultiQueryResponse? response = SendRequest<MultiQueryRequest, MultiQueryResponse>(request, "QueryMultiple", SerializationFormat.Binary, SerializationFormat.Binary, false);

            if(response != null)
            {
                switch(response.Status)
                {
                    case StatusCode.OK: return response.Tables;
                    case StatusCode.NotAuthenticated: throw new RemoteException("Client not authenticated", request);
                    default: throw new RemoteException(response.Messages, request);
                }
            }

            return null;
        }

        /// <summary>
        /// On OK the server's changed values are written back with observing switched off, then
        /// committed. Names that don't resolve to a TEntity property are skipped, and each value is
        /// converted with ChangeType to the property's type.
        /// </summary>
        protected override void DoSave(TEntity entity, string auditnote)
        {

            var request = new SaveRequest<TEntity>(entity, auditnote);
            request.ReturnOnlyChanged = true;
            PrepareRequest(request);

            var response = SendRequest<SaveRequest<TEntity>, SaveResponse<TEntity>>(request, "Save", SerializationFormat.Binary, SerializationFormat.Binary);
            switch (response.Status)
            {
                case StatusCode.OK:
                    // force entity to update all its properties
                    entity.SetObserving(false);
                    foreach (var (kPropertyName, value) in response.ChangedValues)
                    {
                        if (CoreUtils.TryGetProperty<TEntity>(kPropertyName, out var pi))
                        {
                            entity.SetPropertyValue(kPropertyName, value.ChangeType(pi.PropertyType));
                        }
                    }
                    
                    entity.CommitChanges();
                    entity.SetObserving(true);
                    break;                    
                case StatusCode.NotAuthenticated: 
                    throw new RemoteException("Client not authenticated", request);
                default: 
                    throw new RemoteException(response.Messages, request);
            }
        }

        /// <summary>
        /// ChangedValues is matched to entities by index, so the array taken once here fixes the
        /// order the response must follow.
        /// </summary>
        protected override void DoSave(IEnumerable<TEntity> entities, string auditnote)
        {
            var entitiesArray = entities.ToArray();
            var request = new MultiSaveRequest<TEntity>(entitiesArray, auditnote);
            request.ReturnOnlyChanged = true;
            
            PrepareRequest(request);

            var response = SendRequest<MultiSaveRequest<TEntity>, MultiSaveResponse<TEntity>>(request, "MultiSave", SerializationFormat.Binary, SerializationFormat.Binary);
            switch (response.Status)
            {
                case StatusCode.OK:
                    for (var i = 0; i < entitiesArray.Length; i++)
                    {
                        var entity = entitiesArray[i];
                        var valueDictionary = response.ChangedValues[i];
                        
                        // force entity to update all its properties
                        entity.SetObserving(false);
                        foreach (var (kPropertyName, value) in valueDictionary)
                        {
                            if (CoreUtils.TryGetProperty<TEntity>(kPropertyName, out var pi))
                            {
                                entity.SetPropertyValue(kPropertyName, value.ChangeType(pi.PropertyType));
                            }
                        }
                        
                        entity.CommitChanges();
                        entity.SetObserving(true);
                    }
                    break;            
                case StatusCode.NotAuthenticated: 
                    throw new RemoteException("Client not authenticated", request);
                default: 
                    throw new RemoteException(response.Messages, request);
            }
        }


        protected override void DoDelete(TEntity entity, string auditnote)
        {
            var request = new DeleteRequest<TEntity>(entity, auditnote);
            PrepareRequest(request);

            var response = SendRequest<DeleteRequest<TEntity>, DeleteResponse<TEntity>>(request, "Delete", SerializationFormat.Binary, SerializationFormat.Binary);
            switch (response.Status)
            {
                // A successful delete changes nothing on the local entity.
                case StatusCode.OK: break;                    
                case StatusCode.NotAuthenticated: throw new RemoteException("Client not authenticated", request);
                default: throw new RemoteException(response.Messages, request);
            }
        }

        protected override void DoDelete(IEnumerable<TEntity> entities, string auditnote)
        {
            var request = new MultiDeleteRequest<TEntity>(entities.AsArray(), auditnote);
            PrepareRequest(request);

            var response = SendRequest<MultiDeleteRequest<TEntity>, MultiDeleteResponse<TEntity>>(request, "MultiDelete", SerializationFormat.Binary, SerializationFormat.Binary);
            switch (response.Status)
            {
                case StatusCode.OK: break;                    
                case StatusCode.NotAuthenticated: throw new RemoteException("Client not authenticated", request);
                default: throw new RemoteException(response.Messages, request);
            }
        }

        /// <summary>
        /// True only for a 200 status with no transport error; any exception, including an
        /// unresolvable URL, gives false.
        /// </summary>
        protected override bool DoPing()
        {
            var request = new RestRequest("/ping", Method.Get)
            {
                Timeout = TimeSpan.FromSeconds(20),
            };
            try
            {
                var client = StaticRestClients.GetClient(RestClientCache.URL(_server));
                var response = client.Execute(request);
                if (response.StatusCode != System.Net.HttpStatusCode.OK || response.ErrorException != null)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fetches Info from every URL in parallel and returns the first URL whose task completes
        /// with a non-blank Version, along with that info. Faulted tasks and blank versions are
        /// dropped; if none qualify, it returns "" with an empty DatabaseInfo. Tasks still running
        /// after a winner are left to finish on their own.
        /// </summary>
        public static String Ping(string[] urls, out DatabaseInfo info)
        {
            string url = "";
            info = new DatabaseInfo();
            List<Task<Tuple<string, DatabaseInfo>>> tasks = urls.Select(x =>
                    Task.Run(() => new Tuple<string, DatabaseInfo>(x, new RestClient<User>(x).Info())))
                .ToList();

            while (tasks.Count > 0)
            {
                // Blocks the calling thread until some task finishes.
                var completed = Task.WhenAny(tasks).Result;
                if (completed.Status == TaskStatus.RanToCompletion && !string.IsNullOrWhiteSpace(completed.Result.Item2.Version))
                {
                    url = completed.Result.Item1;
                    info = completed.Result.Item2;
                    break;
                }

                tasks.Remove(completed);
            }

            return url;
        }

        /// <summary>
        /// Answered from RestClientCache; no request is sent here.
        /// </summary>
        public override DatabaseInfo Info()
        {
            return RestClientCache.Info(_server);
        }
        
        /// <summary>
        /// Returns the raw /version body, or "" when no URL is known or the body is null.
        /// </summary>
        public override string Version()
        {
            string url = RestClientCache.URL(_server);
            if(String.IsNullOrEmpty(url))
            {
                return "";
            }

            var client = StaticRestClients.GetClient(url);
            
            var version = new RestRequest("/version", Method.Get);
            var response = client.Execute(version);
            return response.Content ?? "";
        }

        public override String ReleaseNotes()
        {
            var url = RestClientCache.URL(_server);
            if(String.IsNullOrEmpty(url))
                return "";


            var client = StaticRestClients.GetClient(url);
            
            var releasenotes = new RestRequest("/releasenotes", Method.Get);
            var response = client.Execute(releasenotes);
            return response.Content ?? "";
        }
        
        /// <summary>
        /// Ten minutes for installer downloads, compared with the 10 to 60 seconds used elsewhere.
        /// </summary>
        private static readonly TimeSpan InstallerTimeout = TimeSpan.FromMinutes(10);

        public override byte[]? Installer()
        {
            var url = RestClientCache.URL(_server);
            if(String.IsNullOrEmpty(url))
                return null;

            var client = StaticRestClients.GetClient(url);            
            var install = new RestRequest("/install", Method.Get)
            {
                Timeout = InstallerTimeout
            };
            var response = client.Execute(install);
            return response.RawBytes;
        }
        
        /// <summary>
        /// Blocks synchronously on the async download; the caller owns the returned stream.
        /// </summary>
        public override Stream? InstallerStream()
        {
            var url = RestClientCache.URL(_server);
            if(String.IsNullOrEmpty(url))
                return null;

            var client = StaticRestClients.GetClient(url);
            var install = new RestRequest("/install", Method.Get)
            {
                Timeout = InstallerTimeout
            };
            return client.DownloadStreamAsync(install).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Parses the /classes reply by trimming brackets, splitting on commas and stripping
        /// quotes, so ["Customer","Job"] gives Customer and Job. Duplicates are skipped, and a
        /// failed request yields an empty result.
        /// </summary>
        public override IEnumerable<string> SupportedTypes()
        {
            List<string> types = new List<string>();
            var client = StaticRestClients.GetClient(RestClientCache.URL(_server));
            var request = new RestRequest("/classes", Method.Get)
            {
                Timeout = TimeSpan.FromSeconds(20)
            };
            try
            {
                var response = client.Execute(request);
                if (response.ErrorException == null)
                {
                    foreach (var name in response.Content.Trim(new[] { '[', ']' }).Split(','))
                    {
                        var cname = name.Trim('"');
                        if (!types.Contains(cname))
                        {
                            types.Add(cname);
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }
            request = null;
            client = null;

            return types.ToArray();
        }
    }
}
