/*
 * Lists the types that a security descriptor depends on.
 */
using System;
using System.Collections.Generic;

namespace ObmeLor.Core;

public interface IDependentSecurityDescriptor
{
    IEnumerable<Type> DependsOn { get; }
}
