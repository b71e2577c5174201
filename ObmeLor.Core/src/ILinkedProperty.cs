using System;

namespace ObmeLor.Core;

/// <summary>
/// ILinkedProperty is used where we synchronise a property from a (remote) source when the host
/// instance is loaded, without having to use a database join.
/// 
/// This is exemplified with LinkedColumnDescriptor, as used by Resources, where we synchronise
/// the column on the source instance (e.g. the Resource) onto the load instance (either the
/// DiaryLine or the Task) rather than joining with the Resource table.
/// </summary>
public interface ILinkedProperty
{
    /// <summary>
    /// Type that holds the source property.
    /// </summary>
    Type Type { get; }
    string Path { get; }
    string Source { get; }
    string Target { get; }

    /// <summary>
    /// Copies the source value onto the target; either object may be null.
    /// </summary>
    void Update(object? from, object? to);

    /// <summary>
    /// Equality is redefined, so two links can be compared as values.
    /// </summary>
    bool Equals(object obj);
}
