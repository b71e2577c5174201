/*
 * Serves a named pipe that carries IPCMessage requests. Each message is sent to a private handler
 * picked by reflection from its Method, and entity operations are bound to an entity type found by
 * the message's Type name. Handlers forward the request to API.RestService or UpdateData and build
 * the reply with request.Respond, which is written back to the same connection. Validate and
 * Check2FA record the connection in PushState, which is shared with the IPCPusher registered in
 * the constructor, and a disconnect removes one matching entry. Construct the server, call Start,
 * and dispose it to shut the pipe down.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using H.Pipes;
using H.Pipes.AccessControl;
using H.Pipes.Args;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Formatters;

namespace ObmeLor.IPC;

public class IPCServer : IDisposable
{
    private PipeServer<IPCMessage> Server;
    /// <summary>
    /// Session state shared between the sign-in handlers, the disconnect handler and the IPCPusher
    /// given to PushManager, so all of them see the same SessionMap.
    /// </summary>
    private IPCPushState PushState = new IPCPushState();


    public IPCServer(string name)
    {
        // CoreFormatter serializes and deserializes each IPCMessage crossing the pipe.
        Server = new PipeServer<IPCMessage>(name, new CoreFormatter<IPCMessage>());
        // Security must be set before Start, since it applies when the pipe is created. Access
        // rules by security identifier exist on Windows only.
        if (OperatingSystem.IsWindows())
            SetPipeSecurity();
        // The pusher gets this same PushState instance, so sessions added later by AddSession are
        // reachable through it.
        PushManager.AddPusher(new IPCPusher(PushState));
        // Handlers are attached here, before Start can be called, so no connection or message
        // arrives unhandled.
        Server.ClientConnected += Server_ClientConnected;
        Server.ClientDisconnected += Server_ClientDisconnected;
        Server.MessageReceived += Server_MessageReceived;
        Server.ExceptionOccurred += Server_ExceptionOccurred;
    }

    /// <summary>
    /// Grants ReadWrite on the pipe to three identities: the local logon group, LocalService and
    /// LocalSystem. Only Allow rules are added.
    /// </summary>
    private void SetPipeSecurity()
    {
        var users = new SecurityIdentifier(WellKnownSidType.LocalSid, null);
        var service = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        
        var pipeSecurity = new PipeSecurity();
        pipeSecurity.AddAccessRule(new PipeAccessRule(users, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        pipeSecurity.AddAccessRule(new PipeAccessRule(service, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        pipeSecurity.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        Server.SetPipeSecurity(pipeSecurity);
    }

    /// <summary>
    /// Pipe-level failures are only logged, with just the exception message. No reply is sent.
    /// </summary>
    private void Server_ExceptionOccurred(object? sender, ExceptionEventArgs e)
    {
        Logger.Send(LogType.Error,"", $"Exception Occurred: {e.Exception.Message}");
    }

    public void Start()
    {
        // Blocks the caller until StartAsync finishes. A failure comes out of Wait wrapped in an
        // AggregateException.
        Server.StartAsync().Wait();
    }
    
    /// <summary>
    /// Built lazily on the first GetEntity call and reused after that.
    /// </summary>
    private static List<Type>? _persistentRemotable;
    
    /// <summary>
    /// Matches on the simple type Name among Entity subclasses that implement both IRemotable and
    /// IPersistent. If two types share a name, the first in TypeList order wins. Returns null when
    /// nothing matches.
    /// </summary>
    private static Type? GetEntity(string entityName)
    {
        if (_persistentRemotable == null)
        {
            _persistentRemotable = CoreUtils.TypeList(e => e.IsSubclassOf(typeof(Entity)) 
                                                           && e.GetInterfaces().Contains(typeof(IRemotable))
                                                           && e.GetInterfaces().Contains(typeof(IPersistent))).ToList();
        }
        return _persistentRemotable.FirstOrDefault(x => x.Name == entityName);
    }

    /// <summary>
    /// Chooses the response type for the error reply in Server_MessageReceived. For example,
    /// Method.Save with entity "Customer" gives SaveResponse&lt;Customer&gt;. An empty or unknown
    /// entity falls through to the non-generic switch. Ping and Info return null, so a failure in
    /// those gets no reply.
    /// </summary>
    private static Type? GetResponseType(Method method, string entityName)
    {
        if (!string.IsNullOrWhiteSpace(entityName))
        {
            var entityType = GetEntity(entityName);
            if (entityType != null)
            {
                var responseType = method switch
                {
                    Method.Query => typeof(QueryResponse<>).MakeGenericType(entityType),
                    Method.Delete => typeof(DeleteResponse<>).MakeGenericType(entityType),
                    Method.MultiDelete => typeof(MultiDeleteResponse<>).MakeGenericType(entityType),
                    Method.Save => typeof(SaveResponse<>).MakeGenericType(entityType),
                    Method.MultiSave => typeof(MultiSaveResponse<>).MakeGenericType(entityType),
                    _ => null
                };
                if (responseType != null)
                {
                    return responseType;
                }
            }
        }
        return method switch
        {
            Method.QueryMultiple => typeof(MultiQueryResponse),
            Method.Validate => typeof(ValidateResponse),
            Method.Check2FA => typeof(Check2FAResponse),
            Method.Version => typeof(VersionResponse),
            Method.Installer => typeof(InstallerResponse),
            Method.ReleaseNotes => typeof(ReleaseNotesResponse),
            _ => null
        };
    }

    /// <summary>
    /// Passes the event args to handlers so AddSession can reach the originating connection.
    /// </summary>
    private class RequestData
    {
        public ConnectionMessageEventArgs<IPCMessage> e { get; }

        public RequestData(ConnectionMessageEventArgs<IPCMessage> e)
        {
            this.e = e;
        }
    }
    
    
    
    
    /// <summary>
    /// Resolved once when the type is initialized. The generic entries stay open definitions until
    /// MakeGenericMethod closes them per message. A missing name makes GetMethod throw, and that
    /// fails type initialization.
    /// </summary>
    private static readonly MethodInfo QueryMethod = GetMethod(nameof(Query));
    private static readonly MethodInfo SaveMethod = GetMethod(nameof(Save));
    private static readonly MethodInfo MultiSaveMethod = GetMethod(nameof(MultiSave));
    private static readonly MethodInfo DeleteMethod = GetMethod(nameof(Delete));
    private static readonly MethodInfo MultiDeleteMethod = GetMethod(nameof(MultiDelete));
    private static readonly MethodInfo QueryMultipleMethod = GetMethod(nameof(QueryMultiple));
    private static readonly MethodInfo ValidateMethod = GetMethod(nameof(Validate));
    private static readonly MethodInfo Check2FAMethod = GetMethod(nameof(Check2FA));
    private static readonly MethodInfo PingMethod = GetMethod(nameof(Ping));
    private static readonly MethodInfo InfoMethod = GetMethod(nameof(Info));
    private static readonly MethodInfo VersionMethod = GetMethod(nameof(Version));
    private static readonly MethodInfo ReleaseNotesMethod = GetMethod(nameof(ReleaseNotes));
    private static readonly MethodInfo InstallerMethod = GetMethod(nameof(Installer));

    private IPCMessage QueryMultiple(IPCMessage request, RequestData data)
    {
        // Runs the multi-query with isSecure set to true.
        var multiQueryResponse = API.RestService.QueryMultiple(request.GetRequest<MultiQueryRequest>(), isSecure: true, Logger.New());
        return request.Respond(multiQueryResponse);
    }

    private IPCMessage Validate(IPCMessage request, RequestData data)
    {
        var validateRequest = request.GetRequest<ValidateRequest>();
        var response = API.RestService.Validate(validateRequest, Logger.New());
        // A session is registered only when validation returns Okay. Other statuses are replied to
        // without one.
        if (response.ValidationStatus == ValidationStatus.Okay)
            AddSession(data, response.Session, validateRequest.Credentials.Platform);
        return request.Respond(response);
    }

    /// <summary>
    /// A signed-in session joins the push sessions of its connection and is polled once.
    /// </summary>
    private void AddSession(RequestData data, Guid sessionID, Platform platform)
    {
        var session = new IPCPushState.Session(data.e.Connection, sessionID, platform);
        // The indexer overwrites an entry with the same session ID, so signing in again rebinds
        // that session to the newer connection.
        PushState.SessionMap[sessionID] = session;
        PushState.Poll(session);
    }
    private IPCMessage Ping(IPCMessage request, RequestData data)
    {
        // Answered locally with Success, without calling the REST service.
        var response = new PingResponse().Status(StatusCode.Success);
        return request.Respond(response);
    }
    private IPCMessage Info(IPCMessage request, RequestData data)
    {
        var response = API.RestService.Info(request.GetRequest<InfoRequest>(), Logger.New());
        return request.Respond(response);
    }
    private IPCMessage Check2FA(IPCMessage request, RequestData data)
    {
        var check2FARequest = request.GetRequest<Check2FARequest>();
        var response = API.RestService.Check2FA(check2FARequest, Logger.New());
        // Unlike Validate, the session ID comes from the request's credentials, not from the
        // response.
        if (response.Valid)
            AddSession(data, check2FARequest.Credentials.Session, check2FARequest.Credentials.Platform);
        return request.Respond(response);
    }
    /// <summary>
    /// Reached only through reflection after MakeGenericMethod, with T taken from the message's
    /// Type.
    /// </summary>
    private IPCMessage Query<T>(IPCMessage request, RequestData data)
        where T : Entity, new()
    {
        var response = API.RestService<T>.List(request.GetRequest<QueryRequest<T>>(), Logger.New());
        return request.Respond(response);
    }
    private IPCMessage Save<T>(IPCMessage request, RequestData data)
        where T : Entity, new()
    {
        var response = API.RestService<T>.Save(request.GetRequest<SaveRequest<T>>(), Logger.New());
        return request.Respond(response);
    }
    private IPCMessage MultiSave<T>(IPCMessage request, RequestData data)
        where T : Entity, new()
    {
        var response = API.RestService<T>.MultiSave(request.GetRequest<MultiSaveRequest<T>>(), Logger.New());
        return request.Respond(response);
    }
    private IPCMessage Delete<T>(IPCMessage request, RequestData data)
        where T : Entity, new()
    {
        var response = API.RestService<T>.Delete(request.GetRequest<DeleteRequest<T>>(), Logger.New());
        return request.Respond(response);
    }
    private IPCMessage MultiDelete<T>(IPCMessage request, RequestData data)
        where T : Entity, new()
    {
        var response = API.RestService<T>.MultiDelete(request.GetRequest<MultiDeleteRequest<T>>(), Logger.New());
        return request.Respond(response);
    }
    private IPCMessage Version(IPCMessage request, RequestData data)
    {
        // Version, release notes and installer replies come straight from UpdateData and do not
        // use the request body.
        return request.Respond(new VersionResponse { Version = ObmeLor.Server.UpdateData.GetUpdateVersion() });
    }
    private IPCMessage ReleaseNotes(IPCMessage request, RequestData data)
    {
        return request.Respond(new ReleaseNotesResponse(){ReleaseNotes = ObmeLor.Server.UpdateData.GetReleaseNotes()});
    }
    
    private IPCMessage Installer(IPCMessage request, RequestData data)
    {
        return request.Respond(new InstallerResponse{ Installer = ObmeLor.Server.UpdateData.GetUpdateInstaller()});
    }
    
    /// <summary>
    /// Looks only at private and public instance methods, so a static handler would not be found.
    /// </summary>
    private static MethodInfo GetMethod(string name) => 
        typeof(IPCServer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance) ?? 
        throw new Exception($"Invalid method '{name}'");

    private void Server_MessageReceived(object? sender, ConnectionMessageEventArgs<IPCMessage> e)
    {
        // Moves the work off the pipe's event thread. Requests on one connection can therefore run
        // concurrently, and their replies can be written in a different order from the requests.
        Task.Run(() =>
        {
            try
            {
                if (e.Message == null) throw new Exception("Invalid message");
                
                var method = e.Message.Method switch
                {
                    Method.Query => QueryMethod,
                    Method.QueryMultiple => QueryMultipleMethod,
                    Method.Delete => DeleteMethod,
                    Method.MultiDelete => MultiDeleteMethod,
                    Method.Save => SaveMethod,
                    Method.MultiSave => MultiSaveMethod,
                    Method.Check2FA => Check2FAMethod,
                    Method.Validate => ValidateMethod,
                    Method.Ping => PingMethod,
                    Method.Info => InfoMethod,
                    Method.Version => VersionMethod,
                    Method.ReleaseNotes => ReleaseNotesMethod,
                    Method.Installer => InstallerMethod,
 
                    _ => throw new Exception($"Invalid method '{e.Message.Method}'")
                };

                // A non-empty Type closes the generic handler over the entity. If Type is set on a
                // non-generic handler, MakeGenericMethod throws. If Type is empty for a generic
                // one, Invoke throws on the open method. Either way control goes to the catch
                // below.
                if (!string.IsNullOrWhiteSpace(e.Message.Type))
                {
                    var entity = GetEntity(e.Message.Type) ?? throw new Exception($"No entity '{e.Message.Type}'");
                    method = method.MakeGenericMethod(entity);
                }

                // Invoke wraps a handler's exception in TargetInvocationException before it
                // reaches the catch.
                var response = method.Invoke(this, [e.Message, new RequestData(e)]) as IPCMessage;

                // The write is not awaited. Its failure is only logged through the continuation,
                // where task.Exception is an AggregateException.
                e.Connection.WriteAsync(response).ContinueWith(task =>
                {
                    if (task.Exception != null)
                    {
                        Logger.Send(LogType.Error, "", $"Error in response: {task.Exception.FormatException()}");
                    }
                });
            }
            catch (Exception ee)
            {
                Logger.Send(LogType.Error, "", ee.Message);
                if (e.Message != null)
                {
                    // Example: Method.Delete with Type "Order" that fails builds
                    // DeleteResponse<Order> with Status Error and the exception message in
                    // Messages. When no response type applies, the client gets no reply.
                    var responseType = GetResponseType(e.Message.Method, e.Message.Type);
                    if (responseType != null)
                    {
                        // Relies on every type returned by GetResponseType deriving from
                        // Clients.Response and having a parameterless constructor.
                        var obj = Activator.CreateInstance(responseType) as Clients.Response;
                        obj.Status = StatusCode.Error;
                        obj.Messages.Add(ee.Message);
                        e.Connection.WriteAsync(e.Message.Respond(obj)).ContinueWith(task =>
                        {
                            if (task.Exception != null)
                            {
                                Logger.Send(LogType.Error, "", $"Error in response: {task.Exception.FormatException()}");
                            }
                        });
                    }
                }
            }
        });
    }

    private void Server_ClientDisconnected(object? sender, ConnectionEventArgs<IPCMessage> e)
    {
        Logger.Send(LogType.Info, "", $"Client Disconnected");
        // Removes the first session found bound to this connection, one entry per disconnect.
        var id = PushState.SessionMap.Where(x => x.Value.Connection == e.Connection).FirstOrDefault().Key;
        PushState.SessionMap.TryRemove(id, out var _);
        // DisposeAsync is started but not awaited.
        e.Connection.DisposeAsync();
    }

    private void Server_ClientConnected(object? sender, ConnectionEventArgs<IPCMessage> e)
    {
        Logger.Send(LogType.Info, "", $"Client Connected");
    }


    public void Dispose()
    {
        // Blocks until the pipe server has finished disposing.
        Server.DisposeAsync().AsTask().Wait();
        
    }

    /// <summary>
    /// When the object is collected, this runs Dispose so a server that was never disposed
    /// explicitly still releases its pipe server.
    /// </summary>
    ~IPCServer() => Dispose();
}
