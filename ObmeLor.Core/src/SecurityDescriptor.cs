using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace ObmeLor.Core;

/// <summary>
/// Levels at which a security descriptor can apply. Query them through HasScope.
/// </summary>
public enum SecurityDescriptorScope
{
    Global,
    Group,
    User,
    GlobalOnly = Global
}

/// <summary>
/// For internal use.  Represents a security descriptor stored in the database  
/// </summary>
public interface ISecurityDescriptor
{
    bool Visible { get; }

    string Category { get; }

    string Type { get; }

    string Code { get; }

    string Description { get; }

    /// <summary>
    /// Result of the descriptor. It is read-only here.
    /// </summary>
    bool Value { get; }

    /// <summary>
    /// A descriptor may apply at more than one scope, so this is a test rather than a single value.
    /// </summary>
    bool HasScope(SecurityDescriptorScope scope);
}
