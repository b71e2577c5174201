using System;

namespace ObmeLor.Core;

/// <summary>
/// IEntityLink defines the behaviour of an link to a database object, including the type of the object
/// </summary>
public interface IEntityLink : ISubObject
{
    Guid ID { get; set; }
    Guid Deleted { get; set; }

    /// <summary>
    /// Clears the link and returns a bool result.
    /// </summary>
    bool Clear();
    /// <summary>
    /// Returns whether the link holds a valid reference.
    /// </summary>
    bool IsValid();
}

/// <summary>
/// A link to a record of entity type T.
/// </summary>
public interface IEntityLink<T> : IEntityLink
{
}
