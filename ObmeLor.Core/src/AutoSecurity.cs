/*
 * Declares contracts for security actions and descriptors that share an action type; each
 * descriptor ties a security check to one entity Type.
 */
using System;

namespace ObmeLor.Core;

public interface IAutoSecurityAction
{
    AutoSecurityDescriptorActionType Type { get; }
    string Prefix { get; }
    string Postfix { get; }
    bool GetValue(Type TEntity);
}

public interface IAutoSecurityDescriptor: ISecurityDescriptor
{
    AutoSecurityDescriptorActionType ActionType { get; }
    Type EntityType { get; }
}
