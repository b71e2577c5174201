/*
 * Wraps a JSON type-info resolver so that the next object the serializer would create is replaced
 * by an instance the caller supplies, letting deserialization fill an existing object. The
 * instance is consumed by the first creation, so nested objects are still built normally.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace ObmeLor.Core;

// ReSharper disable once InconsistentNaming
internal class PopulateTypeInfoResolver : IJsonTypeInfoResolver
{
    private readonly IJsonTypeInfoResolver _jsonTypeInfoResolver;
    /// <summary>
    /// Thread-static, so a target set on one thread is never picked up by deserialization running
    /// on another.
    /// </summary>
    [ThreadStatic]
    internal static Object? t_populateObject;

    public PopulateTypeInfoResolver(IJsonTypeInfoResolver jsonTypeInfoResolver)
    {
        _jsonTypeInfoResolver = jsonTypeInfoResolver;
    }

    public JsonTypeInfo? GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        var result = _jsonTypeInfoResolver?.GetTypeInfo(type, options);
        if (result != null && result.Kind != JsonTypeInfoKind.None)
        {
            // Captured before being replaced, so the wrapper can fall back to it.
            var defaultCreateObject = result.CreateObject;
            if (defaultCreateObject is not null)
            {
                result.CreateObject = () =>
                {
                    if (t_populateObject != null)
                    {
                        var obj = t_populateObject;
                        t_populateObject = null;    // Can only set it once.
                        return obj;
                    }
                    else
                    {
                        return defaultCreateObject();
                    }
                };
            }
        }
        return result;
    }

}
