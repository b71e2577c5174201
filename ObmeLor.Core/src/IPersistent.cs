namespace ObmeLor.Core;

/// <summary>
/// Marks an entity type that is stored in its own database table.
/// </summary>
public interface IPersistent
{
}
