// Stand-in for H.Formatters' FormatterBase (package not served here): null handling around a derived formatter.
namespace H.Formatters;

public abstract class FormatterBase : IFormatter
{
    public byte[] Serialize(object? obj) => obj == null ? Array.Empty<byte>() : SerializeInternal(obj);

    public T? Deserialize<T>(byte[]? bytes) => bytes == null ? default : DeserializeInternal<T>(bytes);

    protected abstract byte[] SerializeInternal(object obj);

    protected abstract T? DeserializeInternal<T>(byte[] bytes);
}
