namespace ObmeLor.Core;

/// <summary>
/// Marks an entity type that clients may query, save and delete through a server.
/// </summary>
public interface IRemotable
{
}
