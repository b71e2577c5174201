/*
 * Action kinds for automatic descriptors; the interface exposes an automatic descriptor's action
 * kind and the entity type it covers.
 */
using System;

namespace ObmeLor.Core
{
    public enum AutoSecurityDescriptorActionType
    {
        View,
        Edit,
        Import,
        Export,
        Merge,
        ConfigurePost,
        Post,
        Delete,
        ManageIssues,
        ManageProblems

    }

    public interface IAutoSecurityDescriptor: ISecurityDescriptor
    {
        AutoSecurityDescriptorActionType ActionType { get; }

        Type EntityType { get; }
    }
}
