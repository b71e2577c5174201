/*
 * Base for hand-written descriptors: the license type T gives the caption, and
 * SecurityDescriptorUtils derives the code and description from the concrete class.
 */
using System;
using System.Linq;

namespace ObmeLor.Core;

public abstract class BaseSecurityDescriptor<T> : ISecurityDescriptor
    where T: LicenseToken
{
    public abstract bool Value { get; }
    public virtual bool Visible => true;
    public virtual string Category => "";

    public string Type => typeof(T).GetCaption(true);

    public string Code => SecurityDescriptorUtils.Code(GetType());

    public string Description => SecurityDescriptorUtils.Description(GetType());

    /// <summary>
    /// Reads the first SecurityDescriptorScopeAttribute, inherited ones included; a class without
    /// it counts as belonging to every scope.
    /// </summary>
    public bool HasScope(SecurityDescriptorScope scope)
    {
        var attribute = GetType()
            .GetCustomAttributes(typeof(SecurityDescriptorScopeAttribute), true)
            .FirstOrDefault() as SecurityDescriptorScopeAttribute;

        if (attribute == null)
            return true;

        return attribute.HasScope(scope);
    }
}
