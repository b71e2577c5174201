using System;
using System.Collections.Generic;

namespace ObmeLor.Core;

public interface IDependentSecurityDescriptor
{
    /// <summary>
    /// The Security Descriptors that this Security Setting depends on.
    /// </summary>
    public IEnumerable<Type> DependsOn { get; }
}

public interface IDependentSecurityDescriptor<T1> : IDependentSecurityDescriptor
    where T1: ISecurityDescriptor
{
    /// <summary>
    /// The single-dependency form reports T1 as the only dependency through a default interface
    /// implementation.
    /// </summary>
    IEnumerable<Type> IDependentSecurityDescriptor.DependsOn
    {
        get
        {
            yield return typeof(T1);
        }
    }
}
