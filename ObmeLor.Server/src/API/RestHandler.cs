/*
 * Serves an HTTP REST API over GenHTTP. GET and HEAD requests return the advertised endpoint and
 * class lists, update files, server info or a ping. POST requests read a body in the format named
 * by query parameters, pass it to RestService and serialize the reply the same way. Database POSTs
 * split the endpoint into an operation prefix found in methodMap and a type name looked up in the
 * lazily built _remotable map, then invoke the matching generic static method by reflection. Any
 * exception thrown while handling becomes a 500 response.
 */
using System.Reflection;
using System.Linq.Expressions;
using System.Net;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Server;

using GenHTTP.Modules.IO;
using GenHTTP.Modules.IO.FileSystem;
using GenHTTP.Modules.IO.Streaming;

using GenHTTP.Api.Content;
using GenHTTP.Api.Protocol;
using GenHTTP.Api.Routing;
using GenHTTP.Api.Infrastructure;
using RequestMethod = GenHTTP.Api.Protocol.RequestMethod;

namespace ObmeLor.API;

public class RestHandler : IHandler
{
    
    /// <summary>
    /// Builds the advertised lists once. Each Entity subclass implementing IRemotable counts only
    /// if its entity name, with dots replaced by underscores, is among the database's supported
    /// types. For each such type it adds that name to operations and adds six endpoint names built
    /// from the short type name, for example ListX, LoadX and SaveX for a type named X.
    /// </summary>
    public RestHandler(IHandler parent)
    {
        Parent = parent;
        endpoints = new List<string>();
        operations = new List<string>();
        var entityTypes = CoreUtils.TypeList(x => x.IsSubclassOf(typeof(Entity)) && x.GetInterfaces().Contains(typeof(IRemotable)));
        var supportedTypes = DbFactory.SupportedTypes();
        foreach (var type in entityTypes)
        {
            if (supportedTypes.Contains(CoreUtils.EntityName(type).Replace(".", "_")))
            {
                operations.Add(CoreUtils.EntityName(type).Replace(".", "_"));
                endpoints.Add($"List{type.Name}");
                endpoints.Add($"Load{type.Name}");
                endpoints.Add($"Save{type.Name}");
                endpoints.Add($"MultiSave{type.Name}");
                endpoints.Add($"Delete{type.Name}");
                endpoints.Add($"MultiDelete{type.Name}");
            }
        }
        // QueryMultiple is added once, after the loop, whatever entity types exist.
        endpoints.Add("QueryMultiple");
    }
    
    /// <summary>
    /// Holds the per-request choices that GetRequestData parses from the query string; they are
    /// passed on to deserialization and to response serialization.
    /// </summary>
    private class RequestData
    {
        public SerializationFormat RequestFormat { get; set; }
        public SerializationFormat ResponseFormat { get; set; }
        public BinarySerializationSettings BinarySerializationSettings { get; set; }

        public RequestData(BinarySerializationSettings binarySerializationSettings)
        {
            BinarySerializationSettings = binarySerializationSettings;
        }
    }

    /// <summary>
    /// Binary settings default to V1_0 unless serializationVersion is given. RequestFormat keeps
    /// the enum's default value when format is missing or does not parse, and ResponseFormat
    /// defaults to JSON. Enum.TryParse is case-sensitive here, so responseFormat=json does not
    /// match the JSON member and the default is kept.
    /// </summary>
    private RequestData GetRequestData(IRequest request)
    {
        var binarySettings = BinarySerializationSettings.V1_0;
        if (request.Query.TryGetValue("serializationVersion", out var binarySerializationVersion))
            binarySettings = BinarySerializationSettings.ConvertVersionString(binarySerializationVersion);

        var data = new RequestData(binarySettings);

        if (request.Query.TryGetValue("format", out var requestFormat) && Enum.TryParse<SerializationFormat>(requestFormat, out var format))
            data.RequestFormat = format;
        data.ResponseFormat = SerializationFormat.JSON;
        if (request.Query.TryGetValue("responseFormat", out var responseFormat) && Enum.TryParse<SerializationFormat>(responseFormat, out var responseFormatValue))
            data.ResponseFormat = responseFormatValue;
        
        return data;
    }

    /// <summary>
    /// Yields nothing, so this handler lists no content.
    /// </summary>
    public async IAsyncEnumerable<ContentElement> GetContentAsync(IRequest request)
    {
        yield break;
    }

    /// <summary>
    /// Dispatches on the HTTP method. Every branch builds its response synchronously and wraps it
    /// in a completed ValueTask, so the surrounding catch sees exceptions from deserialization,
    /// reflection and RestService calls.
    /// </summary>
    public ValueTask<IResponse> HandleAsync(IRequest request)
    {
        try
        {
            switch (request.Method.KnownMethod)
            {
                case RequestMethod.Head:
                case RequestMethod.Get:
                    {
                        // Current is the path segment this handler is positioned at. It is null
                        // when no segment remains, and that case falls to default.
                        var path = request.Target.Current?.Value; // pop path

                        // An optional leading update segment is skipped, so update/version and
                        // version reach the same case. GetUpdateFile later reads the advanced
                        // segment.
                        if (String.Equals(path, "update"))
                        {
                            request.Target.Advance();
                            path = request.Target.Current?.Value; // pop path
                        }
                        
                        switch (path)
                        {
                            case "operations":
                            case "supported_operations":
                                return new ValueTask<IResponse>(GetSupportedOperations(request).Build());
                            case "classes":
                            case "supported_classes":
                                return new ValueTask<IResponse>(GetSupportedClasses(request).Build());
                            case "version":
                            case "install":
                            case "releasenotes":
                            case "release_notes":
                            case "install_desktop":
                                return new ValueTask<IResponse>(GetUpdateFile(request).Build());
                            case "info":
                                return new ValueTask<IResponse>(GetServerInfo(request).Build());
                            case "ping":
                                return new ValueTask<IResponse>(request.Respond()
                                    .Status(ResponseStatus.OK)
                                    .Build());
                            default:
                                // A missing segment is logged as an empty name and answered with
                                // 404.
                                Logger.Send(LogType.Error, request.Client.IPAddress.ToString(), $"GET/HEAD request to endpoint '{path}' is unresolved, because it does not exist");
                                return new ValueTask<IResponse>(request.Respond()
                                    .Status(ResponseStatus.NotFound)
                                    .Build());
                        }
                    }

                case RequestMethod.Post:
                    // Without a current segment a POST has no endpoint to route, so it gets 404.
                    var endpoint = request.Target.Current;
                    if(endpoint != null)
                    {
                        var data = GetRequestData(request);
                        
                        // validate and check_2fa are matched exactly. Every other name goes to
                        // HandleDatabaseRequest, which logs and returns 404 when it cannot resolve
                        // the name.
                        return endpoint.Value switch
                        {
                            "validate" => new ValueTask<IResponse>(Validate(request, data).Build()),
                            "check_2fa" => new ValueTask<IResponse>(Check2FA(request, data).Build()),
                            _ => HandleDatabaseRequest(request, data)
                        };
                    }
                    else
                    {
                        return new ValueTask<IResponse>(request.Respond()
                            .Status(ResponseStatus.NotFound)
                            .Build());
                    }

                // PUT, DELETE and any other method get 405, with an Allow header that lists the
                // three handled methods.
                default:
                    return new ValueTask<IResponse>(request.Respond()
                        .Status(ResponseStatus.MethodNotAllowed)
                        .Header("Allow", "GET, POST, HEAD")
                        .Build());
            }
        } catch (Exception error)
        {
            // The error is logged without the client address, and the client only sees 500.
            Logger.Send(LogType.Error, "", CoreUtils.FormatException(error));
            return new ValueTask<IResponse>(request.Respond()
                .Status(ResponseStatus.InternalServerError)
                .Build());
        }
    }

    /// <summary>
    /// A null serialization result becomes an empty JSON body.
    /// </summary>
    private IResponseBuilder GetSupportedOperations(IRequest request)
    {
        var json = Serialization.Serialize(endpoints, true) ?? "";

        return request.Respond()
            .Type(new FlexibleContentType(ContentType.ApplicationJson))
            .Content(new ResourceContent(Resource.FromString(json).Build()));
    }

    /// <summary>
    /// Served for classes and supported_classes; returns the underscore entity names collected in
    /// operations.
    /// </summary>
    private IResponseBuilder GetSupportedClasses(IRequest request)
    {
        var json = Serialization.Serialize(operations, false) ?? "";

        return request.Respond()
            .Type(new FlexibleContentType(ContentType.ApplicationJson))
            .Content(new ResourceContent(Resource.FromString(json).Build()));
    }

    /// <summary>
    /// Reached by GET, so there is no body to read. Only responseFormat and serializationVersion in
    /// the query affect the reply.
    /// </summary>
    private IResponseBuilder GetServerInfo(IRequest request)
    {
        var data = GetRequestData(request);
        var result = RestService.Info(new InfoRequest(), Logger.New());
        return SerializeResponse(request, data.ResponseFormat, data.BinarySerializationSettings, result);
    }

    /// <summary>
    /// A body that fails strict deserialization throws, and HandleAsync turns that into 500.
    /// </summary>
    private IResponseBuilder Validate(IRequest request, RequestData data)
    {
        var result = RestService.Validate(Deserialize<ValidateRequest>(request.Content, data.RequestFormat, data.BinarySerializationSettings, strict: true), Logger.New());
        return SerializeResponse(request, data.ResponseFormat, data.BinarySerializationSettings, result);
    }
        
    private IResponseBuilder Check2FA(IRequest request, RequestData data)
    {
        var result = RestService.Check2FA(Deserialize<Check2FARequest>(request.Content, data.RequestFormat, data.BinarySerializationSettings, strict: true), Logger.New());
        return SerializeResponse(request, data.ResponseFormat, data.BinarySerializationSettings, result);
    }

    #region Generic static methods

    /// <summary>
    /// Looks up a private static method of this class by name. It runs while methodMap is
    /// initialized, so a missing name throws during type initialization and leaves the class
    /// unusable.
    /// </summary>
    private static MethodInfo GetMethod(string name)
        => typeof(RestHandler).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic) ?? throw new Exception($"Invalid method '{name}'");

    /// <summary>
    /// HandleDatabaseRequest binds T to the resolved entity type with MakeGenericMethod before
    /// invoking it. Save, Delete, MultiSave and MultiDelete below are used the same way.
    /// </summary>
    private static QueryResponse<T> List<T>(IRequest request, RequestData data) where T : Entity, new()
        => RestService<T>.List(Deserialize<QueryRequest<T>>(request.Content, data.RequestFormat, data.BinarySerializationSettings, strict: true), Logger.New());

    private static SaveResponse<T> Save<T>(IRequest request, RequestData data) where T : Entity, new()
        => RestService<T>.Save(Deserialize<SaveRequest<T>>(request.Content, data.RequestFormat, data.BinarySerializationSettings, strict: true), Logger.New());

    private static DeleteResponse<T> Delete<T>(IRequest request, RequestData data) where T : Entity, new()
        => RestService<T>.Delete(Deserialize<DeleteRequest<T>>(request.Content, data.RequestFormat, data.BinarySerializationSettings, strict: true), Logger.New());

    private static MultiSaveResponse<T> MultiSave<T>(IRequest request, RequestData data) where T : Entity, new()
        => RestService<T>.MultiSave(Deserialize<MultiSaveRequest<T>>(request.Content, data.RequestFormat, data.BinarySerializationSettings, strict: true), Logger.New());

    private static MultiDeleteResponse<T> MultiDelete<T>(IRequest request, RequestData data) where T : Entity, new()
        => RestService<T>.MultiDelete(Deserialize<MultiDeleteRequest<T>>(request.Content, data.RequestFormat, data.BinarySerializationSettings, strict: true), Logger.New());

    /// <summary>
    /// Not generic, so HandleDatabaseRequest calls it directly instead of going through methodMap.
    /// </summary>
    private static MultiQueryResponse QueryMultiple(IRequest request, RequestData data)
        => RestService.QueryMultiple(Deserialize<MultiQueryRequest>(request.Content, data.RequestFormat, data.BinarySerializationSettings, strict: true), false, Logger.New());

    #endregion

    /// <summary>
    /// Endpoint names returned for operations and supported_operations; filled only in the
    /// constructor.
    /// </summary>
    private readonly List<string> endpoints;

    /// <summary>
    /// Underscore entity names returned for classes and supported_classes.
    /// </summary>
    private readonly List<string> operations;

    /// <summary>
    /// Operation prefixes, tried in this order by HandleDatabaseRequest; the first prefix that
    /// matches with a non-empty remainder decides the outcome. No entry starts with another entry,
    /// so MultiSaveX matches only MultiSave and leaves the entity name X.
    /// </summary>
    private static readonly List<Tuple<string, MethodInfo>> methodMap = new()
    {
        new Tuple<string, MethodInfo>("List", GetMethod("List")),
        new Tuple<string, MethodInfo>("Save", GetMethod("Save")),
        new Tuple<string, MethodInfo>("Delete", GetMethod("Delete")),
        new Tuple<string, MethodInfo>("MultiSave", GetMethod("MultiSave")),
        new Tuple<string, MethodInfo>("MultiDelete", GetMethod("MultiDelete")),
    };

    /// <summary>
    /// Binary reading applies only when the request format is Binary and T implements
    /// ISerializeBinary. In every other case the whole stream is read as text and deserialized, so
    /// a binary body for a type without binary support is parsed as text. A null result throws.
    /// </summary>
    private static T Deserialize<T>(Stream stream, SerializationFormat requestFormat, BinarySerializationSettings binarySettings, bool strict = false)
    {
        if (stream == null)
            throw new Exception("Stream is null");
        if(requestFormat == SerializationFormat.Binary && typeof(T).IsAssignableTo(typeof(ISerializeBinary)))
        {
            return (T)Serialization.ReadBinary(typeof(T), stream, binarySettings);
        }
        else
        {
            var result = Serialization.Deserialize<T>(new StreamReader(stream).ReadToEnd(), strict);
            if (result == null)
                throw new Exception("Deserialization failed");
            return result;
        }
    }

    /// <summary>
    /// Writes binary only when Binary was requested and the result implements ISerializeBinary.
    /// Otherwise, including when result is null, it falls back to JSON whatever format was
    /// requested.
    /// </summary>
    private IResponseBuilder SerializeResponse(IRequest request, SerializationFormat responseFormat, BinarySerializationSettings binarySettings, Response result)
    {
        if (responseFormat == SerializationFormat.Binary && result is ISerializeBinary binaryResult)
        {
            var memoryStream = new MemoryStream();
            
            binaryResult.SerializeBinary(new CoreBinaryWriter(memoryStream, binarySettings));
            
            return request.Respond()
                .Type(new FlexibleContentType(ContentType.ApplicationOctetStream))
                .Content(memoryStream, 
                    (ulong)memoryStream.Length,  
                    () => new ValueTask<ulong?>((ulong)memoryStream.GetHashCode()));
        }
        else
        {
            var json = Serialization.Serialize(result, false);
            return request.Respond()
                .Type(new FlexibleContentType(ContentType.ApplicationJson))
                .Content(new ResourceContent(Resource.FromString(json).Build()));
        }
    }

    /// <summary>
    /// Routes a POST endpoint such as SaveX. QueryMultiple is checked first, then each methodMap
    /// prefix, and the remainder is looked up as a short type name.
    /// </summary>
    private ValueTask<IResponse> HandleDatabaseRequest(IRequest request, RequestData requestData)
    {
        var endpoint = request.Target.Current?.Value ?? "";
        
        // Because StartsWith is used, any endpoint beginning with QueryMultiple is handled here.
        if (endpoint.StartsWith("QueryMultiple"))
        {
            var multiQueryResponse = QueryMultiple(request, requestData);
            return new ValueTask<IResponse>(SerializeResponse(request, requestData.ResponseFormat,
                requestData.BinarySerializationSettings, multiQueryResponse).Build());
        }

        foreach (var (entityOperation, method) in methodMap)
        {
            // The length check needs a non-empty remainder. A bare List skips every entry and ends
            // at the method-does-not-exist 404.
            if (endpoint.Length > entityOperation.Length && endpoint.StartsWith(entityOperation))
            {
                // For DeleteFoo and the prefix Delete (length 6), the remainder is Foo.
                var entity = endpoint[entityOperation.Length..];
                var type = GetEntity(entity);

                if (type != null)
                {
                    // Types implementing ISecure are refused with the same 404 an unknown entity
                    // gets; the type and client address are logged.
                    if (type.IsAssignableTo(typeof(ISecure)))
                    {
                        Logger.Send(LogType.Error, "", $"{type} is a secure entity. Request failed from IP {request.Client.IPAddress}");
                        return new ValueTask<IResponse>(request.Respond().Status(ResponseStatus.NotFound).Build());
                    }
                    // Invoke passes null as the target because the methods are static. Exceptions
                    // thrown inside arrive wrapped and are caught in HandleAsync, and the as cast
                    // gives null if the return value is not a Response.
                    var result = method.MakeGenericMethod(type).Invoke(null, [request, requestData]) as Response;
                    return new ValueTask<IResponse>(SerializeResponse(request, requestData.ResponseFormat,
                        requestData.BinarySerializationSettings, result).Build());
                }

                // A matched prefix with an unknown entity ends the search, so later prefixes are
                // not tried.
                Logger.Send(LogType.Error, request.Client.IPAddress.ToString(), $"Request to endpoint '{endpoint}' unresolved, because '{entity}' is not a valid entity");
                return new ValueTask<IResponse>(request.Respond().Status(ResponseStatus.NotFound).Build());
            }
        }

        Logger.Send(LogType.Error, request.Client.IPAddress.ToString(), $"Request to endpoint '{endpoint}' unresolved, because the method does not exist");
        return new ValueTask<IResponse>(request.Respond().Status(ResponseStatus.NotFound).Build());
    }

    /// <summary>
    /// Map from short type name to remotable entity type, filled on first use. ToDictionary throws
    /// if two such types share a short name.
    /// </summary>
    private Dictionary<string, Type>? _remotable;

    public IHandler Parent { get; }
    
    public ValueTask PrepareAsync() 
        => ValueTask.CompletedTask;

    public IEnumerable<ContentElement> GetContent(IRequest request) 
        => Enumerable.Empty<ContentElement>();

    private Type? GetEntity(string entityName)
    {
        _remotable ??= CoreUtils.TypeList(e =>
            e.IsSubclassOf(typeof(Entity)) && e.GetInterfaces().Contains(typeof(IRemotable))).ToDictionary(x => x.Name, x => x);
        
        return _remotable.GetValueOrDefault(entityName);
    }

    /// <summary>
    /// Maps the current segment to a path from UpdateData. An unknown segment or a path missing on
    /// disk gives 404. An existing file is sent as an attachment named after the file. The builder
    /// is returned unbuilt, and HandleAsync builds it.
    /// </summary>
    private IResponseBuilder GetUpdateFile(IRequest request)
    {
        var endpoint = request.Target.Current?.Value;
        string? file = null;

        switch (endpoint)
        {
            case "version":
                file = UpdateData.GetUpdateVersionFile();
                break;
            case "releasenotes":
            case "release_notes":
                file = UpdateData.GetReleaseNotesFile();
                break;
            case "install":
            case "install_desktop":
                file = UpdateData.GetUpdateInstallerFile();
                break;
        }

        if (file == null)
            return request.Respond().Status(ResponseStatus.NotFound);
        
        if(File.Exists(file))
        {
            return request.Respond()
                .Header("Content-Disposition", $"attachment; filename={Path.GetFileName(file)}")
                .Content(new ResourceContent(new FileResource(new FileInfo(file), null, null)));
        }
        return request.Respond().Status(ResponseStatus.NotFound);
    }
}
