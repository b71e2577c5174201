// Stand-in for H.Formatters' IFormatter (package not served here): turns pipe messages into bytes and back.
namespace H.Formatters;

public interface IFormatter
{
    byte[] Serialize(object? obj);

    T? Deserialize<T>(byte[]? bytes);
}
